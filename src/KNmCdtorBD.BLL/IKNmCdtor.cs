/*
 * Declares the COM-visible contract through which COM clients reach the remote service, mirroring
 * the WCF operations but typing arrays as plain object so COM variants can pass through.
 */
using System;
using System.Runtime.InteropServices;


namespace KNmCdtorBD
{
    [ComVisible(true)]
    [Guid("7319FEF3-BC3F-4FB9-8276-B501A36936B4")]

    public interface IKNmCdtor
    {
        /// <summary>
        /// Supplies the endpoint from which KNmCdtor builds its channel, so it is called before the
        /// other members.
        /// </summary>
        void Set_Appserver(string host, string port);

        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

    }
}

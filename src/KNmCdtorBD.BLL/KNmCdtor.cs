/*
 * Exposes the remote WCF service to COM callers by forwarding each member of the COM interface and
 * of Midas.IAppServer to a channel of IKNmCdtorWCF. Set_Appserver must run first, since it builds
 * the channel that every forwarding method reaches through the com field; ProgramLogin then
 * records the login data. On CommunicationException, and for some methods on TimeoutException, a
 * call rebuilds the channel from the stored host and port, replays the stored login and repeats
 * the request once. Other failures become COMException, whose message is the only error text a COM
 * client sees. Dispose closes or aborts the channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;
using KNmCdtorBD.ServiceReference;

namespace KNmCdtorBD
{
    /// <summary>
    /// ComVisible, AutoDual and the fixed ProgId and Guid let COM clients create the class by name
    /// and call it with early or late binding under a stable identity.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("7B633B40-2E66-4C44-8E70-0A3809767EB4")]
    [ProgId("KNmCdtorBD.KNmCdtor")]

    public class KNmCdtor : IKNmCdtor, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Proxy channel to the service, null until Set_Appserver runs, so a forwarding call made
        /// before that throws NullReferenceException inside its try and reaches the caller as a
        /// COMException.
        /// </summary>
        private IKNmCdtorWCF com;

        /// <summary>
        /// Login input kept by ProgramLogin so that InicializaServer can log in again on a new
        /// channel; g_data_out and g_Txterror only receive the results of that replayed login.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Endpoint given to Set_Appserver, reused whenever the channel is rebuilt.
        /// </summary>
        private string g_host;
        private string g_port;

        /// <summary>
        /// Appended to the exception type name when a lost connection or timeout is reported
        /// instead of retried; it tells the user the idle time was exceeded and asks them to log in
        /// again.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KNmCdtor()
        {
        }

        /// <summary>
        /// Builds a fresh channel from the stored endpoint, then replays the last login, because
        /// the contract requires a session and a new channel starts a new one. Only a login result
        /// of 1 raises a COMException here; ProgramLogin turns its own communication or timeout
        /// failure into 0, so that case passes silently and the caller's retry meets the failure
        /// itself. g_data_in is whatever the last ProgramLogin stored, or null if none ran.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);

            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Stores the endpoint so InicializaServer can rebuild the channel later; each call
        /// replaces com with a new channel.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            com = new ServiceWrapper<IKNmCdtorWCF>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A null result is turned into DBNull.Value, which COM sees as a Null variant. On
        /// CommunicationException or TimeoutException it reconnects and sends the same delta once
        /// more; that retry sits inside the catch block, so an exception from it leaves unwrapped
        /// rather than as COMException. FaultException is caught first because it derives from
        /// CommunicationException, so service faults are reported without a retry.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object oReturn;

            try
            {
                oReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (oReturn == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return oReturn;
                }
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                oReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (oReturn == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return oReturn;
                }
            }
            catch (TimeoutException)
            {
                InicializaServer();
                oReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (oReturn == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return oReturn;
                }
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Retries once after reconnecting on CommunicationException or TimeoutException, like
        /// AS_ApplyUpdates, but returns the service result unchanged, including null.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            object oReturn;

            object[] parametro;

            if (CommandText == null)
            {
                CommandText = "";
            }

            // COM passes Params as one variant while the service expects an array: a DBNull
            // becomes "" and so reaches the service as {""}, any other non-array value such as 7
            // becomes {7}, and an object[] is sent as is.
            if (Params is DBNull)
            {
                Params = "";
            }

            if (Params is object[] && !(Params is DBNull))
            {
                parametro = (object[])Params;
            }
            else
            {
                parametro = new object[1] { Params };
            }

            try
            {
                oReturn = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametro, ref OwnerData);

                // Params is replaced by "", so values the service writes back into parametro do
                // not reach the caller; RecsOut and OwnerData do.
                Params = "";

                return oReturn;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                oReturn = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametro, ref OwnerData);
                Params = "";
                return oReturn;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                oReturn = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametro, ref OwnerData);
                Params = "";
                return oReturn;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// A DBNull request becomes {""}; any other value is cast to object[] before the try, so a
        /// non-null, non-array Data throws InvalidCastException that none of the handlers below
        /// catch. Only a CommunicationException triggers the reconnect and retry; a timeout is
        /// reported with the inactivity text.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] parametro;

            if (Data is DBNull)
            {
                parametro = new object[1] { "" };
            }
            else
            {
                parametro = (object[])Data;
            }

            try
            {
                return com.AS_DataRequest(ProviderName, parametro);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, parametro);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Same handling as AS_DataRequest without any input conversion; AS_GetParams and
        /// AS_RowRequest below follow the same pattern, returning OwnerData through ref.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Unlike the other AS_ methods, a communication failure here is not retried but reported
        /// with its own message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText,
                          ref  object Params,
                          ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// p_data_in must be an object[] or null; anything else fails the cast and is wrapped as
        /// COMException. Communication and timeout failures do not throw: they return 0 with
        /// p_data_out set to 0 and the exception message in p_txtError, so the result alone does
        /// not show them. g_data_in is set before the call, so it holds the attempted login even if
        /// the call fails.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] dataOut;
                int intReturn = com.ProgramLogin((object[])p_data_in, out dataOut, out p_txtError);
                p_data_out = dataOut;
                return intReturn;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }


        /// <summary>
        /// A DBNull input is sent as {""}; the cast of any other value happens before the try and
        /// is not wrapped. There is no retry: both communication and timeout failures report the
        /// inactivity text.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] dataIn;
            if (pDataIN is DBNull)
            {
                dataIn = new object[1] { "" };
            }
            else
            {
                dataIn = (object[])pDataIN;
            }
            try
            {
                object[] dataOut;
                int intReturn = com.Generic(dataIn, out dataOut);
                pDataOUT = dataOut;
                return intReturn;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// The methods from here to AsignaEmpresa never reconnect; communication and timeout
        /// failures report the inactivity text, and the message parts are joined with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {

                return com.BuscarFechaServidor();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }


        /// <summary>
        /// The array cast is inside the try, so a wrong input type reaches the caller as a
        /// COMException carrying the InvalidCastException type name; GenerarRMT and AsignaEmpresa
        /// behave the same way.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] dataOut;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out dataOut);
                pDataOUT = dataOut;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }

        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);

            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }


        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {

                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Besides AS_ApplyUpdates and AS_GetRecords, this is the only method that retries after a
        /// timeout as well as after a lost connection; the retry uses separate locals and, being
        /// inside the catch, lets its own exceptions pass unwrapped.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] dataOut;
            int intReturn;
            try
            {
                intReturn = com.EjecutarSQL((object[])pDataIN, out dataOut, out pStError);
                pDataOUT = dataOut;
                return intReturn;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object[] dataOutCom;
                int intReturnCom = com.EjecutarSQL((object[])pDataIN, out dataOutCom, out pStError);
                pDataOUT = dataOutCom;
                return intReturnCom;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] dataOutCom;
                int intReturnCom = com.EjecutarSQL((object[])pDataIN, out dataOutCom, out pStError);
                pDataOUT = dataOutCom;
                return intReturnCom;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }

        }


        public void Dispose()
        {
            if (com != null)
            {

                // A faulted channel is aborted because Close on a faulted WCF channel throws;
                // otherwise Close ends it and with it the service session. These casts require com
                // to implement IClientChannel.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }

                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }


    }
}

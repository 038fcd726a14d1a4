// A plain stand-in for the Kactus application server's service: one object per session, all of
// them sharing one in-memory SQLite database, where a provider is a table.
using System;
using System.Collections.Generic;
using System.Linq;
using KNmCdtorBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KNmCdtorServer
{
    public class KNmCdtorService : IKNmCdtorWCF
    {
        readonly SqliteConnection db;
        bool loggedIn;
        object company;

        public KNmCdtorService(SqliteConnection db)
        {
            this.db = db;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            var user = pDataIN?.FirstOrDefault() as string;
            pDataOUT = new object[0];
            pStError = "";
            if (string.IsNullOrEmpty(user))
            {
                pStError = "Usuario no informado";
                return 1;
            }
            loggedIn = true;
            pDataOUT = new object[] { user };
            return 0;
        }

        public DateTime BuscarFechaServidor() => DateTime.Now;

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            LoggedIn();
            pStError = "";
            try
            {
                pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                return 0;
            }
            catch (SqliteException e)
            {
                pDataOUT = new object[0];
                pStError = e.Message;
                return 1;
            }
        }

        public object AS_GetProviderNames()
        {
            LoggedIn();
            return string.Join(",", Query("SELECT name FROM sqlite_master WHERE type = 'table'").Select(r => ((object[])r)[0]));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            LoggedIn();
            var rows = Query(CommandText == "" ? "SELECT * FROM " + ProviderName : CommandText, Values(Params));
            if (Count >= 0) rows = rows.Take(Count).ToArray();
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            LoggedIn();
            var errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Query("INSERT INTO " + ProviderName + " VALUES (" + string.Join(", ", row.Select((v, i) => "$" + (i + 1))) + ")", row);
                }
                catch (SqliteException e)
                {
                    errors.Add(e.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            LoggedIn();
            Query(CommandText, Values(Params));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            LoggedIn();
            return Query("SELECT name FROM pragma_table_info($1)", ProviderName).Select(r => ((object[])r)[0]).ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            var key = ((object[])AS_GetParams(ProviderName, ref OwnerData))[0];
            return Query("SELECT * FROM " + ProviderName + " WHERE " + key + " = $1", Row).FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            LoggedIn();
            return Data;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            LoggedIn();
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pArrPrograma.Select(code => (object)(code + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            LoggedIn();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            LoggedIn();
            company = pDataIN[0];
        }

        void LoggedIn()
        {
            if (!loggedIn) throw new InvalidOperationException("Sesión no iniciada");
        }

        // A lone value, an array of values, or none (null, "" or {""}).
        static object[] Values(object values)
        {
            var array = values as object[] ?? new[] { values };
            return array.Length == 1 && (array[0] == null || "".Equals(array[0])) ? new object[0] : array;
        }

        // Runs sql with values bound to $1, $2…; returns its rows, each an object[].
        object[] Query(string sql, params object[] values)
        {
            lock (db)
            {
                using var command = new SqliteCommand(sql, db);
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("$" + (i + 1), values[i] ?? DBNull.Value);
                using var reader = command.ExecuteReader();
                var rows = new List<object>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                }
                return rows.ToArray();
            }
        }
    }
}

// Does a COM client's part: `dotnet run -- HOST PORT USER` against a Kactus server.
using System;
using System.Linq;
using KNmCdtorBD;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Renders nested object arrays recursively as bracketed lists and a null as the word null,
        /// so {1, {"a", null}} prints as "[1, [a, null]]".
        /// </summary>
        static string Show(object value) =>
            value is object[] values ? "[" + string.Join(", ", values.Select(Show)) + "]" : value?.ToString() ?? "null";

        public static void Main(string[] args)
        {
            using var kactus = new KNmCdtor();
            kactus.Set_Appserver(args[0], args[1]);

            // The user comes from args[2] and the second login value is sent empty; a result code
            // of 1 ends the run below before any SQL reaches the server.
            int code = kactus.ProgramLogin(new object[] { args[2], "" }, out object login, out string error);
            Console.WriteLine("ProgramLogin: " + code + " " + Show(login) + " " + error);
            if (code == 1) return;

            kactus.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS empleados (codigo INTEGER PRIMARY KEY, nombre TEXT)" }, out _, out _);
            // The values after the SQL text in the same array bind in order to $1, $2, $3 and $4,
            // so this inserts the rows (1, Ana) and (2, Luis).
            kactus.EjecutarSQL(new object[] { "INSERT OR REPLACE INTO empleados VALUES ($1, $2), ($3, $4)", 1, "Ana", 2, "Luis" }, out _, out _);
            kactus.EjecutarSQL(new object[] { "SELECT * FROM empleados" }, out object written, out error);
            Console.WriteLine("EjecutarSQL: " + Show(written) + " " + error);

            // Both go by ref into the AS_ calls, so the calls may replace them; owner is then
            // reused by AS_ApplyUpdates.
            object parameters = DBNull.Value, owner = null;
            object rows = kactus.AS_GetRecords("empleados", -1, out int count, 0, null, ref parameters, ref owner);
            Console.WriteLine("AS_GetRecords: " + count + " " + Show(rows));

            object failed = kactus.AS_ApplyUpdates("empleados", new object[] { new object[] { 3, "Marta" } }, 0, out int errors, ref owner);
            // A DBNull result means no row failed, so it is printed by name rather than through
            // Show.
            Console.WriteLine("AS_ApplyUpdates: " + errors + " " + (failed is DBNull ? "DBNull" : Show(failed)));

            Console.WriteLine("AS_GetProviderNames: " + kactus.AS_GetProviderNames());
        }
    }
}

/*
 * Runs xUnit tests that drive KNmCdtor through the calls a COM client makes, against one Server on
 * a loopback port. ServerFixture starts that Server once for the whole class with a StringWriter
 * log and stops it on dispose; tests that get nothing back read the log to see which operation
 * reached the server and with what arguments. The server keeps one in-memory database for all
 * connections, so each test creates tables under its own name and checks names with Contains.
 * Connect opens a client on the fixture's port and logs in unless told not to, Sql wraps
 * EjecutarSQL with success checks, and Restart drops every open session for the reconnect and
 * dispose tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using KNmCdtorBD;
using KNmCdtorServer;
using Xunit;

namespace KNmCdtorBD.Tests
{
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Gets one line per dispatched operation, such as "AsignaEmpresa([EMP07])"; because every
        /// test writes to it, checks use Contains, or EndsWith for the latest calls.
        /// </summary>
        public readonly StringWriter Log = new StringWriter();
        public readonly Server Server;

        public ServerFixture()
        {
            // Port 0 lets the system pick a free port; Start then stores the bound port in
            // Server.Port, which Connect reads.
            Server = new Server(0, Log);
            Server.Start();
        }

        public void Dispose() => Server.Stop();
    }

    // Each test goes through KNmCdtor as a COM client does, against the stand-in server.
    public class KNmCdtorTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture fixture;
        /// <summary>
        /// Passed by ref as OwnerData to the AS_ calls; xUnit builds a new test class instance for
        /// each test, so it starts null every time.
        /// </summary>
        object owner;

        public KNmCdtorTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// A null user skips the login, for tests that need a session that has not logged in;
        /// otherwise the login must return code 0.
        /// </summary>
        KNmCdtor Connect(string user = "ana")
        {
            var kactus = new KNmCdtor();
            kactus.Set_Appserver("localhost", fixture.Server.Port.ToString());
            if (user != null) Assert.Equal(0, kactus.ProgramLogin(new object[] { user, "clave" }, out _, out _));
            return kactus;
        }

        /// <summary>
        /// The SQL text goes first and the values follow, so they bind to $1, $2 and so on; the
        /// call must return code 0 with no error text, and the rows come back as an array of row
        /// arrays.
        /// </summary>
        static object[] Sql(KNmCdtor kactus, string sql, params object[] values)
        {
            Assert.Equal(0, kactus.EjecutarSQL(new object[] { sql }.Concat(values).ToArray(), out object rows, out string error));
            Assert.Equal("", error);
            return (object[])rows;
        }

        [Fact]
        public void Set_Appserver_ConnectsToTheGivenHostAndPort()
        {
            using var kactus = Connect(null);
            // A server clock within one minute of local time shows the first address works; after
            // re-pointing to port 1, where the test expects no server, the next call is expected
            // to fail as a COMException.
            Assert.True((DateTime.Now - kactus.BuscarFechaServidor()).Duration() < TimeSpan.FromMinutes(1));
            kactus.Set_Appserver("localhost", "1");
            Assert.Throws<COMException>(() => kactus.BuscarFechaServidor());
        }

        [Fact]
        public void ProgramLogin_ReturnsTheServersCodeDataAndError()
        {
            using var kactus = Connect(null);
            // An empty user gives code 1 and the server's message, and the same object can still
            // log in afterwards.
            Assert.Equal(1, kactus.ProgramLogin(new object[] { "", "clave" }, out _, out string error));
            Assert.Equal("Usuario no informado", error);
            Assert.Equal(0, kactus.ProgramLogin(new object[] { "ana", "clave" }, out object data, out error));
            Assert.Equal(new object[] { "ana" }, data);
            Assert.Equal("", error);
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsTheServersDate()
        {
            using var kactus = Connect();
            Assert.True((DateTime.Now - kactus.BuscarFechaServidor()).Duration() < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void EjecutarSQL_ReturnsRowsOrTheDatabasesError()
        {
            using var kactus = Connect();
            Sql(kactus, "CREATE TABLE sql_rows (id INTEGER, name TEXT)");
            Sql(kactus, "INSERT INTO sql_rows VALUES ($1, $2)", 1, "Ana");
            // An int is sent, but the INTEGER column reads back as a long, hence 1L.
            Assert.Equal(new object[] { new object[] { 1L, "Ana" } }, Sql(kactus, "SELECT * FROM sql_rows WHERE id = $1", 1));
            // A database error gives code 1, the SQLite message and an empty row array rather than
            // null.
            Assert.Equal(1, kactus.EjecutarSQL(new object[] { "SELECT * FROM missing" }, out object rows, out string error));
            Assert.Contains("no such table: missing", error);
            Assert.Empty((object[])rows);
        }

        [Fact]
        public void AS_GetProviderNames_ListsTheTables()
        {
            using var kactus = Connect();
            Sql(kactus, "CREATE TABLE names_a (id INTEGER)");
            Sql(kactus, "CREATE TABLE names_b (id INTEGER)");
            // The names arrive as one comma-separated string.
            var names = ((string)kactus.AS_GetProviderNames()).Split(',');
            Assert.Contains("names_a", names);
            Assert.Contains("names_b", names);
        }

        [Fact]
        public void AS_GetRecords_ReadsTheProviderOrTheCommand()
        {
            using var kactus = Connect();
            Sql(kactus, "CREATE TABLE records (id INTEGER, name TEXT)");
            Sql(kactus, "INSERT INTO records VALUES (1, 'Ana'), (2, 'Luis')");
            // DBNull parameters and a null command text are expected to read the whole table and
            // to come back as an empty string in parameters.
            object parameters = DBNull.Value;
            var rows = kactus.AS_GetRecords("records", -1, out int count, 0, null, ref parameters, ref owner);
            Assert.Equal(new object[] { new object[] { 1L, "Ana" }, new object[] { 2L, "Luis" } }, rows);
            Assert.Equal(2, count);
            Assert.Equal("", parameters);
            // A lone value binds to $1, so id = 2 selects only Luis.
            parameters = 2;
            rows = kactus.AS_GetRecords("records", -1, out count, 0, "SELECT name FROM records WHERE id = $1", ref parameters, ref owner);
            Assert.Equal(new object[] { new object[] { "Luis" } }, rows);
            // Here an array binds element by element; ids 1 and 2 both satisfy id > 0, but Count 1
            // keeps only the first row, {1L}.
            parameters = new object[] { 0 };
            rows = kactus.AS_GetRecords("records", 1, out count, 0, "SELECT id FROM records WHERE id > $1", ref parameters, ref owner);
            Assert.Equal(new object[] { new object[] { 1L } }, rows);
        }

        [Fact]
        public void AS_ApplyUpdates_InsertsTheRowsAndCountsTheFailures()
        {
            using var kactus = Connect();
            Sql(kactus, "CREATE TABLE updates (id INTEGER PRIMARY KEY, name TEXT)");
            var rows = new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } };
            // When every row is inserted the result is DBNull and the error count is zero.
            Assert.Equal(DBNull.Value, kactus.AS_ApplyUpdates("updates", rows, 0, out int errors, ref owner));
            Assert.Equal(0, errors);
            Assert.Equal(new object[] { new object[] { 1L, "Ana" }, new object[] { 2L, "Luis" } }, Sql(kactus, "SELECT * FROM updates"));
            // Inserting id 1 again breaks the primary key, giving one error whose message comes
            // back in the returned array.
            var failed = (object[])kactus.AS_ApplyUpdates("updates", new object[] { new object[] { 1, "Eva" } }, 0, out errors, ref owner);
            Assert.Equal(1, errors);
            Assert.Contains("UNIQUE constraint failed", (string)failed[0]);
        }

        [Fact]
        public void AS_Execute_RunsTheCommandWithItsParams()
        {
            using var kactus = Connect();
            Sql(kactus, "CREATE TABLE executed (id INTEGER, name TEXT)");
            object parameters = new object[] { 7, "Eva" };
            // The array in parameters binds to $1 and $2 of the command.
            kactus.AS_Execute("executed", "INSERT INTO executed VALUES ($1, $2)", ref parameters, ref owner);
            Assert.Equal(new object[] { new object[] { 7L, "Eva" } }, Sql(kactus, "SELECT * FROM executed"));
        }

        [Fact]
        public void AS_GetParams_ReturnsTheProvidersColumns()
        {
            using var kactus = Connect();
            Sql(kactus, "CREATE TABLE columns (id INTEGER, name TEXT)");
            // The column names come back in declaration order.
            Assert.Equal(new object[] { "id", "name" }, kactus.AS_GetParams("columns", ref owner));
        }

        [Fact]
        public void AS_RowRequest_ReturnsTheRowWithTheKey()
        {
            using var kactus = Connect();
            Sql(kactus, "CREATE TABLE keyed (id INTEGER, name TEXT)");
            Sql(kactus, "INSERT INTO keyed VALUES (1, 'Ana'), (2, 'Luis')");
            // The first column acts as the key, so 2 returns the flat row {2L, "Luis"}, and a key
            // with no row gives null.
            Assert.Equal(new object[] { 2L, "Luis" }, kactus.AS_RowRequest("keyed", 2, 0, ref owner));
            Assert.Null(kactus.AS_RowRequest("keyed", 3, 0, ref owner));
        }

        [Fact]
        public void AS_DataRequest_SendsTheDataOrAnEmptyValueForDBNull()
        {
            using var kactus = Connect();
            Assert.Equal(new object[] { "a", 1 }, kactus.AS_DataRequest("any", new object[] { "a", 1 }));
            // DBNull is expected to arrive at the server as a one-element array holding an empty
            // string.
            Assert.Equal(new object[] { "" }, kactus.AS_DataRequest("any", DBNull.Value));
        }

        [Fact]
        public void Generic_SendsTheDataOrAnEmptyValueForDBNull()
        {
            using var kactus = Connect();
            Assert.Equal(2, kactus.Generic(new object[] { "a", 1 }, out object data));
            Assert.Equal(new object[] { "a", 1 }, data);
            // The result is the element count of what was sent: 2 for the two values, 1 for DBNull
            // sent as a single empty element.
            Assert.Equal(1, kactus.Generic(DBNull.Value, out data));
            Assert.Equal(new object[] { "" }, data);
        }

        [Fact]
        public void ActualizarSalidas_ReachesTheServer()
        {
            using var kactus = Connect();
            kactus.ActualizarSalidas("NMPRG01");
            // Nothing comes back from this call, so the test looks for the dispatched call and its
            // argument in the shared log.
            Assert.Contains("ActualizarSalidas(NMPRG01)", fixture.Log.ToString());
        }

        [Fact]
        public void AsignaEmpresa_ReachesTheServer()
        {
            using var kactus = Connect();
            kactus.AsignaEmpresa(new object[] { "EMP07" });
            Assert.Contains("AsignaEmpresa([EMP07])", fixture.Log.ToString());
        }

        [Fact]
        public void BuscarPathProgramaArreglo_ReturnsEachProgramsPath()
        {
            using var kactus = Connect();
            // Each program code gets ".exe" appended, in the order sent.
            kactus.BuscarPathProgramaArreglo(new object[] { "NM01", "NM02" }, "", "U", "ana", out object paths);
            Assert.Equal(new object[] { "NM01.exe", "NM02.exe" }, paths);
        }

        [Fact]
        public void GenerarRMT_ReturnsTheServersAnswer()
        {
            using var kactus = Connect();
            // 3 is the element count of the array that was sent.
            Assert.Equal(3, kactus.GenerarRMT(new object[] { "a", "b", "c" }));
        }

        [Fact]
        public void Faults_ReachTheCallerAsCOMExceptionWithTheServersMessage()
        {
            using var kactus = Connect(null);
            // Without a login the server throws, and its message is expected to reach the caller
            // unchanged inside a COMException.
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => kactus.AS_GetProviderNames()).Message);
            kactus.ProgramLogin(new object[] { "ana" }, out _, out _);
            object parameters = DBNull.Value;
            // After logging in, a provider with no table surfaces the SQLite message the same way.
            var fault = Assert.Throws<COMException>(() => kactus.AS_GetRecords("missing", -1, out _, 0, null, ref parameters, ref owner));
            Assert.Contains("no such table: missing", fault.Message);
        }

        [Fact]
        public void DroppedSession_ReconnectsLogsInAgainAndRepeatsTheCall()
        {
            // Restart resets the TCP session, yet the next call is expected to succeed and to find
            // the table, because the database belongs to the Server object and outlives Stop and
            // Start. A log that ends with the login as eva followed by the call shows that the
            // client logged in again with the stored values before repeating the call.
            using var kactus = Connect("eva");
            Sql(kactus, "CREATE TABLE reconnect (id INTEGER)");
            Restart();
            Assert.Contains("reconnect", (string)kactus.AS_GetProviderNames());
            Assert.EndsWith("ProgramLogin([eva, clave])" + Environment.NewLine + "AS_GetProviderNames()" + Environment.NewLine, fixture.Log.ToString());

            // After a failed login with an empty user, the login replayed after Restart is that
            // failed one, so its message reaches the caller instead of the result of the call.
            kactus.ProgramLogin(new object[] { "" }, out _, out _);
            Restart();
            Assert.Equal("Usuario no informado", Assert.Throws<COMException>(() => kactus.AS_GetProviderNames()).Message);
        }

        [Fact]
        public void Dispose_ClosesTheSessionOrAbortsAFaultedOne()
        {
            var kactus = Connect();
            kactus.Dispose();
            // After Dispose, calls are expected to fail with a COMException that names
            // ObjectDisposedException.
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => kactus.BuscarFechaServidor()).Message);

            kactus = Connect();
            // Restart leaves this client's session broken, so the call fails and Dispose is then
            // expected to return without throwing.
            Restart();
            Assert.Throws<COMException>(() => kactus.Generic(DBNull.Value, out _));
            kactus.Dispose();
        }

        /// <summary>
        /// Stop resets every open connection, and Start listens again on the same port because Port
        /// still holds the port bound by the first Start.
        /// </summary>
        void Restart()
        {
            fixture.Server.Stop();
            fixture.Server.Start();
        }
    }
}

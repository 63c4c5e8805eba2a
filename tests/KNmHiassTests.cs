using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using RemoteDataBridge;
using Xunit;

namespace RemoteDataBridge.Tests
{
    /// <summary>
    /// Drives KNmHiass as the COM client does, against the stand-in application server opened in this
    /// process on a free localhost port.
    /// </summary>
    public class KNmHiassTests : IDisposable
    {
        readonly string port;
        ServiceHost host;
        readonly KNmHiass bridge = new KNmHiass();
        object dataOut, ownerData = "";
        string error;
        int count;

        public KNmHiassTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            host = AppServerService.Open(port);
            bridge.Set_Appserver("localhost", port);
        }

        public void Dispose()
        {
            bridge.Dispose();
            host.Abort();
        }

        int Login(string user)
        {
            return bridge.ProgramLogin(new object[] { user, "secret" }, out dataOut, out error);
        }

        /// <summary>Drops every connection: the stand-in's host is closed and opened again on the same port.</summary>
        void DropConnection()
        {
            // Aborting ends every session; the new host holds no session state, as each session
            // has its own service instance, but the static Providers keeps its records.
            host.Abort();
            host = AppServerService.Open(port);
        }

        /// <summary>The bridge's connections to the stand-in that are not yet closed.</summary>
        int OpenConnections()
        {
            var n = 0;
            foreach (var c in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
                if (c.RemoteEndPoint.Port.ToString() == port && c.State != TcpState.TimeWait && c.State != TcpState.Closed)
                    n++;
            return n;
        }

        object GetRecords(string provider, string commandText, object param)
        {
            return bridge.AS_GetRecords(provider, -1, out count, 0, commandText, ref param, ref ownerData);
        }

        // One test a job

        [Fact]
        public void ProgramLoginOpensTheUsersSession()
        {
            Assert.Equal(0, Login("ana"));
            Assert.Equal(new object[] { "ana" }, dataOut);
            Assert.Equal("", error);
        }

        [Fact]
        public void AsignaEmpresaSetsTheSessionsCompany()
        {
            Login("ana");
            bridge.AsignaEmpresa(new object[] { "EMP01" });
            bridge.Generic(new object[0], out dataOut);
            Assert.Equal(new object[] { "ana", "EMP01" }, dataOut);
        }

        [Fact]
        public void GenericForwardsItsArray()
        {
            Login("ana");
            Assert.Equal(2, bridge.Generic(new object[] { "a", 2 }, out dataOut));
            Assert.Equal(new object[] { "ana", "", "a", 2 }, dataOut);
        }

        [Fact]
        public void BuscarFechaServidorGivesTheServersTime()
        {
            Login("ana");
            Assert.InRange(bridge.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void AppliedUpdatesAreReadBackWithGetRecords()
        {
            Login("ana");
            Assert.Equal(DBNull.Value, bridge.AS_ApplyUpdates("APPLY", "1;Ana\n2;Luis", 0, out count, ref ownerData));
            Assert.Equal(0, count);
            Assert.Equal("1;Ana\n2;Luis", GetRecords("APPLY", "", new object[] { "a", "b" }));
            Assert.Equal(2, count);
            Assert.Equal(2, ownerData);
        }

        [Fact]
        public void GetProviderNamesListsTheProvidersWithRecords()
        {
            Login("ana");
            object param = "";
            bridge.AS_Execute("NAMES", "1;Ana", ref param, ref ownerData);
            // Contains, not an exact list, because providers made by other tests in the process
            // are listed too.
            Assert.Contains("NAMES", ((string)bridge.AS_GetProviderNames()).Split(','));
        }

        [Fact]
        public void GetParamsCountsTheProvidersRecords()
        {
            Login("ana");
            bridge.AS_ApplyUpdates("PARAMS", "1;Ana\n2;Luis", 0, out count, ref ownerData);
            Assert.Equal(2, bridge.AS_GetParams("PARAMS", ref ownerData));
        }

        [Fact]
        public void RowRequestGivesTheRecordAtTheIndex()
        {
            Login("ana");
            bridge.AS_ApplyUpdates("ROWS", "1;Ana\n2;Luis", 0, out count, ref ownerData);
            Assert.Equal("2;Luis", bridge.AS_RowRequest("ROWS", 1, 0, ref ownerData));
        }

        [Fact]
        public void ExecuteAddsTheCommandAndReturnsItsParams()
        {
            Login("ana");
            object param = "";
            bridge.AS_Execute("EXECUTE", "1;Ana", ref param, ref ownerData);
            Assert.Equal(1, param);
            Assert.Equal("1;Ana", GetRecords("EXECUTE", "", ""));
        }

        [Fact]
        public void DataRequestForwardsItsArray()
        {
            Login("ana");
            Assert.Equal("REQUEST,a,1", bridge.AS_DataRequest("REQUEST", new object[] { "a", 1 }));
        }

        [Fact]
        public void ActualizarSalidasRecordsTheUsersProgram()
        {
            Login("luis");
            bridge.ActualizarSalidas("NOMINA");
            // Filtering by the command text limits the result to this test's record, however many
            // SALIDAS records exist.
            Assert.Equal("luis NOMINA", GetRecords("SALIDAS", "luis NOMINA", ""));
        }

        [Fact]
        public void BuscarPathProgramaArregloGivesOnePathAProgram()
        {
            Login("ana");
            bridge.BuscarPathProgramaArreglo(new object[] { "NOMINA", "CONTAB" }, "-q", "ADM", "ana", out dataOut);
            Assert.Equal(new object[] { "ADM/NOMINA.exe -q", "ADM/CONTAB.exe -q" }, dataOut);
        }

        [Fact]
        public void GenerarRMTRecordsItsItems()
        {
            Login("ana");
            Assert.Equal(2, bridge.GenerarRMT(new object[] { "RMT-GEN", 7 }));
            Assert.Equal("RMT-GEN,7", GetRecords("RMT", "RMT-GEN", ""));
        }

        [Fact]
        public void EjecutarSQLRunsTheStatement()
        {
            Login("ana");
            // Other tests may already have added to the shared SQL provider, so the count is read
            // first; EjecutarSQL answers with the count after adding its statement.
            var before = (int)bridge.AS_GetParams("SQL", ref ownerData);
            Assert.Equal(0, bridge.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
            Assert.Equal(new object[] { before + 1 }, dataOut);
            Assert.Equal("", error);
        }

        [Fact]
        public void DisposeClosesTheChannel()
        {
            Login("ana");
            bridge.Dispose();
            // After Dispose the bridge raises COMException rather than opening a new channel.
            Assert.Throws<COMException>(() => bridge.Generic(new object[0], out dataOut));
        }

        // Rules and error paths

        [Fact]
        public void ServiceFaultsReachTheCallerAsCOMExceptionAndTheSessionGoesOn()
        {
            Login("ana");
            // The fault's own message reaches the caller unchanged, and Generic still returning 0
            // below shows the session kept its user after two faults.
            Assert.Equal("No program code given", Assert.Throws<COMException>(() => bridge.ActualizarSalidas("")).Message);
            var exc = Assert.Throws<COMException>(() => bridge.AS_RowRequest("NO-ROWS", 0, 0, ref ownerData));
            Assert.Contains("out of range", exc.Message);
            Assert.Equal(0, bridge.Generic(new object[0], out dataOut));
        }

        [Fact]
        public void AFailedLoginReturnsOneAndTheErrorText()
        {
            // A failed login is reported by return value and error text, not by an exception.
            Assert.Equal(1, Login(""));
            Assert.Equal("Login failed: no user given", error);
        }

        [Fact]
        public void DroppedConnectionsLogInAgainAndRetry()
        {
            Login("ana");
            bridge.AS_ApplyUpdates("RETRY", "1;Ana", 0, out count, ref ownerData);
            DropConnection();
            // The reopened host knows no user, so this succeeds only if the bridge logged in again
            // and repeated the call.
            Assert.Equal("1;Ana", GetRecords("RETRY", "", ""));
            DropConnection();
            Assert.Equal(DBNull.Value, bridge.AS_ApplyUpdates("RETRY", "2;Luis", 0, out count, ref ownerData));
            DropConnection();
            Assert.Equal(0, bridge.EjecutarSQL(new object[] { "SELECT 2" }, out dataOut, out error));
            // 2;Luis appears once, so the repeated AS_ApplyUpdates applied its delta once.
            Assert.Equal("1;Ana\n2;Luis", GetRecords("RETRY", "", ""));
            bridge.Set_Appserver("localhost", port);
            Login("ana");
            Assert.Equal(1, OpenConnections());
        }

        [Fact]
        public void GenericIsNotRetriedAfterADroppedConnection()
        {
            Login("ana");
            DropConnection();
            var exc = Assert.Throws<COMException>(() => bridge.Generic(new object[0], out dataOut));
            // Generic raises instead of logging in again and repeating the call.
            Assert.Contains("El tiempo de inactividad", exc.Message);
        }

        [Fact]
        public void AFailedRepeatedLoginGivesItsErrorText()
        {
            Login("ana");
            Login("");
            DropConnection();
            // The bridge logs in again with the last login given, here the failed empty one, and
            // its error text becomes the COMException's message.
            Assert.Equal("Login failed: no user given", Assert.Throws<COMException>(() => GetRecords("RETRY", "", "")).Message);
        }

        [Fact]
        public void GetRecordsSendsNoNullsAndAlwaysAnArray()
        {
            Login("ana");
            bridge.AS_ApplyUpdates("SHAPES", "1;Ana", 0, out count, ref ownerData);
            object param = DBNull.Value;
            Assert.Equal("1;Ana", bridge.AS_GetRecords("SHAPES", -1, out count, 0, null, ref param, ref ownerData));
            Assert.Equal(1, ownerData);
            Assert.Equal("", param);
            param = "lone";
            // A single value that isn't an array is also sent as a one-item array.
            bridge.AS_GetRecords("SHAPES", -1, out count, 0, "", ref param, ref ownerData);
            Assert.Equal(1, ownerData);
            Assert.Equal("", param);
        }

        [Fact]
        public void DBNullIsSentAsOneEmptyString()
        {
            Login("ana");
            Assert.Equal(1, bridge.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "ana", "", "" }, dataOut);
            Assert.Equal("REQUEST,", bridge.AS_DataRequest("REQUEST", DBNull.Value));
        }

        [Fact]
        public void CallsBeforeSetAppserverRaiseCOMException()
        {
            var unset = new KNmHiass();
            Assert.Throws<COMException>(() => unset.AS_GetProviderNames());
            Assert.Throws<COMException>(() => unset.Generic(new object[0], out dataOut));
        }
    }
}

// Stand-in for the remote application server: a plain IKNmHiassWCF service. Each client session has its
// own user and company; the providers' records are kept in memory for the life of the process and shared
// by all sessions. No database stands behind it and it checks no password.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using RemoteDataBridge.ServiceReference;

namespace AppServer
{
    // Mono's WCF sends the client a FaultException's own message only when exception details are included.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServerService : IKNmHiassWCF
    {
        static readonly Dictionary<string, List<string>> Providers = new Dictionary<string, List<string>>();

        string user;
        string company = "";

        /// <summary>Opens the service on net.tcp://localhost:{port}/IKNmHiassWCF.</summary>
        public static ServiceHost Open(string port)
        {
            var host = new ServiceHost(typeof(AppServerService));
            host.AddServiceEndpoint(typeof(IKNmHiassWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + port + "/IKNmHiassWCF");
            host.Open();
            return host;
        }

        void CheckSession()
        {
            if (user == null)
                throw new FaultException("No session is open: call ProgramLogin first");
        }

        /// <summary>Runs work on the provider's records, under the lock that all sessions share.</summary>
        T WithRecords<T>(string provider, Func<List<string>, T> work)
        {
            CheckSession();
            lock (Providers)
            {
                List<string> records;
                if (!Providers.TryGetValue(provider, out records))
                    Providers[provider] = records = new List<string>();
                return work(records);
            }
        }

        int AddRecord(string provider, string record)
        {
            return WithRecords(provider, r => { r.Add(record); return r.Count; });
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            var name = pDataIN.Length > 0 ? Convert.ToString(pDataIN[0]) : "";
            if (name == "")
            {
                pDataOUT = new object[0];
                pStError = "Login failed: no user given";
                return 1;
            }
            user = name;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            CheckSession();
            company = Convert.ToString(pDataIN[0]);
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckSession();
            pDataOUT = new object[] { user, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            CheckSession();
            return DateTime.Now;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            var lines = Convert.ToString(Delta).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            WithRecords(ProviderName, r => { r.AddRange(lines); return 0; });
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            var found = WithRecords(ProviderName, r => r.Where(x => x.Contains(CommandText)).ToList());
            if (Count >= 0)
                found = found.Take(Count).ToList();
            RecsOut = found.Count;
            OwnerData = Params.Length;
            return string.Join("\n", found);
        }

        public object AS_GetProviderNames()
        {
            CheckSession();
            lock (Providers)
                return string.Join(",", Providers.Where(p => p.Value.Count > 0).Select(p => p.Key));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return WithRecords(ProviderName, r => r.Count);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            var index = Convert.ToInt32(Row);
            return WithRecords(ProviderName, r =>
            {
                if (index < 0 || index >= r.Count)
                    throw new FaultException("Row " + index + " is out of range: " + ProviderName + " holds " + r.Count);
                return r[index];
            });
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Params = AddRecord(ProviderName, CommandText);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            CheckSession();
            return string.Join(",", new object[] { ProviderName }.Concat(Data));
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            CheckSession();
            if (string.IsNullOrEmpty(pStCodProg))
                throw new FaultException("No program code given");
            AddRecord("SALIDAS", user + " " + pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckSession();
            pDataOUT = pArrPrograma.Select(p => (object)(pStTipUsua + "/" + p + ".exe " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            AddRecord("RMT", string.Join(",", pDataIN));
            return pDataIN.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckSession();
            var statement = pDataIN.Length > 0 ? Convert.ToString(pDataIN[0]) : "";
            if (statement == "")
            {
                pDataOUT = new object[0];
                pStError = "No SQL statement given";
                return 1;
            }
            pDataOUT = new object[] { AddRecord("SQL", statement) };
            pStError = "";
            return 0;
        }
    }
}

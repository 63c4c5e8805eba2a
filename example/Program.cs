// Does the COM client's part: creates KNmHiass, points it at the application server, logs in and
// calls each operation once with small sample values.
using System;
using System.Runtime.InteropServices;
using RemoteDataBridge;

namespace Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Host, port, user and password are all required; with fewer arguments only the usage
            // line is printed and no bridge is created.
            if (args.Length < 4)
            {
                Console.WriteLine("usage: Example.exe <host> <port> <user> <password>");
                return;
            }
            var bridge = new KNmHiass();
            // The server has to be set before any other call, since the tests expect a bridge with
            // no server set to raise COMException.
            bridge.Set_Appserver(args[0], args[1]);
            // ownerData starts as an empty string and goes by ref to each AS_ call, so what one
            // call writes back is what the next sends; param has no first value, so each lambda
            // that passes it by ref assigns it beforehand.
            object dataOut, ownerData = "", param;
            string error;
            int count;

            Run("ProgramLogin", () => bridge.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error) + " " + Show(dataOut) + " " + error);
            Run("AsignaEmpresa", () => { bridge.AsignaEmpresa(new object[] { "EMP01" }); return "EMP01"; });
            Run("Generic", () => bridge.Generic(new object[] { "a", 2 }, out dataOut) + " " + Show(dataOut));
            Run("BuscarFechaServidor", () => bridge.BuscarFechaServidor());
            Run("ActualizarSalidas", () => { bridge.ActualizarSalidas("NOMINA"); return "NOMINA"; });
            Run("BuscarPathProgramaArreglo", () => { bridge.BuscarPathProgramaArreglo(new object[] { "NOMINA", "CONTAB" }, "-q", "ADM", args[2], out dataOut); return Show(dataOut); });
            Run("GenerarRMT", () => bridge.GenerarRMT(new object[] { "RMT01", 2026 }));
            Run("EjecutarSQL", () => bridge.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error) + " " + Show(dataOut) + " " + error);
            // The delta holds two records split by a newline.
            Run("AS_ApplyUpdates", () => Show(bridge.AS_ApplyUpdates("CLIENTES", "1;Ana\n2;Luis", 0, out count, ref ownerData)) + ", errors " + count);
            Run("AS_GetRecords", () => { param = "x"; return bridge.AS_GetRecords("CLIENTES", -1, out count, 0, "", ref param, ref ownerData) + " (" + count + " records)"; });
            Run("AS_GetProviderNames", () => bridge.AS_GetProviderNames());
            Run("AS_GetParams", () => bridge.AS_GetParams("CLIENTES", ref ownerData));
            Run("AS_RowRequest", () => bridge.AS_RowRequest("CLIENTES", 1, 0, ref ownerData));
            Run("AS_Execute", () => { param = ""; bridge.AS_Execute("CLIENTES", "3;Eva", ref param, ref ownerData); return param; });
            Run("AS_DataRequest", () => bridge.AS_DataRequest("CLIENTES", new object[] { "a", 1 }));
            bridge.Dispose();
        }

        /// <summary>
        /// Only COMException is caught, so a failing operation is printed and the next one still
        /// runs, while any other exception ends the program before Dispose.
        /// </summary>
        static void Run(string name, Func<object> call)
        {
            try
            {
                Console.WriteLine(name + ": " + Show(call()));
            }
            catch (COMException exc)
            {
                Console.WriteLine(name + ": COMException: " + exc.Message);
            }
        }

        /// <summary>
        /// An array prints in braces, e.g. {"a", 2} gives {a, 2}; DBNull prints as DBNull; anything
        /// else goes through Convert.ToString, so null gives an empty string and "1;Ana\n2;Luis"
        /// gives 1;Ana | 2;Luis.
        /// </summary>
        static string Show(object value)
        {
            var items = value as object[];
            if (value is DBNull)
                return "DBNull";
            return items == null ? Convert.ToString(value).Replace("\n", " | ") : "{" + string.Join(", ", items) + "}";
        }
    }
}

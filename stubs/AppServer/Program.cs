// Stand-in for the remote application server: serves IKNmHiassWCF until the process is ended.
using System;
using System.Threading;

namespace AppServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var port = args.Length > 0 ? args[0] : "8523";
            var host = AppServerService.Open(port);
            Console.WriteLine("AppServer stand-in listening at " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

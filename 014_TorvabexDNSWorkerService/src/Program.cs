/*
 * Entry point that builds the DNS worker and runs it under the Windows service control manager.
 */
using System.ServiceProcess;

namespace Torvabex.DNS.WorkerService
{
    public class Program
    {
        static void Main(string[] args)
        {
            ServiceBase service = new DNSWorker();
            ServiceBase.Run(service);
        }
    }
}

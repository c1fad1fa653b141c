/*
 * Chooses the run mode from the first argument. "/start" runs the interactive IPC test. "/getcert"
 * runs CertUtil once and prints its log. Any other argument exits, and no arguments runs the
 * service.
 */
using System;
using System.ServiceProcess;

namespace Melnoro.MediaGateway.LS
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length != 0)
            {
                if (args[0] == "/start")
                {
                    LSService.IPCTest(args);
                    return;
                }
                if (args[0] == "/getcert")
                {
                    Melnoro.CertUtil.CertUtil.GetCertInternal(args);
                    Console.WriteLine(Melnoro.CertUtil.CertUtil.log.ToString());
                }
                return;
            }

            ServiceBase.Run(new ServiceBase[] { new LSService() });
        }
    }
}

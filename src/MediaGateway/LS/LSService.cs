/*
 * Runs as a Windows service that registers with the native IPC module under the name "CON" and the
 * command "GetCert". Each GetCert message is answered by running CertUtil with the fields from the
 * message and posting the outcome back. IPCTest does the same from a console and blocks until
 * Enter is pressed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Melnoro.MediaGateway.Interop;

namespace Melnoro.MediaGateway.LS
{
    public class LSService : ServiceBase
    {
        private IContainer components = null;
        private ServiceController scLSService;
        private EventLog eventLog1;

        public LSService()
        {
            InitializeComponent();
        }

        public static void IPCTest(string[] args)
        {
            // Subscribing before Start lets messages that arrive during or right after the start
            // call reach the handler.
            IPC.OnMessage += new IPC.OnMessageEventHandler(IPC_OnMessage);
            int result = IPC.Start(new IPCModule(), "CON", new string[] { "GetCert" });
            if (result < 0)
                IPC.Log(string.Format("Failed: {0}", result));

            Console.ReadLine();
            IPC.Stop();
        }

        private static void IPC_OnMessage(object sender, IPC.Message msg)
        {
            IPC.Log(string.Format("+Message '{0}'", msg.command));
            if (msg.command == "GetCert")
            {
                // Each of these keys must be present. A missing key throws KeyNotFoundException,
                // which IPC's callback logs, and no result is posted.
                string fqdn = msg.values["fqdn"];
                string deviceId = msg.values["device_id"];
                string user = msg.values["user"];
                string ext = msg.values["ext"];
                string pin = msg.values["pin"];

                // The arguments are in the same order as a "/getcert" command line passed by
                // Program.
                int result = Melnoro.CertUtil.CertUtil.GetCertInternal(new string[] { "/getcert", fqdn, deviceId, user, ext, pin });
                // The text of CertUtil.log travels back to the sender in the mresult value.
                msg.values["mresult"] = Melnoro.CertUtil.CertUtil.log.ToString();
                IPC.SendResult(msg, result, result < 0 ? "failed" : "Ok");
            }
        }

        protected override void OnStart(string[] args)
        {
            IPC.OnMessage += new IPC.OnMessageEventHandler(IPC_OnMessage);
            int result = IPC.Start(new IPCModule(), "CON", new string[] { "GetCert" });
            if (result < 0)
                IPC.Log(string.Format("Failed: {0}", result));
        }

        protected override void OnStop()
        {
            IPC.Stop();
        }

        /// <summary>
        /// Creates the event source if it is missing. Any failure, including a failed source
        /// creation, is swallowed without a trace.
        /// </summary>
        public void AddLog(string log)
        {
            try
            {
                if (!EventLog.SourceExists("MelnoroMediaGateway"))
                    EventLog.CreateEventSource("MelnoroMediaGateway", "MelnoroMediaGateway");

                eventLog1.Source = "MelnoroMediaGateway";
                eventLog1.WriteEntry(log);
            }
            catch
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName here is set to the display text. The controller targets melnoro_ls, the name
        /// that ProjectInstaller registers.
        /// </summary>
        private void InitializeComponent()
        {
            this.scLSService = new System.ServiceProcess.ServiceController();
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            // 
            // scLSService
            // 
            // Mono's ServiceController cannot take a name on Unix (it throws NotImplementedException).
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                this.scLSService.ServiceName = "melnoro_ls";
            // 
            // LSService
            // 
            this.ServiceName = "Melnoro Media Gateway LS";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
        }

        private class IPCModule : IPC.IModule
        {
            /// <summary>
            /// Binds to the native IPCCall export with the stdcall convention that IPC's callback
            /// delegates also use.
            /// </summary>
            [DllImport("Melnoro.VoIPEngine.IPC.dll", EntryPoint = "IPCCall", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            private static extern int IPCCall(IntPtr sa, int length, IntPtr callback, IntPtr userData);

            public int Call(IntPtr sa, int length, IntPtr callback, IntPtr userData)
            {
                return IPCCall(sa, length, callback, userData);
            }
        }
    }
}

/*
 * Registers the LS service when an install tool runs this assembly's installers, which
 * RunInstaller(true) marks. The process installer and the service installer are both added to
 * Installers.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Melnoro.MediaGateway.LS
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary>
        /// This field is never assigned, so Dispose only reaches the base class.
        /// </summary>
        private IContainer components = null;
        private ServiceProcessInstaller scProcessInstaller;
        private ServiceInstaller scInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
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
        /// The service runs as LocalSystem and starts automatically. Its service name melnoro_ls
        /// is the name used to control it.
        /// </summary>
        private void InitializeComponent()
        {
            this.scProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.scInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // scProcessInstaller
            // 
            this.scProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.scProcessInstaller.Password = null;
            this.scProcessInstaller.Username = null;
            // 
            // scInstaller
            // 
            this.scInstaller.DisplayName = "Melnoro Media Gateway LS";
            this.scInstaller.ServiceName = "melnoro_ls";
            this.scInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.scInstaller.Description = "Responsible for acquiring user information from Lync/Skype4B Server.";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.scProcessInstaller,
            this.scInstaller});
        }
    }
}

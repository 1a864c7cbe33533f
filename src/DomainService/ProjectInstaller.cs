/*
 * Registers this assembly's Windows service with the installer tool. RunInstaller(true) marks the
 * class for discovery. InitializeComponent builds a process installer that runs under LocalSystem
 * and a service installer set to start automatically. The constructor then adds failure recovery
 * and delayed start to that service installer.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;


namespace DomainService
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;
        ServiceProcessInstaller domainServiceProcessInstaller;
        Lormedex.ServiceUtils.ServiceInstallerEx domainServiceInstaller;

        public ProjectInstaller()
        {
			// This call must run first: it creates domainServiceInstaller, and the settings below
			// would otherwise hit a null field.
			InitializeComponent();

            // Define how the service should recover if something goes wrong
            domainServiceInstaller.FailCountResetTime = 86400; // 1 day
            // The three entries below set one restart action, each after 60000 ms, for each
            // successive failure counted within the reset window.
            domainServiceInstaller.FailureActions.Add(new Lormedex.ServiceUtils.FailureAction(Lormedex.ServiceUtils.RecoverAction.Restart, 60000)); // 1 minutes
            domainServiceInstaller.FailureActions.Add(new Lormedex.ServiceUtils.FailureAction(Lormedex.ServiceUtils.RecoverAction.Restart, 60000));// 1 minutes
            domainServiceInstaller.FailureActions.Add(new Lormedex.ServiceUtils.FailureAction(Lormedex.ServiceUtils.RecoverAction.Restart, 60000));// 1 minutes
            domainServiceInstaller.DelayedAutoStart = true; //Start delayed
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.domainServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.domainServiceInstaller = new Lormedex.ServiceUtils.ServiceInstallerEx();
            // 
            // domainServiceProcessInstaller
            // 
            this.domainServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.domainServiceProcessInstaller.Password = null;
            this.domainServiceProcessInstaller.Username = null;
            // 
            // domainServiceInstaller
            // 
            this.domainServiceInstaller.Description = "TechIDManager - Privileged  Account Management service by Contoso Labs";
            this.domainServiceInstaller.DisplayName = "ContosoDomainService";
            this.domainServiceInstaller.ServiceName = "TelreriaDomainService";
            this.domainServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.domainServiceProcessInstaller,
            this.domainServiceInstaller});
        }
    }
}

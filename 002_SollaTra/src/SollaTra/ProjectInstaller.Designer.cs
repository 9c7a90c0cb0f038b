namespace SollaTra
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ServiceProcess;
    using System.Configuration.Install;


    [System.ComponentModel.RunInstallerAttribute(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.AdcsDriverProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.AdcsDriverInstaller = new System.ServiceProcess.ServiceInstaller();

            AdcsDriverProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            AdcsDriverProcessInstaller.Password = null;
            AdcsDriverProcessInstaller.Username = null;

            AdcsDriverInstaller.Description = "A driver to interface with Microsoft ADCS to perform certificate management operations for the Teltalin Certdog Application";
            AdcsDriverInstaller.DisplayName = "Teltalin Adcs Driver";
            AdcsDriverInstaller.ServiceName = "Teltalin Certdog Adcs Driver";
            AdcsDriverInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {  AdcsDriverProcessInstaller, AdcsDriverInstaller } );

 
        }

        private System.ComponentModel.IContainer components;
        private ServiceProcessInstaller AdcsDriverProcessInstaller;
        private ServiceInstaller AdcsDriverInstaller;
    }
}

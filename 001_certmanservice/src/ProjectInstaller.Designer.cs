namespace certman_service
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.CertdogServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.CertdogServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // CertdogServiceProcessInstaller
            // 
            this.CertdogServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.CertdogServiceProcessInstaller.Password = null;
            this.CertdogServiceProcessInstaller.Username = null;
            // 
            // CertdogServiceInstaller
            // 
            this.CertdogServiceInstaller.Description = "Starts and stops the main certdog application";
            this.CertdogServiceInstaller.DisplayName = "Teltalin CertDog Service";
            this.CertdogServiceInstaller.ServiceName = "Teltalin CertDog Service";
            this.CertdogServiceInstaller.ServicesDependedOn = new string[1];
            this.CertdogServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.CertdogServiceProcessInstaller,
            this.CertdogServiceInstaller});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller CertdogServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller CertdogServiceInstaller;
    }
}

using System.ComponentModel;
namespace modServiceC
{
    partial class ProjectInstaller
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
        private System.ServiceProcess.ServiceInstaller ModService;
        internal System.ServiceProcess.ServiceProcessInstaller inModService;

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
            this.inModService = new System.ServiceProcess.ServiceProcessInstaller();
            this.ModService = new System.ServiceProcess.ServiceInstaller();
            // 
            // inModService
            // 
            this.inModService.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.inModService.Password = null;
            this.inModService.Username = null;
            // 
            // ModService
            // 
            this.ModService.Description = "Used to start automated processes.";
            this.ModService.DisplayName = "Mod Service";
            this.ModService.ServiceName = "modService";
            this.ModService.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.inModService,
            this.ModService});
        }

        #endregion
    }
}

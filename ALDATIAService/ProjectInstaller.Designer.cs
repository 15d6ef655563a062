namespace ALDATIAService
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
            this.ALDATIAServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.ALDATIAServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // ALDATIAServiceProcessInstaller
            // 
            this.ALDATIAServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.ALDATIAServiceProcessInstaller.Password = null;
            this.ALDATIAServiceProcessInstaller.Username = null;
            this.ALDATIAServiceProcessInstaller.AfterUninstall += new System.Configuration.Install.InstallEventHandler(this.ALDATIAServiceProcessInstaller_AfterUninstall);
            // 
            // ALDATIAServiceInstaller
            // 
            this.ALDATIAServiceInstaller.Description = "BRIVERIA ROG  GamePlus Service for On Screen Display";
            this.ALDATIAServiceInstaller.DisplayName = "ROG GamePlus Service";
            this.ALDATIAServiceInstaller.ServiceName = "ALDATIAService";
            this.ALDATIAServiceInstaller.ServicesDependedOn = new string[] {
        "BRIVERIAHookService"};
            this.ALDATIAServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.ALDATIAServiceInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.ALDATIAServiceInstaller_AfterInstall);
            this.ALDATIAServiceInstaller.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.ALDATIAServiceInstaller_BeforeUninstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.ALDATIAServiceProcessInstaller,
            this.ALDATIAServiceInstaller});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller ALDATIAServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller ALDATIAServiceInstaller;
    }
}

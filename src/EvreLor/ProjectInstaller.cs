/*
 * Registers the program as a Windows service when installed with the .NET installer tools, which
 * find this class through RunInstaller(true). It installs a service named EvreLor that runs under
 * the LocalSystem account and starts automatically.
 */
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;

using System.ServiceProcess;

namespace EvreLor
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components;

        //Initializing variables for ServiceProcessInstaller and ServiceInstaller
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstallerUBO;

        // Initialization of the members of the ProjectInstaller class
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The user name and password stay null because the LocalSystem account needs no
        /// credentials. Both installers are added to Installers so the process account and the
        /// service entry are installed together.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstallerUBO = new System.ServiceProcess.ServiceInstaller();

            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstallerUBO
            // 
            this.serviceInstallerUBO.Description = "EvreLor";
            this.serviceInstallerUBO.DisplayName = "EvreLor";
            this.serviceInstallerUBO.ServiceName = "EvreLor";
            this.serviceInstallerUBO.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstallerUBO});
        }

    }
}

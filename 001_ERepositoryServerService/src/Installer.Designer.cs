using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;

namespace ERepositoryServerService
{
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        IContainer components;

        public Installer()
        {
            InitializeComponent();

            var spi = new ServiceProcessInstaller
                      {
                          Account = System.ServiceProcess.ServiceAccount.LocalSystem
                      };
            this.Installers.Add(spi);

            var si = new System.ServiceProcess.ServiceInstaller
                     {
                         ServiceName = ERepositoryServerService.Service.SERVICE_NAME,
                         StartType = ServiceStartMode.Automatic
                     };
            this.Installers.Add(si);
        }

        static bool IsServiceInstalled()
        {
            return Array.Exists(ServiceController.GetServices(), delegate(ServiceController S)
                {
                    return S.ServiceName == ERepositoryServerService.Service.SERVICE_NAME;
                });
        }

        internal static void InstallService()
        {
            UninstallService();

            ManagedInstallerClass.InstallHelper(new[] {Assembly.GetExecutingAssembly().Location});
        }

        internal static void UninstallService()
        {
            if (IsServiceInstalled())
            {
                ManagedInstallerClass.InstallHelper(new[] {"/u", Assembly.GetExecutingAssembly().Location});
            }
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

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

        #endregion
    }
}

/*
 * Installer found by the install tooling through RunInstaller. After the service is registered, it
 * tries to start the service named by SERVICE_NAME and ignores any error.
 */
using com.garlavia.rsm.service;

using System.ServiceProcess;

namespace com.garlavia.rsm.service
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Configuration.Install;
    using System.ServiceProcess;

    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// The designer sets ServiceName from this constant, so the installer and the start call
        /// always use the same name.
        /// </summary>
        private const string SERVICE_NAME = "RemoteSystemMonitorService";

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            try
            {
                // A failed start is swallowed so that it does not abort the installation.
                ServiceController serviceController = new ServiceController(SERVICE_NAME);
                serviceController.Start();
            }
            catch (Exception)
            {
            }
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
        }
    }
}

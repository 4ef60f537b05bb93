/*
 * Hosts the Windows service. Main passes one MiteTo instance to ServiceBase.Run.
 * AppVServiceInstaller, found by installer tools through RunInstaller(true), registers the service
 * as MiteTo, starting automatically under LocalSystem.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Obrotro.Xaxd.Cdf.Net;

namespace Obrotro.Service
{
    [RunInstaller(true)]
    public class AppVServiceInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// INSTALLER RELATED
        /// </summary>

        private void InitializeComponent()
        {
            serviceProcessInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();

            serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            serviceProcessInstaller.Password = null;
            serviceProcessInstaller.Username = null;

            serviceInstaller.ServiceName = "MiteTo";
            serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            Installers.AddRange(new System.Configuration.Install.Installer[]
            {
                serviceProcessInstaller,
                serviceInstaller
            });
        }

        public AppVServiceInstaller()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Logger builds its CDF trace object from this type; the attribute gives the tracing module
    /// its name and GUID.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    [TracingModuleAttribute("GALRETIA_EXE_AppVService", "7962F14C-BAEE-4BB8-83FF-8D057FAB36E2")]
    public class CdfTrace : TraceModule
    {
        public CdfTrace() : base()
        {
        }
    }

    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new MiteTo()
            };
            // Blocks while the service runs.
            ServiceBase.Run(ServicesToRun);
        }
    }
}

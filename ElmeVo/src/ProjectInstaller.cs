/*
 * Installs the service under LocalSystem with automatic start, then tries to start it at once. A
 * start failure does not fail the installation; it is written to the Application log under the
 * "ElmeVo Installer" source instead.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

namespace ElmeVo
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// base.Install must run first so the service is registered before ServiceController starts
        /// it. The controller is disposed whether the start succeeded or failed.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController("ElmeVo");

            try
            {
                service.Start();
            }
            catch (Exception ex)
            {
                string strSource = "ElmeVo Installer";
                string strLog = "Application";

                if (!System.Diagnostics.EventLog.SourceExists(strSource))
                {
                    System.Diagnostics.EventLog.CreateEventSource(strSource, strLog);
                }

                System.Diagnostics.EventLog logInstall = new System.Diagnostics.EventLog();
                logInstall.Source = strSource;
                logInstall.WriteEntry("The service could not be started. Please start the service manually. Error: " + ex.Message, System.Diagnostics.EventLogEntryType.Error);
                logInstall.Dispose();
            }
            service.Dispose();
        }
    }
}

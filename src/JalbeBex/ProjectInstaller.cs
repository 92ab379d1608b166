/*
 * Picked up by InstallUtil through RunInstaller(true); registers an automatic-start service
 * running as LocalSystem.
 */
using System.ServiceProcess;
using System.Configuration.Install;

namespace JalbeBex
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}

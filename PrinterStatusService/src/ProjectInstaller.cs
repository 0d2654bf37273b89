/*
 * Installs the program as an automatically starting Windows service running as LocalSystem.
 */
using System.ComponentModel;

namespace PrinterStatusService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}

/*
 * Picked up by the .NET install tools through RunInstaller; the constructor adds the LocalSystem,
 * auto-start service installer built in the designer code.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace certman_service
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

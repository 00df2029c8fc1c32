/*
 * Found by install tools via RunInstaller; its designer part registers the service as
 * automatic-start under LocalSystem.
 */
using System.ComponentModel;

namespace modServiceC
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

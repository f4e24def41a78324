/*
 * Installer class marked with RunInstaller, so installation tools pick it up. It runs
 * PerformanceCounterInstaller before the base Install step and calls that installer's Install and
 * Uninstall before the base Uninstall step.
 */
using System.ComponentModel;

namespace Valvilio.AMC.PerformanceCounters
{
    [RunInstaller(true)]
    public partial class Installer : System.Configuration.Install.Installer
    {
        public Installer()
        {
            InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            new PerformanceCounterInstaller().Install();
            base.Install(stateSaver);
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            var installer = new PerformanceCounterInstaller();
            installer.Install();
            installer.Uninstall();
            base.Uninstall(savedState);
        }
    }
}

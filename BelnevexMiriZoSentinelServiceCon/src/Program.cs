using System;
using System.Windows.Forms;

namespace Belnevex.MiriZo.Sentinel.ServiceConfigurator
{
    /// <summary>
    /// Starts the configurator with its main window.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}

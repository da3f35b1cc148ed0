using System;
using System.Windows.Forms;
using log4net;

namespace AgentApp
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The settings manager is built here and passed into the main form, which shares it
            // with the windows it opens.
            SettingsManager setManager = new SettingsManager();
            // These settings must be applied before the first window is created.
#if NETCOREAPP
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(setManager));
        }
    }
}

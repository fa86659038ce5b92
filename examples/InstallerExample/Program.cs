using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using InstallerCommon;
using InstallerUI;

namespace InstallerExample
{
    /// <summary>
    /// Shows how an installer program uses the setup window: it creates the window, hands it its
    /// callbacks and shows it. The installing itself stays with the caller.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var application = new Application();
            var window = new InstallerWindow("Selsarex Utilities", "1.0.0");

            window.InitializeUI(false);
            window.InitializeLocale(new Locale("en-us"));
            window.InitializeLogCallback(text => Console.WriteLine(text));
            window.InitializeInstallCallback((isUpgrade, installPath, oldInstallationPath) =>
            {
                // A real installer copies its files here; this one only reports its steps.
                foreach (int percent in new[] { 25, 50, 75, 100 })
                {
                    Thread.Sleep(500);
                    window.ControlEventCallback(window, new ControlEventArgs { Text = $"Installing to {installPath}", Percent = percent, DebugLevel = 6 });
                }
                return 0;
            });

            var locales = new List<string> { "da_dk", "de_de", "en_us", "es_es", "fr_fr", "it_it", "ja_jp", "ko_kr", "nb_no", "nl_nl", "pt_br", "sv_se", "zh_cn" };
            window.InitializeLanguageSelectScreen("INSTALL", locales, name => window.InitializeLocale(new Locale(name)));
            window.InitializeInstallScreen1();

            application.Run(window);
        }
    }
}

using System;
using System.IO;
using System.Windows;
using AlvaRel.UI.Dialogs;

namespace AlvaRel.UI
{
    public partial class App : Application
    {
        private static readonly object _logLock = new();

        /// <summary>
        /// %LocalAppData%\AlvaRel\Logs\app.log, beside the cache, backups and reports folders.
        /// </summary>
        public static string LogFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlvaRel", "Logs", "app.log");

        /// <summary>
        /// Appends a timestamped line to the log file; a failed write is ignored so logging can
        /// never break the caller.
        /// </summary>
        public static void Log(string message)
        {
            try
            {
                lock (_logLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                    File.AppendAllText(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
                }
            }
            catch { }
        }

        /// <summary>
        /// A path argument comes from the Explorer verb that ShellIntegrationManager registers and
        /// opens the force-delete window for it; without one the main window opens.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Log($"Uygulama başlatıldı. Argümanlar: {string.Join(" ", e.Args)}");

            Window window = e.Args.Length > 0 ? new ForceDeleteWindow(e.Args[0]) : new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}

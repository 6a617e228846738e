/*
 * Runs the WPF window on an STA thread from the executable's folder; any exception from building
 * or running it goes to crash.log and stderr, then exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace PelnoNo
{
    public static class Program
    {
        /// <summary>
        /// WPF windows must be created on a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Anchor the working dir on the executable's folder.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDir))
            {
                Environment.CurrentDirectory = baseDir;
            }

            try
            {
                // Matching ignores case, so "--SMOKE-TEST" also sets it.
                bool smoke = args != null && args.Any(a => a.Equals("--smoke-test", StringComparison.OrdinalIgnoreCase));
                var app = new Application();
                var win = new MainWindow(smoke);
                app.Run(win);
            }
            catch (Exception ex)
            {
                try
                {
                    // Write failures are swallowed so stderr output and exit still happen.
                    File.WriteAllText(System.IO.Path.Combine(baseDir ?? ".", "crash.log"), ex.ToString());
                }
                catch { /* ignore */ }
                Console.Error.WriteLine(ex.ToString());
                Environment.Exit(1);
            }
        }
    }
}

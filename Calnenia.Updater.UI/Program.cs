/*
 * Starts the updater UI, allowing one running instance per user name. A named mutex built from the
 * account name guards against a second launch, which shows an error and returns. Otherwise the
 * first launch sets up rendering, logs and shows UI-thread exceptions, and runs the updater's
 * application context.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Calnenia.Updater.Libs;
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Configuration;

namespace Calnenia.Updater.UI
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool instanceMutexCreated;
            string mutexName = "CalneniaUpdater";
            var user = WindowsIdentity.GetCurrent().Name;
            // Drops the domain prefix, so "DOMAIN\name" becomes "name" and the mutex is
            // "nameCalneniaUpdater".
            user = user.Split('\\').Last();
            mutexName = user + mutexName;
            var instanceMutex = new Mutex(true, mutexName, out instanceMutexCreated);
            if (!instanceMutexCreated)
            {
                MessageBox.Show(Resources.sAlreadyRunning, Application.ProductName, MessageBoxButtons.OK
                    , MessageBoxIcon.Error);
                Application.Exit();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Attached before Run so exceptions on the UI thread are logged and shown.
            Application.ThreadException += Application_ThreadException;
            Application.Run(new UpdaterApplicationContext());
            // Keeps the mutex referenced until Run returns, so it cannot be collected and released
            // while the application runs.
            GC.KeepAlive(instanceMutex);
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Logger.Error(e.Exception);
            MessageBox.Show(e.Exception.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

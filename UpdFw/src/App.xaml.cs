/*
 * Keeps one running instance: a static field holds the named mutex for the whole process lifetime,
 * and a second launch exits with code 0.
 */
using System;
using System.Threading;
using System.Windows;

namespace UpdFw
{
    public partial class App : Application
    {
        private static Mutex mutex;
        //Allow only one instance to run.
        protected override void OnStartup(StartupEventArgs e)
        {
            Boolean createdNew = true;
            mutex = new Mutex(true, "mutex_UpdFw", out createdNew);

            if (!createdNew)
            {
                Environment.Exit(0);
            }

            base.OnStartup(e);
        }
    }
}

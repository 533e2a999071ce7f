namespace FlashTBT_100
{
    using System.Diagnostics;
    using System.Windows;

    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // FinishWnd sets DialogResult, so it is shown with ShowDialog. It is the only window,
            // so closing it ends the program.
            FinishWnd finishWnd = new FinishWnd();

            if (true == finishWnd.ShowDialog())
            {
                // Shutdown button: shut Windows down now.
                Process.Start("shutdown.exe", "/s /t 0");
            }
        }
    }
}

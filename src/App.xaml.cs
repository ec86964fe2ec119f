/*
 * Checks the startup arguments and copies the callback executable path, download URL and title
 * into WHGlobal for the main window; with any other arguments it shuts the application down.
 */
using System.Windows;

namespace Updater
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The order is fixed: marker, callback executable path, download URL, window title.
            if (e.Args.Length == 4 && e.Args[0]== "TALBETRA_UPDATER")
            {
                WHGlobal.CallBackExePath = e.Args[1];
                WHGlobal.Url = e.Args[2];
                WHGlobal.Title = e.Args[3];
                base.OnStartup(e);
            }
            else
            {
                Application.Current.Shutdown();
            }
        }


    }
}

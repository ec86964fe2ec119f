/*
 * Static values from the command line, shared by App and MainWindow.
 */
namespace Updater
{
    public class WHGlobal
    {
        public static string CallBackExePath { get; set; }
        public static string Url { get; set; }
        public static string Title { get; set; }

    }
}

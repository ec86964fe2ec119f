/*
 * Runs the update window. On load it downloads the archive named in WHGlobal into an Update folder
 * beside the executable and shows size, speed and percentage while the file arrives. It then
 * extracts the archive and copies the extracted files over the application directory. Download
 * events and the extraction task run off the UI thread, so their UI changes go through
 * Dispatcher.Invoke. When no errors are collected, the Update folder is emptied, the callback
 * executable is started and the window closes; otherwise the failing entries are listed before
 * closing.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Updater
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow
    {
        private FileDownloader _fd;

        private string _saveFileName;

        /// <summary>
        /// Frees the GDI bitmap handle created by GetHbitmap, which the garbage collector does not
        /// release.
        /// </summary>
        [DllImport("gdi32.dll")]

        private static extern bool DeleteObject(IntPtr hObject);

        public MainWindow()
        {
            InitializeComponent();
            Icon = ChangeBitmapToImageSource(Properties.Resources.up);
        }

        /// <summary>
        /// Converts a GDI+ bitmap to a WPF image by way of an HBITMAP handle, then releases that
        /// handle; a failed release throws Win32Exception.
        /// </summary>
        ImageSource ChangeBitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            var hBitmap = bitmap.GetHbitmap();
            ImageSource wpfBitmap=Imaging.CreateBitmapSourceFromHBitmap(
                hBitmap,     
                IntPtr.Zero,     
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            if (!DeleteObject(hBitmap))
            {
                throw new Win32Exception();
            }
            return wpfBitmap;
        }

        /// <summary>
        /// 拖动主窗体到任何位置
        /// </summary>
        private void Title_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging starts only when the left button is pressed alone. DragMove throws when the
            // left button is no longer down, and that exception is ignored.
            if (e.LeftButton == MouseButtonState.Pressed
                && e.RightButton == MouseButtonState.Released && e.MiddleButton == MouseButtonState.Released)
            {
                try
                {
                    DragMove();
                }
                catch
                {
                }
            }

        }


        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            // The window closes only after confirmation; the download thread is a background
            // thread, so it does not keep the process alive.
            if (MessageBox.Show("更新将中断,是否退出？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                MessageBoxResult.Yes)
            {
                Close();
            }
        }

        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // This is the same folder that UpdateFile extracts into and that DeleteFolder later
            // empties.
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // The file name carries the current date, so a second run on the same day overwrites
            // the earlier archive.
            _saveFileName = Path.Combine(dir, "update_" + DateTime.Now.ToString("yyyyMMdd") + ".zip");
            TxtTitle.Text = "乐闪软件更新 - " + WHGlobal.Title;
            _fd = new FileDownloader(WHGlobal.Url, _saveFileName);
            // Complete runs on the download thread, so extraction starts from there without
            // blocking the UI.
            _fd.Complete += (s, a) =>
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    ShowStatus("下载完成,解压文件...");
                }));
                UpdateFile();
            };

            _fd.Error += (s, a) =>
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show("下载更新出错,请重试:\r\n" + a.Exception.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Close();
                }));
            };

            _fd.Report += (s, a) =>
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    var msg = "已下载[" + GetMB(a.Current) + "/" + GetMB(a.Total) + "M],速度[" + GetMB(a.Speed) + "M/秒]";
                    ShowStatus(msg);
                    // Total is -1 or 0 when the length is unknown; returning here avoids dividing
                    // by it and leaves the bar unchanged. For example, 5,242,880 of 10,485,760
                    // bytes gives 50 and shows 50%.
                    if (a.Total <= 0) return;
                    var i = a.Current * 100f / a.Total;
                    Pgbar.Value = i;
                    PgBarTxt.Text = i.ToString("0") + "%";
                }));
            };

            _fd.Start();

        }

        /// <summary>
        /// Can be called from the UI thread or a worker, since the text is always set through the
        /// dispatcher.
        /// </summary>
        void ShowStatus(string msg)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                TxtMsg.Text = "状态:" + msg;
            }));
        }

        /// <summary>
        /// Formats a byte count as megabytes with two decimals by splitting it into a whole part
        /// and a fraction of 1,048,576 bytes.
        /// </summary>
        string GetMB(long bytes)
        {
            long mb = bytes / (1024 * 1024);
            double fraction = (bytes - (mb * 1024 * 1024)) / (1024f * 1024f);
            // A fraction that would round to 1.00 is carried into the whole part. For example,
            // 2,097,151 bytes gives 1 and 0.999999, which without the carry would print as 1.00
            // instead of 2.00.
            if (Math.Round(fraction, 2, MidpointRounding.AwayFromZero) >= 1) { mb++; fraction = 0; }
            // Only the two digits after "0." are kept, and PadLeft widens the whole part to two
            // characters; for example, 1,572,864 bytes gives " 1.50".
            return mb.ToString().PadLeft(2, ' ') + "." + fraction.ToString("0.00").Substring(2);
        }

        void UpdateFile()
        {
            StringBuilder err = new StringBuilder();
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update");
            List<string> updateFiles = new List<string>();
            // Both phases run on a pool task; the continuation reads err only after the task has
            // ended.
            var task = new Task(() =>
            {
                using (ZipInputStream zipInputStream = new ZipInputStream(File.OpenRead(this._saveFileName)))
                {
                    ZipEntry zipEntry;
                    while ((zipEntry = zipInputStream.GetNextEntry()) != null)
                    {
                        var zipName = zipEntry.Name; //包括目录目录的相对路径
                        // Entries whose resolved path leaves the Update folder, such as names with
                        // .. segments, are skipped and reported as errors.
                        if (!IsUnderFolder(dir, Path.Combine(dir, zipName)))
                        {
                            err.AppendLine(zipName);
                            continue;
                        }
                        string directoryName = Path.GetDirectoryName(zipName);
                        // Folders are created first so the file can be written. Entries with no
                        // file name are directory entries and end here.
                        if (!string.IsNullOrEmpty(directoryName))
                        {
                            string destinationFilePath = Path.Combine(dir, directoryName);
                            if (!Directory.Exists(destinationFilePath))
                                Directory.CreateDirectory(destinationFilePath);
                        }
                        string fileName = Path.GetFileName(zipName);
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            // Only file entries are recorded for the copy phase, each by its path
                            // relative to the archive root.
                            updateFiles.Add(zipName);
                            ShowStatus("解压" + fileName);
                            var savefileName = Path.Combine(dir, directoryName, fileName);
                            using (FileStream fileWriter = File.Create(savefileName))
                            {
                                int size = 2048;
                                var data = new byte[2048];
                                while (true)
                                {
                                    // Reading from ZipInputStream returns only the current entry's
                                    // data, and 0 marks the end of that entry.
                                    size = zipInputStream.Read(data, 0, data.Length);
                                    if (size > 0) fileWriter.Write(data, 0, size);
                                    else break;
                                }
                                fileWriter.Close();
                            }
                        }
                    }
                    zipInputStream.Close();
                }
                //拷贝文件
                foreach (var updateFile in updateFiles)
                {

                    var sf = Path.Combine(dir, updateFile);
                    // Each file lands at the same relative path under the application directory,
                    // overwriting any existing file.
                    var df = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, updateFile);
                    try
                    {
                        var dfPath = Path.GetDirectoryName(df);
                        if (!Directory.Exists(dfPath))
                        {
                            Directory.CreateDirectory(dfPath);
                        }
                        ShowStatus("更新" + updateFile);
                        File.Copy(sf, df, true);
                    }
                    catch
                    {
                        // A failed copy is recorded, and the loop moves on to the remaining files.
                        err.AppendLine(updateFile);
                    }
                }

            });
            task.ContinueWith((r) =>
            {
                // An exception during extraction faults the task, and its message joins the
                // per-file errors.
                if (r.IsFaulted) err.AppendLine(r.Exception.GetBaseException().Message);
                Dispatcher.Invoke(new Action(() =>
                {
                    // Any error keeps the downloaded files in place and skips launching the
                    // callback executable.
                    if (err.Length > 0)
                    {
                        MessageBox.Show("如下文件更新错误,请重试:\r\n" + err, "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        try
                        {
                            // A failed cleanup does not stop the success path.
                            DeleteFolder(dir);
                        }
                        catch
                        {
                        }
                        MessageBox.Show("更新完成！", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        // Starts the executable path that was passed on the command line.
                        Process.Start(WHGlobal.CallBackExePath);
                    }
                    Close();
                }));

            });
            task.Start();
        }



        private static bool IsUnderFolder(string folder, string path)
        {
            // The trailing separator stops a sibling such as Update2 from matching Update.
            // GetFullPath resolves .. segments before the comparison, which ignores case.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 删除指定目录下的所有文件和文件夹
        /// </summary>
        public static void DeleteFolder(string dirPath)
        {
            // Empties the folder but keeps it; a missing folder is a no-op.
            if (Directory.Exists(dirPath))
            {
                string[] fileSysEntries = Directory.GetFileSystemEntries(dirPath);

                foreach (string fileSysEntry in fileSysEntries)
                {
                    if (Directory.Exists(fileSysEntry))
                    {
                        Directory.Delete(fileSysEntry, true);
                    }
                    else if (File.Exists(fileSysEntry))
                    {
                        File.Delete(fileSysEntry);
                    }
                }
            }
        }

    }
}

/*
 * Downloads one URL to a local file on a background thread and reports progress through three
 * events. Start spawns the worker. The worker first asks the server for the content length, then
 * streams the body in 1 KB chunks and raises Report after each chunk, then Complete or Error at
 * the end. The events fire on the worker thread, so subscribers must marshal to their own thread.
 * Stop ends the worker and deletes the file when fewer bytes arrived than announced.
 */
using System.IO;
using System.Net;
using System.Threading;

namespace Updater
{
    public class FileDownloader
    {
        private readonly string _saveFileName = "";
        private readonly string _url = "";
        private long _current;

        /// <summary>
        /// Byte count at the start of the current speed window.
        /// </summary>
        private long _lastPos;

        private long _speed;

        private Thread _thWork;

        /// <summary>
        /// TickCount at which the current speed window began; zero means no window has started yet.
        /// </summary>
        private int _tick;

        private long _total;

        public System.EventHandler Complete;

        public System.EventHandler<ErrorEventArgs> Error;

        public System.EventHandler<ReportEventArgs> Report;

        public FileDownloader(string url, string saveFileName)
        {
            this._url = url;
            this._saveFileName = saveFileName;
        }

        private void OnReport()
        {
            if (Report != null)
            {
                if (_tick <= 0) _tick = System.Environment.TickCount;
                int tick = System.Environment.TickCount;
                // Speed is recomputed only once more than 500 ms have passed; reports in between
                // reuse the previous value.
                if (tick - _tick > 500)
                {
                    _speed = _current - _lastPos;
                    _lastPos = _current;
                    _tick = tick;
                }
                // Doubling turns bytes per roughly half-second window into an approximate
                // per-second rate; for example, 300,000 bytes in one window is reported as
                // 600,000.
                Report(this, new ReportEventArgs()
                {
                    Total = _total,
                    Current = _current,
                    Speed = _speed * 2
                });
            }
        }

        private void OnError(System.Exception ex)
        {
            if (Error != null)
            {
                Error(this, new ErrorEventArgs() {Exception = ex});
            }
        }

        private void OnComplete()
        {
            if (Complete != null)
            {
                Complete(this, new System.EventArgs());
            }
        }

        public void Start()
        {
            if (_thWork != null && _thWork.IsAlive)
            {
                throw new System.Exception("Download busy!");
            }
            // The counters are reset so that a restarted download reports from zero. The
            // background flag keeps the thread from holding the process open.
            _total = _current = 0;
            _thWork = new Thread(Download) {IsBackground = true};
            _thWork.Start();
        }

        public void Stop()
        {
            if (_thWork != null && _thWork.IsAlive)
            {
                _thWork.Abort();
            }
            // The file is deleted only when fewer bytes arrived than the server announced. If the
            // length was unknown (-1) or the download finished, the file stays.
            if (_total > _current)
            {
                try
                {
                    System.IO.File.Delete(_saveFileName);
                }
                catch
                {
                }
            }
        }

        private void Download()
        {
            // The target file is created or truncated before any network request, so it exists
            // even if the request fails.
            System.IO.FileStream fs = new FileStream(_saveFileName, FileMode.Create);
            try
            {
                // The size comes from a separate request, so the body is fetched by a second
                // request below.
                GetFileSize();
                System.Threading.Thread.Sleep(200);
                const int readerLength = 1024;
                byte[] bs = new byte[readerLength];
                using (Stream s = WebRequest.Create(_url).GetResponse().GetResponseStream())
                {
                    if (s != null)
                    {
                        int p = 0;
                        while ((p = s.Read(bs, 0, readerLength)) > 0)
                        {
                            _current += p;
                            fs.Write(bs, 0, p);
                            OnReport();
                        }
                        fs.Close();
                        s.Close();
                    }
                }
            }
            catch (System.Exception ex)
            {
                fs.Close();
                // Error is raised in place of Complete, and the return keeps Complete from also
                // firing.
                OnError(ex);
                return;
            }
            OnComplete();
        }

        private void GetFileSize()
        {
            HttpWebRequest r = (HttpWebRequest) WebRequest.Create(_url);
            // ContentLength is -1 when the server sends no length, which later disables the
            // percentage display.
            _total = r.GetResponse().ContentLength;
            r.Abort();
        }
    }
}

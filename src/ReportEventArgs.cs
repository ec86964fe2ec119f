/*
 * Progress snapshot sent with each FileDownloader Report event: the bytes expected, the bytes
 * received so far and the current rate.
 */
using System;

namespace Updater
{
    public class ReportEventArgs : EventArgs
    {
        private long _total;
        private long _current;
        private long _speed;
        public long Total
        {
            get
            {
                return _total;
            }
            set
            {
                _total = value;
            }
        }
        public long Current
        {
            get
            {
                return _current;
            }
            set
            {
                _current = value;
            }
        }
        /// <summary>
        /// Bytes per second, estimated from the last half-second window.
        /// </summary>
        public long Speed
        {
            get
            {
                return _speed;
            }
            set
            {
                _speed = value;
            }
        }
    }
}

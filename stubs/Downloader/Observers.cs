// Stand-in for the Toqe library's observers: speed and progress monitors, and the saver that writes each
// part's bytes at their place in the file and closes it before the handlers attached after it hear the end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Toqe.Downloader.Business.Contract;

namespace Toqe.Downloader.Business.Observer
{
    public class DownloadSpeedMonitor
    {
        readonly int maxSampleCount;
        readonly Queue<KeyValuePair<DateTime, int>> samples = new Queue<KeyValuePair<DateTime, int>>();

        public DownloadSpeedMonitor(int maxSampleCount)
        {
            this.maxSampleCount = maxSampleCount;
        }

        public void Attach(IDownload download)
        {
            download.DataReceived += e =>
            {
                lock (samples)
                {
                    samples.Enqueue(new KeyValuePair<DateTime, int>(DateTime.UtcNow, e.Data.Length));
                    if (samples.Count > maxSampleCount)
                    {
                        samples.Dequeue();
                    }
                }
            };
        }

        /// <summary>
        /// The bytes of the last samples over the time since the oldest of them.
        /// </summary>
        public int GetCurrentBytesPerSecond()
        {
            lock (samples)
            {
                double seconds = samples.Count == 0 ? 0 : (DateTime.UtcNow - samples.Peek().Key).TotalSeconds;
                return seconds > 0 ? (int)(samples.Sum(s => (long)s.Value) / seconds) : 0;
            }
        }
    }

    public class DownloadProgressMonitor
    {
        readonly Dictionary<IDownload, long> received = new Dictionary<IDownload, long>();
        readonly Dictionary<IDownload, long> sizes = new Dictionary<IDownload, long>();

        public void Attach(IDownload download)
        {
            download.DownloadStarted += e =>
            {
                lock (received)
                {
                    received[download] = e.AlreadyDownloadedSize;
                    sizes[download] = e.FileSize;
                }
            };
            download.DataReceived += e =>
            {
                lock (received)
                {
                    received[download] += e.Data.Length;
                }
            };
        }

        /// <summary>
        /// A fraction from 0 to 1; 0 while the size is not known.
        /// </summary>
        public double GetCurrentProgressPercentage(IDownload download)
        {
            long size = GetTotalFilesizeInBytes(download);
            return size > 0 ? (double)GetCurrentProgressInBytes(download) / size : 0;
        }

        public long GetCurrentProgressInBytes(IDownload download)
        {
            return Get(received, download);
        }

        public long GetTotalFilesizeInBytes(IDownload download)
        {
            return Get(sizes, download);
        }

        long Get(Dictionary<IDownload, long> values, IDownload download)
        {
            lock (received)
            {
                long value;
                return values.TryGetValue(download, out value) ? value : 0;
            }
        }
    }

    public class DownloadToFileSaver
    {
        readonly string path;
        readonly object sync = new object();
        FileStream file;

        public DownloadToFileSaver(string path)
        {
            this.path = path;
        }

        public void Attach(IDownload download)
        {
            download.DownloadStarted += e =>
            {
                lock (sync)
                {
                    file = new FileStream(path, e.AlreadyDownloadedSize > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, FileShare.Read);
                }
            };
            download.DataReceived += e =>
            {
                lock (sync)
                {
                    file.Position = e.Offset;
                    file.Write(e.Data, 0, e.Data.Length);
                }
            };
            download.DownloadCompleted += e => Close();
            download.DownloadStopped += e => Close();
            download.DownloadCancelled += e => Close();
        }

        void Close()
        {
            lock (sync)
            {
                if (file != null)
                {
                    file.Dispose();
                    file = null;
                }
            }
        }
    }
}

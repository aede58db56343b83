// Stand-in for the maker's Downloader.Business additions to the Toqe library: the network status, on .NET's
// own network-change notice, and DownloadPersisted, which writes the downloaded ranges of a download to a
// file ("start length" a line) every so many seconds while it runs, and once more when it stops or is cancelled.
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Toqe.Downloader.Business.Download;

namespace Downloader.Business
{
    public delegate void NetworkStatusChangedHandler(object sender, NetworkStatusChangedArgs e);

    public class NetworkStatusChangedArgs : EventArgs
    {
        public bool IsAvailable { get; set; }
    }

    public static class NetworkStatus
    {
        static NetworkStatus()
        {
            NetworkChange.NetworkAvailabilityChanged += (sender, e) =>
            {
                AvailabilityChanged?.Invoke(null, new NetworkStatusChangedArgs { IsAvailable = e.IsAvailable });
            };
        }

        public static bool IsAvailable
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }

        public static event NetworkStatusChangedHandler AvailabilityChanged;
    }
}

namespace Downloader.Business.Observer
{
    public class DownloadPersisted
    {
        readonly string path;
        readonly object sync = new object();
        Timer timer;

        public DownloadPersisted(string path)
        {
            this.path = path;
        }

        public int SaveListIntervalInSeconds { get; set; }

        public void Attach(MultiPartDownload download)
        {
            TimeSpan interval = TimeSpan.FromSeconds(SaveListIntervalInSeconds);
            download.DownloadStarted += e => timer = new Timer(_ => Save(download, false), null, interval, interval);
            download.DownloadCompleted += e => StopSaving(download, false);
            download.DownloadStopped += e => StopSaving(download, true);
            download.DownloadCancelled += e => StopSaving(download, true);
        }

        void StopSaving(MultiPartDownload download, bool saveOnceMore)
        {
            lock (sync)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
                Save(download, saveOnceMore);
            }
        }

        /// <summary>
        /// Writes the list while the timer runs, or when told to; a late tick after the end writes nothing.
        /// </summary>
        void Save(MultiPartDownload download, bool evenWhenStopped)
        {
            lock (sync)
            {
                if (timer != null || evenWhenStopped)
                {
                    File.WriteAllLines(path, download.AlreadyDownloadedRanges.Select(r => r.Start + " " + r.Length));
                }
            }
        }
    }
}

// Stand-in for the contract of the Toqe multi-part downloader library, which no registry serves here:
// the download interface, its states, its event arguments and the byte range of a part.
using System;
using Toqe.Downloader.Business.Contract.Enums;
using Toqe.Downloader.Business.Contract.Events;
using Toqe.Downloader.Business.Download;

namespace Toqe.Downloader.Business.Contract
{
    public interface IDownload
    {
        DownloadState State { get; }

        event Action<DownloadStartedEventArgs> DownloadStarted;
        event Action<DownloadDataReceivedEventArgs> DataReceived;
        event Action<DownloadEventArgs> DownloadCompleted;
        event Action<DownloadEventArgs> DownloadStopped;
        event Action<DownloadCancelledEventArgs> DownloadCancelled;

        /// <summary>
        /// Returns at once; the download works in the background.
        /// </summary>
        void Start();

        void Stop();
    }

    /// <summary>
    /// Fetches one part of a download, handing its bytes on as they come.
    /// </summary>
    public interface IDownloadBuilder
    {
        void Download(MultiPartDownload download, DownloadPart part);
    }

    public class DownloadRange
    {
        public DownloadRange(long start, long length)
        {
            Start = start;
            Length = length;
        }

        public long Start { get; private set; }

        public long Length { get; private set; }
    }
}

namespace Toqe.Downloader.Business.Contract.Enums
{
    public enum DownloadState
    {
        Initialized,
        Running,
        Finished,
        Stopped,
        Cancelled,
    }
}

namespace Toqe.Downloader.Business.Contract.Events
{
    public class DownloadEventArgs : EventArgs
    {
        public IDownload Download { get; set; }
    }

    public class DownloadStartedEventArgs : DownloadEventArgs
    {
        /// <summary>
        /// -1 when the server does not say.
        /// </summary>
        public long FileSize { get; set; }

        public long AlreadyDownloadedSize { get; set; }
    }

    public class DownloadDataReceivedEventArgs : DownloadEventArgs
    {
        /// <summary>
        /// Where Data stands in the file.
        /// </summary>
        public long Offset { get; set; }

        public byte[] Data { get; set; }
    }

    public class DownloadCancelledEventArgs : DownloadEventArgs
    {
        public Exception Exception { get; set; }
    }
}

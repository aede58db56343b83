// Stand-in for the Toqe library's multi-part download: asks the server for the size and whether it takes
// ranges, splits the file into parts fetched at once (one part when it takes none), and ends Finished when
// all bytes are in, Stopped after Stop(), Cancelled when a part gives up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Toqe.Downloader.Business.Contract;
using Toqe.Downloader.Business.Contract.Enums;
using Toqe.Downloader.Business.Contract.Events;
using Toqe.Downloader.Business.Utils;

namespace Toqe.Downloader.Business.Download
{
    /// <summary>
    /// One byte range of a download; Length -1 reads to the end of the response.
    /// </summary>
    public class DownloadPart : DownloadRange
    {
        public DownloadPart(long start, long length)
            : base(start, length)
        {
        }

        public long Received { get; set; }

        /// <summary>
        /// The request in flight, aborted by Stop().
        /// </summary>
        public HttpWebRequest Request { get; set; }
    }

    public class MultiPartDownload : IDownload
    {
        readonly int numberOfParts;
        readonly IDownloadBuilder downloadBuilder;
        readonly SimpleWebRequestBuilder requestBuilder;
        readonly DownloadChecker downloadChecker;
        readonly ManualResetEvent stopRequested = new ManualResetEvent(false);
        readonly List<DownloadPart> parts = new List<DownloadPart>();
        List<DownloadRange> alreadyDownloadedRanges;

        public MultiPartDownload(Uri url, int bufferSize, int numberOfParts, IDownloadBuilder downloadBuilder, SimpleWebRequestBuilder requestBuilder, DownloadChecker downloadChecker, List<DownloadRange> alreadyDownloadedRanges)
        {
            Url = url;
            BufferSize = bufferSize;
            this.numberOfParts = numberOfParts;
            this.downloadBuilder = downloadBuilder;
            this.requestBuilder = requestBuilder;
            this.downloadChecker = downloadChecker;
            this.alreadyDownloadedRanges = alreadyDownloadedRanges ?? new List<DownloadRange>();
        }

        public Uri Url { get; private set; }

        public int BufferSize { get; private set; }

        public object Tag { get; set; }

        public DownloadState State { get; private set; }

        public bool IsStopping
        {
            get { return stopRequested.WaitOne(0); }
        }

        /// <summary>
        /// The ranges whose bytes are in the file, as given to the constructor and fetched since.
        /// </summary>
        public List<DownloadRange> AlreadyDownloadedRanges
        {
            get
            {
                lock (parts)
                {
                    return alreadyDownloadedRanges.Concat(parts.Where(p => p.Received > 0).Select(p => new DownloadRange(p.Start, p.Received))).ToList();
                }
            }
        }

        public event Action<DownloadStartedEventArgs> DownloadStarted;
        public event Action<DownloadDataReceivedEventArgs> DataReceived;
        public event Action<DownloadEventArgs> DownloadCompleted;
        public event Action<DownloadEventArgs> DownloadStopped;
        public event Action<DownloadCancelledEventArgs> DownloadCancelled;

        public void Start()
        {
            State = DownloadState.Running;
            Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
        }

        public void Stop()
        {
            stopRequested.Set();
            lock (parts)
            {
                parts.ForEach(p =>
                {
                    if (p.Request != null)
                    {
                        p.Request.Abort();
                    }
                });
            }
        }

        /// <summary>
        /// Waits the pause, and tells whether Stop() came meanwhile.
        /// </summary>
        public bool WaitForStop(int milliseconds)
        {
            return stopRequested.WaitOne(milliseconds);
        }

        /// <summary>
        /// Called by a builder for each block it reads of a part.
        /// </summary>
        public void OnDataReceived(DownloadPart part, byte[] buffer, int offset, int count)
        {
            if (count == 0)
            {
                return;
            }
            byte[] data = new byte[count];
            Buffer.BlockCopy(buffer, offset, data, 0, count);
            long position = part.Start + part.Received;
            part.Received += count;
            DataReceived?.Invoke(new DownloadDataReceivedEventArgs { Download = this, Offset = position, Data = data });
        }

        void Run()
        {
            try
            {
                bool acceptsRanges;
                long size = downloadChecker.CheckDownload(Url, requestBuilder, out acceptsRanges);
                long toFetch = CreateParts(size, acceptsRanges);
                ServicePoint servicePoint = ServicePointManager.FindServicePoint(Url);
                servicePoint.ConnectionLimit = Math.Max(servicePoint.ConnectionLimit, parts.Count);
                DownloadStarted?.Invoke(new DownloadStartedEventArgs { Download = this, FileSize = size, AlreadyDownloadedSize = size < 0 ? 0 : size - toFetch });
                Task.WaitAll(parts.Select(p => Task.Factory.StartNew(() => downloadBuilder.Download(this, p), TaskCreationOptions.LongRunning)).ToArray());
            }
            catch (Exception e)
            {
                if (!IsStopping)
                {
                    State = DownloadState.Cancelled;
                    DownloadCancelled?.Invoke(new DownloadCancelledEventArgs { Download = this, Exception = e });
                    return;
                }
            }
            bool stopped = IsStopping;
            State = stopped ? DownloadState.Stopped : DownloadState.Finished;
            (stopped ? DownloadStopped : DownloadCompleted)?.Invoke(new DownloadEventArgs { Download = this });
        }

        /// <summary>
        /// Splits what is not yet downloaded into parts of at most a numberOfParts-th of the file; returns their bytes.
        /// </summary>
        long CreateParts(long size, bool acceptsRanges)
        {
            lock (parts)
            {
                if (!acceptsRanges || size < 0)
                {
                    alreadyDownloadedRanges = new List<DownloadRange>();
                    parts.Add(new DownloadPart(0, size));
                    return size;
                }
                long partSize = Math.Max(1, (size + numberOfParts - 1) / numberOfParts);
                long position = 0;
                foreach (DownloadRange done in alreadyDownloadedRanges.OrderBy(r => r.Start))
                {
                    AddParts(position, done.Start, partSize);
                    position = Math.Max(position, done.Start + done.Length);
                }
                AddParts(position, size, partSize);
                return parts.Sum(p => p.Length);
            }
        }

        void AddParts(long start, long end, long partSize)
        {
            for (long offset = start; offset < end; offset += partSize)
            {
                parts.Add(new DownloadPart(offset, Math.Min(partSize, end - offset)));
            }
        }
    }
}

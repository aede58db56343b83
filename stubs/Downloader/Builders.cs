// Stand-in for the Toqe library's request builder, download checker and download builders: only what
// MultiPartDownload asks of them. SimpleDownloadBuilder fetches one part once; ResumingDownloadBuilder
// fetches it again from where it broke off, after a pause, until the retries run out.
using System;
using System.IO;
using System.Net;
using Toqe.Downloader.Business.Contract;
using Toqe.Downloader.Business.Download;
using Toqe.Downloader.Business.Utils;

namespace Toqe.Downloader.Business.Utils
{
    public class SimpleWebRequestBuilder
    {
        public HttpWebRequest CreateRequest(Uri url)
        {
            return (HttpWebRequest)WebRequest.Create(url);
        }
    }

    public class DownloadChecker
    {
        /// <summary>
        /// The file's size (-1 when the server does not say), and whether the server takes ranges.
        /// </summary>
        public long CheckDownload(Uri url, SimpleWebRequestBuilder requestBuilder, out bool acceptsRanges)
        {
            HttpWebRequest request = requestBuilder.CreateRequest(url);
            request.Method = "HEAD";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                acceptsRanges = string.Equals(response.Headers["Accept-Ranges"], "bytes", StringComparison.OrdinalIgnoreCase);
                return response.ContentLength;
            }
        }
    }
}

namespace Toqe.Downloader.Business.DownloadBuilder
{
    public class SimpleDownloadBuilder : IDownloadBuilder
    {
        readonly SimpleWebRequestBuilder requestBuilder;

        public SimpleDownloadBuilder(SimpleWebRequestBuilder requestBuilder, DownloadChecker downloadChecker)
        {
            this.requestBuilder = requestBuilder;
        }

        /// <summary>
        /// Fetches the rest of the part once; throws when the connection fails or ends early.
        /// </summary>
        public void Download(MultiPartDownload download, DownloadPart part)
        {
            long from = part.Start + part.Received;
            HttpWebRequest request = requestBuilder.CreateRequest(download.Url);
            if (part.Length >= 0)
            {
                request.AddRange(from, part.Start + part.Length - 1);
            }
            else if (from > 0)
            {
                request.AddRange(from);
            }
            part.Request = request;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                // A server that ignores the range sends the file from its start.
                long skip = response.StatusCode == HttpStatusCode.PartialContent ? 0 : from;
                byte[] buffer = new byte[download.BufferSize];
                while (!download.IsStopping && Remaining(part) > 0)
                {
                    int count = stream.Read(buffer, 0, buffer.Length);
                    if (count == 0)
                    {
                        break;
                    }
                    int skipped = (int)Math.Min(skip, count);
                    skip -= skipped;
                    download.OnDataReceived(part, buffer, skipped, (int)Math.Min(count - skipped, Remaining(part)));
                }
            }
            if (part.Length >= 0 && Remaining(part) > 0 && !download.IsStopping)
            {
                throw new IOException("The connection ended before the part was whole.");
            }
        }

        static long Remaining(DownloadPart part)
        {
            return part.Length < 0 ? long.MaxValue : part.Length - part.Received;
        }
    }

    public class ResumingDownloadBuilder : IDownloadBuilder
    {
        readonly int retryPauseInMilliseconds;
        readonly int pauseBetweenRetriesInMilliseconds;
        readonly int? retries;
        readonly IDownloadBuilder innerBuilder;

        /// <summary>
        /// After a failure the part waits retryPause before its first retry and pauseBetweenRetries before each
        /// further one; it gives up after retries retries (never when null).
        /// </summary>
        public ResumingDownloadBuilder(int retryPauseInMilliseconds, int pauseBetweenRetriesInMilliseconds, int? retries, IDownloadBuilder innerBuilder)
        {
            this.retryPauseInMilliseconds = retryPauseInMilliseconds;
            this.pauseBetweenRetriesInMilliseconds = pauseBetweenRetriesInMilliseconds;
            this.retries = retries;
            this.innerBuilder = innerBuilder;
        }

        public void Download(MultiPartDownload download, DownloadPart part)
        {
            for (int retry = 0; ; retry++)
            {
                try
                {
                    innerBuilder.Download(download, part);
                    return;
                }
                catch (Exception)
                {
                    if (retries.HasValue && retry >= retries.Value)
                    {
                        throw;
                    }
                }
                if (download.WaitForStop(retry == 0 ? retryPauseInMilliseconds : pauseBetweenRetriesInMilliseconds))
                {
                    return;
                }
            }
        }
    }
}

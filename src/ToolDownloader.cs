/*
 * Downloads a remote file to a local path with a resumable multi-part download over twenty
 * connections. Unlike the view model's downloads, it saves no progress file and tracks no item. It
 * attaches speed, progress and file-writing observers, then logs progress once a second until the
 * download is finished, cancelled or stopped. The method returns right after starting, while the
 * download and timer keep running.
 */
using System;
using System.Timers;
using Toqe.Downloader.Business.Contract;
using Toqe.Downloader.Business.Contract.Enums;
using Toqe.Downloader.Business.DownloadBuilder;
using Toqe.Downloader.Business.Download;
using Toqe.Downloader.Business.Observer;
using Toqe.Downloader.Business.Utils;

namespace ToolBox
{
	public class ToolDownloader
	{
		public ToolDownloader()
		{
		}

		public void DownloadTool(string remote, string local)
		{
			Uri downloadFileUri = new Uri(remote);
			SimpleWebRequestBuilder webRequestBuilder = new SimpleWebRequestBuilder();
			DownloadChecker downloadChecker = new DownloadChecker();
			SimpleDownloadBuilder simpleBuilder = new SimpleDownloadBuilder(webRequestBuilder, downloadChecker);
			int retryPauseInMilliseconds = 10000;
			int pauseBetweenRetriesInMilliseconds = 5000;
			int? retries = 100;
			// Retry settings in milliseconds for the resuming builder, with up to 100 retries.
			ResumingDownloadBuilder downloadBuilder = new ResumingDownloadBuilder(retryPauseInMilliseconds, pauseBetweenRetriesInMilliseconds, retries, simpleBuilder);
			int bufferSize = 4096;
			int connectionCount = 20;
			IDownload download = new MultiPartDownload(downloadFileUri, bufferSize, connectionCount, downloadBuilder, webRequestBuilder, downloadChecker, null);
			DownloadSpeedMonitor speedMonitor = new DownloadSpeedMonitor(32);
			speedMonitor.Attach(download);
			DownloadProgressMonitor progressMonitor = new DownloadProgressMonitor();
			progressMonitor.Attach(download);
			DownloadToFileSaver fileSaver = new DownloadToFileSaver(local);
			fileSaver.Attach(download);

			// Two handlers share this timer. The first logs each tick, and the second stops the
			// timer once a final state is seen, so that last tick is still logged.
			Timer timer = new Timer(1000);
			timer.Enabled = true;
			timer.Elapsed += (p, q) => Console.WriteLine("Progress: " + progressMonitor.GetCurrentProgressPercentage(download) * 100 + "% (" + progressMonitor.GetCurrentProgressInBytes(download) / 1024 +
				" of " + progressMonitor.GetTotalFilesizeInBytes(download) / 1024 + " KiB)   Speed: " +
				 speedMonitor.GetCurrentBytesPerSecond() / 1024 + " KiB/sec.   State: " + download.State);
			timer.Elapsed += (p, q) =>
			{
				if (download.State == DownloadState.Finished || download.State == DownloadState.Cancelled || download.State == DownloadState.Stopped)
				{
					timer.Stop();
				}
			};
			timer.Start();
			download.Start();
		}
	}
}

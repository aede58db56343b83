/*
 * Backs the tool box view. It turns a JSON tool list into DralaRixToolBoxInfo items and marks each
 * one installed or not by looking up its install name under the HKLM Uninstall key. It also
 * exposes commands to download, cancel, open or learn more about tools. Windows tools are fetched
 * into the temp folder by a resumable multi-part download, and its events switch each item's
 * display flags. A finished download is run as an installer, and when it exits the registry is
 * checked again. Losing the network shows a modal warning, and regaining it restarts interrupted
 * Windows downloads.
 */
using Downloader.Business;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using ToolBox.Core;
using Toqe.Downloader.Business.Contract;
using Toqe.Downloader.Business.Contract.Enums;
using Toqe.Downloader.Business.Contract.Events;
using Toqe.Downloader.Business.DownloadBuilder;
using Toqe.Downloader.Business.Download;
using Toqe.Downloader.Business.Observer;
using Toqe.Downloader.Business.Utils;
using WebLogWrapper;

namespace ToolBox
{
    public enum State
    {
        Loading,
        LoadFailed,
        LoadComplete,
    }

    public class ToolBoxViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Downloaded files and their .download.cfg progress files both live in the user's temp
        /// folder.
        /// </summary>
        readonly string localSavedPath = Path.GetTempPath();
        /// <summary>
        /// Non-null only while the network warning dialog is open. It is reset on close, so a later
        /// network loss can open it again.
        /// </summary>
        Window MessageDialog_NetworkBroken;
        List<DralaRixToolBoxInfo> tools = new List<DralaRixToolBoxInfo>();
        /// <summary>
        /// Static, so completion handling is serialised across every download and every view model
        /// instance.
        /// </summary>
        static readonly object _lock = new object();
        State viewState;
        /// <summary>
        /// The view's DTSelector picks the template from this value.
        /// </summary>
        public State ViewState
        {
            get
            {
                return viewState;
            }
            set
            {
                viewState = value;
                RaisePropertyChanged("ViewState");
            }

        }

        /// <summary>
        /// Assigning a new list notifies the view. Adding or removing items, or editing them,
        /// raises nothing here.
        /// </summary>
        public List<DralaRixToolBoxInfo> Tools
        {
            get
            {
                return tools;
            }
            set
            {
                tools = value;
                RaisePropertyChanged("Tools");
            }
        }

        /// <summary>
        /// Builds a resumable download of info.Software_downloadurl over five connections into
        /// localPath, attaches observers and starts it. It is called on a worker thread by
        /// DownloadTool. The item is stored as the download's Tag, so the event handlers can find
        /// it, and as info.Downloader, so the cancel commands can reach it.
        /// </summary>
        public void DownloadTools(DralaRixToolBoxInfo info, string localPath)
        {
            Uri downloadFileUri = new Uri(info.Software_downloadurl);
            SimpleWebRequestBuilder webRequestBuilder = new SimpleWebRequestBuilder();
            DownloadChecker downloadChecker = new DownloadChecker();
            SimpleDownloadBuilder simpleDownloadBuilder = new SimpleDownloadBuilder(webRequestBuilder, downloadChecker);
            // Retry settings in milliseconds for the resuming builder, with up to 100 retries.
            int retryPauseInMilliseconds = 15000;
            int pauseBetweenRetriesInMilliseconds = 5000;
            int? retries = 100;
            ResumingDownloadBuilder downloadBuilder = new ResumingDownloadBuilder(retryPauseInMilliseconds, pauseBetweenRetriesInMilliseconds, retries, simpleDownloadBuilder);
            List<DownloadRange> ranges = new List<DownloadRange>();
            int bufferSize = 4096;
            int connectionCount = 5;
            MultiPartDownload download = new MultiPartDownload(downloadFileUri, bufferSize, connectionCount, downloadBuilder, webRequestBuilder, downloadChecker, ranges);
            download.Tag = info;
            DownloadSpeedMonitor speedMonitor = new DownloadSpeedMonitor(32);
            speedMonitor.Attach(download);
            DownloadProgressMonitor progressMonitor = new DownloadProgressMonitor();
            progressMonitor.Attach(download);
            // Saves progress every 3 seconds next to the target, so C:\Temp\tool.exe gets
            // C:\Temp\tool.download.cfg. DownloadTool and Download_DownloadCompleted rely on this
            // same file name.
            Downloader.Business.Observer.DownloadPersisted saver = new Downloader.Business.Observer.DownloadPersisted(Path.Combine(Path.GetDirectoryName(localPath), Path.GetFileNameWithoutExtension(localPath) + ".download.cfg")) { SaveListIntervalInSeconds = 3 };

            saver.Attach(download);
            DownloadToFileSaver fileSaver = new DownloadToFileSaver(localPath);
            fileSaver.Attach(download);

            download.DownloadCompleted   += Download_DownloadCompleted;
            download.DownloadStarted     += Download_DownloadStarted;
            download.DownloadStopped     += Download_DownloadStopped;
            download.DownloadCancelled   += Download_DownloadCancelled;
           
            // Subscribed once for each download started. DisposeDownloader removes one
            // subscription when a download ends.
            NetworkStatus.AvailabilityChanged += NetworkStatus_AvailabilityChanged;
           
            // Every second this logs progress and copies it into info.ProgressValue, scaled so
            // that 0.42 becomes 42. The timer stops itself once the download is finished,
            // cancelled or stopped, but that last tick still updates the value.
            System.Timers.Timer downloadSpeedTimer = new System.Timers.Timer(1000);
            downloadSpeedTimer.Enabled = true;
            downloadSpeedTimer.Elapsed += (p, q) =>
            {
                Console.WriteLine("Progress: " + progressMonitor.GetCurrentProgressPercentage(download) * 100 + "% (" + progressMonitor.GetCurrentProgressInBytes(download) / 1024 +
                    " of " + progressMonitor.GetTotalFilesizeInBytes(download) / 1024 + " KiB)   Speed: " +
                    speedMonitor.GetCurrentBytesPerSecond() / 1024 + " KiB/sec.   State: " + download.State);

                if (download.State == DownloadState.Finished || download.State == DownloadState.Cancelled || download.State == DownloadState.Stopped)
                {
                    downloadSpeedTimer.Enabled = false;
                    downloadSpeedTimer.Stop();
                }

                info.ProgressValue = progressMonitor.GetCurrentProgressPercentage(download) * 100;
            };
            // Set before Start, so a cancel command issued right away can already reach the
            // download.
            info.Downloader = download;
            downloadSpeedTimer.Start();
            download.Start();
        }

        /// <summary>
        /// Clears the item's Downloader so the cancel commands skip it, and removes one network
        /// subscription added by DownloadTools.
        /// </summary>
        public void DisposeDownloader(IDownload downloader)
        {
            ((downloader as MultiPartDownload).Tag as DralaRixToolBoxInfo).Downloader = null;
            NetworkStatus.AvailabilityChanged -= NetworkStatus_AvailabilityChanged;
        }

        /// <summary>
        /// Returns the item to its installable look and sets IsInterrupted. That flag lets the item
        /// be restarted automatically when the network comes back.
        /// </summary>
        private void Download_DownloadCancelled(DownloadCancelledEventArgs args)
        {
            if (args.Download != null && args.Download is MultiPartDownload)
            {
                DralaRixToolBoxInfo info = (args.Download as MultiPartDownload).Tag as DralaRixToolBoxInfo;
                info.ImageOpacity = 0.5;
                info.ShowInstall = true;
                info.CanInstall = true;
                info.ShowCancel = false;
                info.ShowOpen = false;
                info.ShowProgressBar = false;
                info.IsDownloading = false;
                info.IsInterrupted = true;
                DisposeDownloader(args.Download);
                Console.WriteLine("Download_DownloadCancelled!");
            }
        }

        /// <summary>
        /// DownloadTool calls this with null arguments while offline to show the warning; sender
        /// and e are not read. Both branches run their window work on the UI thread.
        /// </summary>
        private void NetworkStatus_AvailabilityChanged(object sender, NetworkStatusChangedArgs e)
        {
            if (NetworkStatus.IsAvailable)
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    if (MessageDialog_NetworkBroken != null)
                    {
                        MessageDialog_NetworkBroken.Close();
                        MessageDialog_NetworkBroken = null;
                    }
                });

                // Items stopped by the user keep IsInterrupted false, since DownloadTool clears
                // it. So only cancelled Windows downloads that are not running are restarted.
                Tools.ForEach(p =>
                {
                    if (p.IsDownloading == false && p.IsInterrupted)
                    {
                        if (p.Software_platform == "WIN")
                        {
                            DownloadTool.Execute(p);
                        }
                    }
                });
            }
            else
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    if (MessageDialog_NetworkBroken == null)
                    {
                        // The dialog style is read from a fresh copy of the DralaRix dictionary,
                        // while Main.Resource supplies the accent and language resources.
                        ResourceDictionary rd = new ResourceDictionary();
                        rd.Source = new Uri(@"pack://application:,,,/ToolBox;component/ToolBoxStyle/DralaRix.xaml", UriKind.RelativeOrAbsolute);
                        MessageDialog_NetworkBroken = new Window();
                        MessageDialog_NetworkBroken.Resources = Main.Resource;
                        MessageDialog_NetworkBroken.Style = (Style)rd["MessageBox_NetWorkBroken"];
                        // Clearing the field when the dialog closes lets a later network loss open
                        // a new dialog.
                        MessageDialog_NetworkBroken.Closed += (p, q) => MessageDialog_NetworkBroken = null;
                        MessageDialog_NetworkBroken.Owner = Main.MainWindow;
                        MessageDialog_NetworkBroken.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        // This blocks inside the dispatched action until the dialog closes, either
                        // by the user or from the network-available branch above.
                        MessageDialog_NetworkBroken.ShowDialog();
                    }
                });
            }
        }

        /// <summary>
        /// Returns the item to installable without setting IsInterrupted, so network recovery does
        /// not restart it.
        /// </summary>
        private void Download_DownloadStopped(DownloadEventArgs args)
        {
            DralaRixToolBoxInfo info = (args.Download as MultiPartDownload).Tag as DralaRixToolBoxInfo;
            info.ImageOpacity = 0.5;
            info.ShowInstall = true;
            info.CanInstall = true;
            info.ShowCancel = false;
            info.ShowOpen = false;
            info.ShowProgressBar = false;
            info.IsDownloading = false;
            DisposeDownloader(args.Download);

            Console.WriteLine("Download_DownloadStopped!");
        }

        /// <summary>
        /// Switches the item to its in-progress look: the cancel button is shown, and install and
        /// open are hidden.
        /// </summary>
        private void Download_DownloadStarted(DownloadStartedEventArgs args)
        {
            DralaRixToolBoxInfo info = ((args.Download as MultiPartDownload).Tag as DralaRixToolBoxInfo);
            info.ShowInstall = false;
            info.CanInstall = true;
            info.ShowCancel = true;
            info.ShowOpen = false;
            info.IsDownloading = true;

            Console.WriteLine("Start download!");
        }

        /// <summary>
        /// Deletes the progress file and releases the downloader. It then runs the downloaded file
        /// and, when that process exits, checks the Uninstall key again to show the tool as
        /// installed or as installable.
        /// </summary>
        private void Download_DownloadCompleted(DownloadEventArgs args)
        {
            lock (_lock)
            {
                DralaRixToolBoxInfo info = (args.Download as MultiPartDownload).Tag as DralaRixToolBoxInfo;
                info.ShowProgressBar = false;
                info.IsDownloading = false;
                // The same name the saver in DownloadTools writes, so C:\Temp\tool.exe maps to
                // C:\Temp\tool.download.cfg.
                var cfgFilePath = Path.GetDirectoryName(info.LocalFilePath) + "\\" + Path.GetFileNameWithoutExtension(info.LocalFilePath) + ".download.cfg";
                if (File.Exists(cfgFilePath))
                {
                    File.Delete(cfgFilePath);
                }
                DisposeDownloader(args.Download);
                try
                {
                    if (File.Exists(info.LocalFilePath))
                    {
                        // If Process.Start throws, for example because the file cannot be run, the
                        // catch below returns the item to installable.
                        Process p = Process.Start(info.LocalFilePath);
                        p.EnableRaisingEvents = true;
                        p.Exited += (o, e) =>
                        {
                            // If the key exists but its DisplayIcon file does not, the item's
                            // flags are left as they were.
                            if (RegistryHelper.IsRegistryExist(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", info.Software_installname))
                            {
                                var registryPath = RegistryHelper.GetRegistryData(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + info.Software_installname, "DisplayIcon");

                                if (File.Exists(registryPath))
                                {
                                    info.InstalledPath = registryPath;
                                    info.ImageOpacity = 1;
                                    info.ShowInstall = false;
                                    info.ShowCancel = false;
                                    info.ShowOpen = true;

                                    Console.WriteLine("安装完成!");
                                }
                            }
                            else
                            {
                                info.ImageOpacity = 0.5;
                                info.ShowInstall = true;
                                info.ShowCancel = false;
                                info.ShowOpen = false;
                                info.CanInstall = true;
                            }

                        };
                    }

                    Console.WriteLine("Download complete!");
                }
                catch (Exception)
                {
                    info.ImageOpacity = 0.5;
                    info.ShowInstall = true;
                    info.ShowCancel = false;
                    info.ShowOpen = false;
                    info.CanInstall = true;
                }
            }
        }

        /// <summary>
        /// Logs a usage event, then fetches the tool list JSON from the web log service. On success
        /// the list is parsed and classified on the UI thread; any other return code sets
        /// LoadFailed.
        /// </summary>
        public void GetTools()
        {
            string jsonString = String.Empty;
            CWebLogWrapper.getInstance().AddUserLog(new WebLogWrapper.WebLogInfo()
                {
                    Activity_ID = 0,
                    Language_ID = 1033,
                    OP_ID = 10201,
                    Product_ID = 4,
                    Reg_Email = "",
                    Site_ID = 101,
                    Version = "6.4.0.0",
                    Version_ID = 25
                });
            // A return of 0 is treated as success, with the JSON left in jsonString.
            if (CWebLogWrapper.getInstance().GetToolboxInfo(ref jsonString, 4, 1033) == 0)
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // JSON that is the literal null deserializes to null and sets LoadFailed.
                    // Malformed JSON throws instead.
                    Tools = JsonConvert.DeserializeObject<List<DralaRixToolBoxInfo>>(jsonString);
                    if (Tools == null)
                    {
                        ViewState = State.LoadFailed;
                        return;
                    }
                    Tools.ForEach(p =>
                    {
                        string registryPath;
                        // Follows the same rule as IsToolInstalled, except that a key whose
                        // DisplayIcon file is missing leaves the item's flags untouched.
                        if (RegistryHelper.IsRegistryExist(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", p.Software_installname))
                        {
                            registryPath = RegistryHelper.GetRegistryData(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + p.Software_installname, "DisplayIcon");
                            if (File.Exists(registryPath))
                            {
                                p.InstalledPath = registryPath;
                                p.ImageOpacity = 1;
                                p.ShowInstall = false;
                                p.ShowCancel = false;
                                p.ShowOpen = true;
                                Console.WriteLine("已安装!");
                            }
                        }
                        else
                        {
                            p.ImageOpacity = 0.5;
                            p.ShowOpen = false;
                            p.ShowCancel = false;
                            p.ShowInstall = true;
                            p.CanInstall = true;
                        }
                    });
                    ViewState = State.LoadComplete;

                });
            }
            else
            {
                ViewState = State.LoadFailed;
            }
          
        }

        /// <summary>
        /// The synchronous version that Main calls with preloaded JSON. It runs on the calling
        /// thread and ends in LoadComplete, unless the JSON is null.
        /// </summary>
        public void SetTools(string dataString)
        {
            Tools = JsonConvert.DeserializeObject<List<DralaRixToolBoxInfo>>(dataString);
            if (Tools == null)
            {
                ViewState = State.LoadFailed;
                return;
            }
            Tools.ForEach(p =>
            {
                string installedPath;
                if (IsToolInstalled(p, out installedPath))
                {
                    p.InstalledPath = installedPath;
                    p.ImageOpacity = 1;
                    p.ShowInstall = false;
                    p.ShowCancel = false;
                    p.ShowOpen = true;
                }
                else
                {
                    p.ImageOpacity = 0.5;
                    p.ShowOpen = false;
                    p.ShowCancel = false;
                    p.ShowInstall = true;
                    p.CanInstall = true;
                }
            });

            ViewState = State.LoadComplete;
        }

        /// <summary>
        /// A tool counts as installed only when its install name has an Uninstall subkey under HKLM
        /// and that subkey's DisplayIcon value names an existing file. path returns that value even
        /// when the file is missing, or an empty string when there is no key.
        /// </summary>
        bool IsToolInstalled(DralaRixToolBoxInfo tool, out string path)
        {
            bool isInstalled = false;
            string p = string.Empty;
            if (RegistryHelper.IsRegistryExist(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", tool.Software_installname))
            {
                p = RegistryHelper.GetRegistryData(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + tool.Software_installname, "DisplayIcon");
                if (File.Exists(p))
                {
                    isInstalled = true;
                }
                else
                {
                    isInstalled = false;
                }
            }
            else
            {
                isInstalled = false;
            }

            path = p;
            return isInstalled;
        }

        public RelayCommand GotoLearnMoreCommand
        {
            get
            {
                // The parameter is passed as text to Process.Start, so a link opens in its default
                // handler.
                return new RelayCommand((p) => { Process.Start(p.ToString()); });
            }
        }

        /// <summary>
        /// Each get returns a new command, and the parameter must be a DralaRixToolBoxInfo.
        /// </summary>
        public RelayCommand DownloadTool
        {
            get
            {
                return new RelayCommand((p) =>
                {
                    DralaRixToolBoxInfo info = p as DralaRixToolBoxInfo;
                    if (NetworkStatus.IsAvailable)
                    {
                        // Only WIN tools are downloaded here; any other platform opens its
                        // download URL through the shell.
                        if (info.Software_platform.Equals("WIN"))
                        {
                            string appFileName = Path.GetFileName(info.Software_downloadurl);
                            // Names come from the URL, so .../setup.exe gives setup.exe and
                            // setup.download.cfg in the temp folder.
                            string cfgFileName = Path.GetFileNameWithoutExtension(info.Software_downloadurl) + ".download.cfg";

                            info.ShowProgressBar = true;
                            info.ImageOpacity = 0.1;
                            info.ProgressValue = 0;
                            info.LocalFilePath = Path.Combine(localSavedPath, appFileName);
                            info.CanInstall = false;
                            info.IsInterrupted = false;
                            // An executable without its progress file is deleted, and so is a
                            // progress file without its executable. The pair is kept only when
                            // both files are present.
                            if (!File.Exists(Path.Combine(localSavedPath, cfgFileName)) && File.Exists(Path.Combine(localSavedPath, appFileName)))
                            {
                                File.Delete(Path.Combine(localSavedPath, appFileName));
                            }
                            if (File.Exists(Path.Combine(localSavedPath, cfgFileName)) && !File.Exists(Path.Combine(localSavedPath, appFileName)))
                            {
                                File.Delete(Path.Combine(localSavedPath, cfgFileName));
                            }
                            // Runs the download setup on a worker thread so the calling thread is
                            // not held up.
                            Task.Factory.StartNew(() => DownloadTools(info, Path.Combine(localSavedPath, appFileName)));
                        }
                        else
                        {
                            Process.Start(info.Software_downloadurl);
                        }
                    }
                    else
                    {
                        // While offline, this reuses the network handler to show the warning
                        // dialog.
                        NetworkStatus_AvailabilityChanged(null, null);
                    }
                });
            }
        }

        public RelayCommand CancelAllDownload
        {
            get
            {
                // Stops every item that still has a downloader attached. Main runs this before
                // closing the window.
                return new RelayCommand((p) =>
                {
                    if (Tools != null)
                    {
                        Tools.ForEach((item) =>
                        {
                            if (item.Downloader != null)
                            {
                                item.Downloader.Stop();
                            }
                        });
                    }
                });
            }
        }

        public RelayCommand CancelDownload
        {
            get
            {
                // The parameter must be a DralaRixToolBoxInfo. Items with no attached downloader
                // are ignored.
                return new RelayCommand((p) =>
                {
                    if (((DralaRixToolBoxInfo)p).Downloader != null)
                    {
                        ((DralaRixToolBoxInfo)p).Downloader.Stop();
                    }
                    
                });
            }
        }

        public RelayCommand OpenCommand
        {
            get
            {
                // Starts the program recorded from the DisplayIcon value, but only if that file
                // exists.
                return new RelayCommand((p) =>
                {
                    if(File.Exists((p as DralaRixToolBoxInfo).InstalledPath))
                    {
                        Process.Start((p as DralaRixToolBoxInfo).InstalledPath);
                    }
                });
            }
        }

        /// <summary>
        /// Only empties the item list. Downloads are stopped separately, through CancelAllDownload
        /// in Main.
        /// </summary>
        public void Dispose()
        {
            if (Tools != null)
            {
                Tools.Clear();
            }
        }
    }
}

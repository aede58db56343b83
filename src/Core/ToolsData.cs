/*
 * Keeps the per-tool state that a download view binds to, and a single shared holder for the raw
 * toolbox listing text. DralaRixToolBoxInfo extends ToolInfo with progress, button visibility and
 * download flags, and most of its setters raise PropertyChanged so bound controls refresh.
 * ToolsData is reached through GetInstance. Its text is filled either by GetTools, which writes a
 * user log and then asks the web log wrapper for the listing, or directly by SetTools. DataString
 * returns whichever text was stored last.
 */
using System;
namespace ToolBox.Core
{
    public class DralaRixToolBoxInfo : ToolInfo, System.ComponentModel.INotifyPropertyChanged
    {
        private double progressValue;
        private bool showProgressBar;

        private string localFilePath;
        private double imageOpacity;
        private bool showOpen;
        private bool showCancel;
        private bool showInstall;
        private bool canInstall;
        private bool isDownloading;

        /// <summary>
        /// 下载进度
        /// </summary>
        public double ProgressValue
        {
            get { return progressValue; }
            set
            {
                // The setter does not compare with the old value, so assigning the same value
                // still raises PropertyChanged.
                progressValue = value;
                RaisePropertyChanged("ProgressValue");
            }
        }

        /// <summary>
        /// 进度可见性
        /// </summary>
        public bool ShowProgressBar
        {
            get { return showProgressBar; }
            set
            {
                showProgressBar = value;
                RaisePropertyChanged("ShowProgressBar");
            }
        }

        /// <summary>
        /// 下载文件路径
        /// </summary>
        public string LocalFilePath
        {
            get { return localFilePath; }
            // Unlike most properties here, this one, InstalledPath and IsInterrupted raise no
            // change notification, so a binding keeps the value it last read until another
            // notification causes a refresh.
            set { localFilePath = value; }
        }
        /// <summary>
        /// 图片置灰值
        /// </summary>
        public double ImageOpacity
        {
            get { return imageOpacity; }
            set
            {
                imageOpacity = value;
                RaisePropertyChanged("ImageOpacity");
            }
        }

        public string InstalledPath { get; set; }

        /// <summary>
        /// 下载失败而中断, 网络恢复时重新下载
        /// </summary>
        public bool IsInterrupted { get; set; }

        /// <summary>
        /// 启动按钮可见性
        /// </summary>
        public bool ShowOpen
        {
            get { return showOpen; }
            set
            {
                showOpen = value;
                RaisePropertyChanged("ShowOpen");
            }
        }
        /// <summary>
        /// 取消按钮可见性
        /// </summary>
        public bool ShowCancel
        {
            get { return showCancel; }
            set
            {
                showCancel = value;
                RaisePropertyChanged("ShowCancel");
            }
        }
        /// <summary>
        /// 下载按钮可见性
        /// </summary>
        public bool ShowInstall
        {
            get { return showInstall; }
            set
            {
                showInstall = value;
                RaisePropertyChanged("ShowInstall");
            }
        }
        /// <summary>
        /// 是否可以下载
        /// </summary>
        public bool CanInstall
        {
            get { return canInstall; }
            set
            {
                canInstall = value;
                RaisePropertyChanged("CanInstall");
            }
        }
        /// <summary>
        /// 是否正在下载
        /// </summary>
        public bool IsDownloading
        {
            get { return isDownloading; }
            set
            {
                isDownloading = value;
                RaisePropertyChanged("IsDownloading");
            }
        }

        /// <summary>
        /// Nothing in this class creates the downloader, so it stays null until a caller assigns
        /// it.
        /// </summary>
        public Toqe.Downloader.Business.Contract.IDownload Downloader
        {
            get;
            set;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propertyName)
        {
            // The event is null while no handler is attached, so this check avoids a
            // NullReferenceException when nothing is bound.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

    }

    public class ToolsData
    {
        /// <summary>
        /// The instance is created on the first GetInstance call and then shared by all later
        /// callers.
        /// </summary>
        static ToolsData instance = null;
        static readonly object _lock = new object();

        string dataString;
        public string DataString
        {
            get
            {
                return dataString;
            }
        }

        ToolsData()
        { 
        }
        
        public static ToolsData GetInstance()
        {
            if (instance == null)
            {
                lock (_lock)
                {
                    // The outer check skips the lock once the instance exists. This inner check
                    // stops a thread that waited on the lock from replacing the instance that
                    // another thread has just created.
                    if (instance == null)
                    {
                        instance = new ToolsData();
                    }
                }
            }

            return instance;
        }

        public void GetTools(WebLogWrapper.WebLogInfo logInfo, Action<string> callback)
        {
            // This starts empty and is filled through the ref argument of GetToolboxInfo.
            string retStr = string.Empty;

            // 3082 is replaced by 1034 before both the log call and the lookup, so both calls use
            // the same ID.
            if (logInfo.Language_ID == 3082)
            {
                logInfo.Language_ID = 1034;
            }

            WebLogWrapper.CWebLogWrapper.getInstance().AddUserLog(logInfo);

            // Only a return code of 0 counts as success. Any other code leaves DataString
            // unchanged and the callback is not called.
            if (WebLogWrapper.CWebLogWrapper.getInstance().GetToolboxInfo(ref retStr, logInfo.Product_ID, logInfo.Language_ID) == 0)
            {
                if (callback != null)
                {
                    // Because this assignment sits inside the null check, a successful fetch with
                    // a null callback is not cached.
                    this.dataString = retStr;
                    callback(retStr);
                }
            }
        }

        public void SetTools(string toolString)
        {
            // This replaces the cached text directly, without a fetch, a log entry or any
            // callback.
            this.dataString = toolString;
        }
    }
}

namespace ToolBox.Core
{
    /// <summary>
    /// 工具目录中的一项, 由目录的 JSON 读出
    /// </summary>
    public class ToolInfo
    {
        public string Software_name { get; set; }

        public string Software_icon { get; set; }

        public string Software_downloadurl { get; set; }

        public string Software_learnmoreurl { get; set; }

        /// <summary>
        /// "WIN" 时下载并安装, 否则打开下载地址
        /// </summary>
        public string Software_platform { get; set; }

        /// <summary>
        /// Software\Microsoft\Windows\CurrentVersion\Uninstall 下的键名
        /// </summary>
        public string Software_installname { get; set; }
    }
}

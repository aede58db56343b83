// Stand-in for the maker's WebLogWrapper client of its logging and catalogue service, which can't be had here.
// AddUserLog appends a line to weblog.log in the temp folder; GetToolboxInfo reads the catalogue
// toolbox_<product>_<language>.json from the base address in WEBLOG_SERVER (http:// or file://).
using System;
using System.IO;
using System.Net;
using System.Text;

namespace WebLogWrapper
{
    public class WebLogInfo
    {
        public int Activity_ID { get; set; }
        public int Language_ID { get; set; }
        public int OP_ID { get; set; }
        public int Product_ID { get; set; }
        public int Site_ID { get; set; }
        public int Version_ID { get; set; }
        public string Reg_Email { get; set; }
        public string Version { get; set; }
    }

    public class CWebLogWrapper
    {
        static readonly CWebLogWrapper instance = new CWebLogWrapper();
        static readonly object logLock = new object();

        public static CWebLogWrapper getInstance()
        {
            return instance;
        }

        public void AddUserLog(WebLogInfo info)
        {
            string line = string.Format("{0:o}\tActivity_ID={1}\tLanguage_ID={2}\tOP_ID={3}\tProduct_ID={4}\tSite_ID={5}\tVersion_ID={6}\tReg_Email={7}\tVersion={8}{9}",
                DateTime.Now, info.Activity_ID, info.Language_ID, info.OP_ID, info.Product_ID, info.Site_ID, info.Version_ID, info.Reg_Email, info.Version, Environment.NewLine);
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "weblog.log"), line);
            }
        }

        /// <summary>
        /// 0 with the catalogue in json; 1 when WEBLOG_SERVER is not set, 2 when the request fails, json left as it was.
        /// </summary>
        public int GetToolboxInfo(ref string json, int productId, int languageId)
        {
            string server = Environment.GetEnvironmentVariable("WEBLOG_SERVER");
            if (string.IsNullOrEmpty(server))
            {
                return 1;
            }
            try
            {
                Uri address = new Uri(new Uri(server.TrimEnd('/') + "/"), "toolbox_" + productId + "_" + languageId + ".json");
                using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    json = client.DownloadString(address);
                }
                return 0;
            }
            catch (Exception)
            {
                return 2;
            }
        }
    }
}

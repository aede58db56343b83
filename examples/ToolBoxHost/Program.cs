using System;
using System.Windows;
using ToolBox.Core;
using WebLogWrapper;

namespace ToolBoxHost
{
    /// <summary>
    /// A host's part: fetch the catalogue, then show the tool box. Arguments: [accent file], a XAML resource dictionary.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            new Application();
            WebLogInfo logInfo = new WebLogInfo
            {
                Activity_ID = 0,
                Language_ID = 1033,
                OP_ID = 10201,
                Product_ID = 4,
                Reg_Email = "",
                Site_ID = 101,
                Version = "6.4.0.0",
                Version_ID = 25
            };
            ToolsData.GetInstance().GetTools(logInfo, json => new ToolBox.Main().ShowToolBox(args.Length > 0 ? args[0] : "", "en-US", null));
        }
    }
}

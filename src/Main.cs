/*
 * Hosts the tool box in a borderless, transparent window shown as a modal dialog. The constructor
 * loads the shared style dictionary and fills the view model from ToolsData. ShowToolBox then
 * merges accent and language dictionaries into the static Resource, builds the window and blocks
 * until it closes. The static Resource and MainWindow are also used by the view model's network
 * warning dialog. Dispose unmerges the dictionaries and clears MainWindow; the close button calls
 * it after asking every download to stop.
 */
using ToolBox.Core;
using System.Windows;
using System.Windows.Controls;
using System;
using System.IO;

namespace ToolBox
{
    public class Main : IDisposable
    {

        /// <summary>
        /// Static and shared with the network warning dialog in ToolBoxViewModel, so merged
        /// dictionaries stay visible there until Dispose removes them.
        /// </summary>
        public static ResourceDictionary Resource = new ResourceDictionary();
        public static Window MainWindow = null;
        
        ResourceDictionary rd_toolBoxAccent = new ResourceDictionary();
        ResourceDictionary rd_toolBoxLanguage = new ResourceDictionary();
        ResourceDictionary rd_dralarix = new ResourceDictionary();
        
        ToolBoxViewModel vm = new ToolBoxViewModel();

        public Main()
        {
            // Runs before the view model is filled, because the view model posts UI updates
            // through DispatcherHelper.
            DispatcherHelper.Initialize();
            rd_dralarix.Source = new Uri("pack://application:,,,/ToolBox;component/ToolBoxStyle/DralaRix.xaml", UriKind.RelativeOrAbsolute);
            Resource.MergedDictionaries.Add(rd_dralarix);
            vm.SetTools(ToolsData.GetInstance().DataString);
        }

        /// <summary>
        /// res and language are tried first as file paths. If language is not an existing file, it
        /// is taken as a name, so "en" becomes the packaged Languages/en.xaml. The call does not
        /// return until the window closes.
        /// </summary>
        public void ShowToolBox(string res, string language, Window owner)
        {
            // set accent color source
            if (File.Exists(res))
            {
                rd_toolBoxAccent.Source = new Uri(Path.GetFullPath(res));
            }
            if(File.Exists(language))
            {
                rd_toolBoxLanguage.Source = new Uri(Path.GetFullPath(language));
            }

            // set main window attributes
            MainWindow = new Window()
            {
                Title = "Tools",
                ShowActivated = false,
                AllowsTransparency = true,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = true,
                Background = System.Windows.Media.Brushes.Transparent,
                UseLayoutRounding = true,
                ResizeMode = ResizeMode.NoResize,
            };

            // The template part PART_Close can only be found once the window has loaded. Clicking
            // it asks every download to stop before the window closes and the shared resources are
            // released.
            MainWindow.Loaded += (p, q) =>
            {
                Button btnClose = VisualTreeHelperEx.GetChildObject<Button>(MainWindow, "PART_Close");
                if(btnClose != null)
                {
                    btnClose.Click += (o, e) => 
                    { 
                        vm.CancelAllDownload.Execute(null);
                        MainWindow.Close();
                        Dispose();
                    };
                }
            };

            // The window has no chrome, so pressing anywhere on it starts a drag that moves it.
            MainWindow.MouseLeftButtonDown += (o, e) => {
                if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                {
                    MainWindow.DragMove();
                }               
            };

            if(owner != null)
            {
                MainWindow.Owner = owner;
                MainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                MainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            string lang = @"pack://application:,,,/ToolBox;component/Languages/" + language +".xaml";
            if (!File.Exists(language))
            {
                rd_toolBoxLanguage.Source = new Uri(lang, UriKind.RelativeOrAbsolute);
            }

            // These are added after the style dictionary, so their keys override matching keys in
            // it.
            Resource.MergedDictionaries.Add(rd_toolBoxAccent);
            Resource.MergedDictionaries.Add(rd_toolBoxLanguage);

            MainWindow.Resources = Resource;
            MainWindow.DataContext = vm;
            // Reads the style from the dictionary loaded in the constructor, which must contain
            // the "DralaRix" key.
            MainWindow.Style = (Style)rd_dralarix["DralaRix"];

            MainWindow.ShowDialog();
        }

        /// <summary>
        /// Removes all three dictionaries from the static Resource, so showing a later instance
        /// does not stack a second copy of them.
        /// </summary>
        public void Dispose()
        {
            vm.Dispose();
            Resource.MergedDictionaries.Remove(rd_dralarix);
            Resource.MergedDictionaries.Remove(rd_toolBoxAccent);
            Resource.MergedDictionaries.Remove(rd_toolBoxLanguage);
            MainWindow = null;    
        }
    }
}

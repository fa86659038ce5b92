/*
 * A WPF installer wizard window shows one screen at a time and walks the user through a .NET
 * prompt, language choice, the install steps (intro, licence, folder, confirm, progress, finish),
 * the upgrade steps, or uninstall. The host supplies the install, upgrade, uninstall, log and
 * closed callbacks through the Initialize* methods, then calls one of the screen-entry methods to
 * start a flow. Install and uninstall work runs on a thread-pool task. Progress reports arrive
 * through the two Control*EventCallback methods, which marshal updates to the UI thread with the
 * dispatcher. isUpgrade, set only by InitializeUpgradeCallback, decides which callback Install
 * runs and which progress bar is updated, so it must be called before an upgrade starts.
 */
using InstallerCommon;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace InstallerUI
{
    /// <summary>
    /// Interaction logic for InstallerWindow.xaml
    /// </summary>
    public partial class InstallerWindow
    {
        /// <summary>
        /// Set to true only after Install finishes without throwing, on either the install or
        /// upgrade branch; uninstall never sets it.
        /// </summary>
        public bool LunchOnClose;
        /// <summary>
        /// Set to true only when the user confirms Yes on the cancel overlay.
        /// </summary>
        public bool Canceled;
        /// <summary>
        /// Records the last wizard step entered: 0 language, 1 intro, 2 licence, 3 folder, 4
        /// confirm, 10 upgrade start. When the user cancels, it holds the step they were on.
        /// </summary>
        public int CancelPoint;

        /// <summary>
        /// Chooses the upgrade callback in Install and the upgrade progress controls in
        /// UpdateProgress.
        /// </summary>
        bool isUpgrade = false;
        /// <summary>
        /// Passed inverted to the upgrade callback, so a product that is not yet installed gives
        /// AddProductOnly = true.
        /// </summary>
        bool thisProductInstalled = false;

        /// <summary>
        /// Upper bound for the bar value. A report of 130 is shown as 100.
        /// </summary>
        int InstallProgressLimit = 100;
        int VerboseDisplay = 4;
        /// <summary>
        /// Events with DebugLevel 6 or higher go to Log; level 5 is not logged.
        /// </summary>
        int VerboseLog = 6;
        int adCount = 3;

        /// <summary>
        /// Default target under Program Files; it is replaced only by a folder-browse result that
        /// passes validation.
        /// </summary>
        public string InstallFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Selsarex Utilities");

        string ProductName;
        string ProductVersion;

        private Locale Locale;

        public delegate int InstallCallback(bool IsUpgrade, string InstallPath, string oldP360InstallationPath);
        public delegate int UpgradeCallback(bool AddProductOnly = false);
        public delegate int UninstallCallback(bool UNINSTALLP360);
        public delegate void LogCallback(string text);
        public delegate void ClosedCallback(object sender, EventArgs args);
        public delegate void InstallDotNetCallback();

        /// <summary>
        /// These stay null until the matching Initialize* method runs; Install and Uninstall invoke
        /// them on a pool thread.
        /// </summary>
        InstallCallback Execute_Install;
        UpgradeCallback Execute_Upgrade;
        UninstallCallback Execute_Uninstall;
        LogCallback Log;
        ClosedCallback InstallerWindow_Closed;

        InstallDotNetCallback Install_DotNet;
        public delegate string PlayaNextAcceptCallback();
        public delegate string PlayaNextDeclineCallback();
        
        
        /// <summary>
        /// Receives the chosen locale in hyphen form, for example "pt-br".
        /// </summary>
        private Action<string> SelectLocale;

        private FrameworkElement _currentScreen;
        /// <summary>
        /// Setting this collapses the previous screen before showing the new one, so only one
        /// screen shown through ShowScreen is visible at a time.
        /// </summary>
        private FrameworkElement CurrentView
        {
            get
            {
                return _currentScreen;
            }
            set
            {
                if (_currentScreen != null) _currentScreen.Visibility = Visibility.Collapsed;
                _currentScreen = value;
                _currentScreen.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Wires both close buttons to OnClose and hides every screen, so nothing is shown until a
        /// screen-entry method is called.
        /// </summary>
        public InstallerWindow(string _productName, string _productVersion)
        {
            this.InitializeComponent();

            ProductName = _productName;
            ProductVersion = _productVersion;

            closeButton.Click += this.OnClose;
            this.ConflictCloseButton.Click += this.OnClose;

            HideAllViews();
        }

        //Methods
        private async Task Install()
        {
            // Running the callbacks with Task.Run keeps the UI thread free to apply the progress
            // updates that ControlEventCallback posts through the dispatcher.
            if (isUpgrade)
            {
                await Task.Run(() => 
                {
                    return Execute_Upgrade(!thisProductInstalled);
                });
            }
            else
            {
                await Task.Run(() =>
                {
                    // A fresh install passes IsUpgrade false, the folder chosen on the folder
                    // screen, and no old installation path.
                    return Execute_Install(false, this.InstallFolder, null);
                });
            }
            
            // Reached only when the awaited callback returns normally; an exception skips this
            // line.
            LunchOnClose = true;
        }

        private async Task Uninstall(bool uninstallP360 = false)
        {
            await Task.Run(() =>
            {
                return Execute_Uninstall(uninstallP360);
            });
        }

        /// <summary>
        /// Called once in the constructor, so CurrentView starts null and the first ShowScreen has
        /// no earlier screen to collapse.
        /// </summary>
        private void HideAllViews()
        {
            DotNetScreen.Visibility = Visibility.Collapsed;
            LanguageSelectionScreen.Visibility = Visibility.Collapsed; 
            InstallScreen1.Visibility = Visibility.Collapsed;
            InstallScreen2.Visibility = Visibility.Collapsed;
            InstallScreen3.Visibility = Visibility.Collapsed;
            InstallScreen4.Visibility = Visibility.Collapsed;
            InstallScreen5.Visibility = Visibility.Collapsed;
            InstallCanceled.Visibility = Visibility.Collapsed;
            EULAScreen.Visibility = Visibility.Collapsed;
            ConflictDetected.Visibility = Visibility.Collapsed;
            UpgradeScreen1.Visibility = Visibility.Collapsed;
            UpgradeScreen2.Visibility = Visibility.Collapsed;
            UpgradeScreen3.Visibility = Visibility.Collapsed;
            UninstallScreen2.Visibility = Visibility.Collapsed;
            UninstallScreen3.Visibility = Visibility.Collapsed;
            CanceledOverlay.Visibility = Visibility.Collapsed;
        }

        private void ShowScreen(FrameworkElement screen)
        {
            // A null screen leaves the current screen unchanged and keeps the CurrentView setter
            // from being handed null.
            if (screen == null) return;

            CurrentView = screen;
        }
        /// <summary>
        /// Touches controls, so it must run on the UI thread; ControlEventCallback reaches it
        /// through Dispatcher.Invoke.
        /// </summary>
        private void UpdateProgress(string text, int value)
        {
            if (isUpgrade)
            {
                UpgradeProgressDetail.Text = text;
                UpgradeProgressBar.Value = value;
            }
            else
            {
                InstallProgressDetail.Text = text;
                InstallProgressBar.Value = value;
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the reporting thread until the UI thread has applied each
        /// update, so reports are shown in the order they arrive.
        /// </summary>
        public void ControlEventCallback(object sender, ControlEventArgs e)
        {
            if (e.DebugLevel >= VerboseLog) Log(e.Text);

            // A Percent of 0 is treated as a text-only report: it may be logged but changes
            // neither the text nor the bar. For example, 40 shows 40, and 130 is clamped to 100.
            if (e.Percent != 0)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    UpdateProgress(e.Text, (InstallProgressLimit >= e.Percent) ? e.Percent : InstallProgressLimit);
                }));
            }
            if (e.Percent >= 100)
            {
                // On a report of 100 or more, the last text is shown once more at the limit and
                // held for a second, so the full bar is seen before the call returns and the
                // finish screen follows.
                if (InstallProgressLimit <= 100)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => { UpdateProgress(e.Text, InstallProgressLimit); }));
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// This is the uninstall counterpart. It writes Percent to the bar without clamping,
        /// updates the display before logging, and does not hold on completion.
        /// </summary>
        public void ControlUninstallEventCallback(object sender, ControlEventArgs e)
        {
            if (e.Percent != 0)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    UninstallProgressDetail.Text = e.Text;
                    UninstallProgressBar.Value = e.Percent;
                }));
            }
            if (e.DebugLevel >= VerboseLog) Log(e.Text);
        }

        /// <summary>
        /// Yes runs the .NET callback synchronously on the UI thread and then closes the window; No
        /// just closes it.
        /// </summary>
        public void InitializeDotNetInstaller(InstallDotNetCallback _idn)
        {
            ShowScreen(DotNetScreen);

            DotNetYesButton.Click += (sender, e) => { _idn(); this.Close(); };
            DotNetNoButton.Click += (sender, e) => { this.Close(); };
        }

        /// <summary>
        /// Only shows the language screen; its Next button is wired by
        /// InitializeLanguageSelectScreen according to Mode.
        /// </summary>
        public void InitializeInstallScreen1()
        {
            ShowScreen(LanguageSelectionScreen);
        }

        /// <summary>
        /// Goes straight to the first upgrade screen, skipping language selection.
        /// </summary>
        public void InitializeUpdateScreen1()
        {
            InitializeUpgradeScreen1(this, null);
        }

        /// <summary>
        /// The close button is disabled for the whole uninstall run, and the completion screen
        /// appears only after the awaited callback returns.
        /// </summary>
        public async void InitializeUninstallScreen(bool uninstallP360)
        {
            ShowScreen(UninstallScreen2);

            closeButton.IsEnabled = false;
            await Uninstall(uninstallP360);
            closeButton.IsEnabled = true;

            UninstallCompleteButton.Click += OnClose;
            ShowScreen(UninstallScreen3);
        }

        public void InitializeInstallCallback(InstallCallback _c) { Execute_Install = new InstallCallback(_c); }
        /// <summary>
        /// Must be called before an upgrade flow reaches Install; otherwise Install takes the
        /// fresh-install branch.
        /// </summary>
        public void InitializeUpgradeCallback(UpgradeCallback _c, bool _thisProductInstalled = false) 
        {
            isUpgrade = true;
            thisProductInstalled = _thisProductInstalled;
            Execute_Upgrade = new UpgradeCallback(_c); 
        }
        public void InitializeUninstallCallback(UninstallCallback _c) { Execute_Uninstall = new UninstallCallback(_c); }
        public void InitializeLogCallback(LogCallback _l) { Log = new LogCallback(_l); }

        /// <summary>
        /// The stored callback is attached to the window's Closed event, so it runs on every way of
        /// closing, including OnClose.
        /// </summary>
        public void Initialize_ClosedCallback(ClosedCallback _c)
        {
            InstallerWindow_Closed = new ClosedCallback(_c);
            Closed += new EventHandler(InstallerWindow_Closed);
        }

        /// <summary>
        /// Requires InitializeLocale to have run first, because Locale supplies the template whose
        /// {ConflictingProduct} and {ProductName} placeholders are replaced.
        /// </summary>
        public void InitializeConflictingProductScreen(string conflictingProduct)
        {
            ConflictDesc.Text = Locale.GetString("ConflictTitle_TextBlock1").Replace("{ConflictingProduct}", conflictingProduct).Replace("{ProductName}", "Selsarex Utilities");

            ShowScreen(ConflictDetected);
        }

        /// <summary>
        /// The window is borderless, so dragging the header grid moves it. closeButton gets this
        /// Close handler in addition to the OnClose handler added in the constructor.
        /// </summary>
        public void InitializeUI(bool disablePPanel)
        {
            InstallerWindowDefaultGrid.Visibility = Visibility.Visible;

            MasterWindow.WindowStyle = WindowStyle.None;
            MasterWindow.Visibility = Visibility.Visible;

            HeaderGrid.MouseLeftButtonDown += (sender, e) => { DragMove(); };
            closeButton.Click += (sender, e) => { Close(); };
        }

        /// <summary>
        /// Stores the locale, localizes the default grid's tree, and then derives the licence
        /// resource name from the locale's Name.
        /// </summary>
        public void InitializeLocale(Locale locale)
        {
            Locale = locale;
            Locale.InitializeGridTreeForLocale(InstallerWindowDefaultGrid);
            InitializeLocale(locale.Name);
        }

        private void InitializeLocale(string locale)
        {
            string EULAName;
            // These five locales have their own licence resource per region; all others use the
            // two-letter language prefix. For example, "fr-ca" becomes "LANVELIOEula_fr", and
            // "pt-br" becomes "LANVELIOEula_pt_br".
            if (locale == "pt-br" || locale == "zh-cn" || locale == "da-dk" || locale == "nb-no" || locale == "sv-se")
            {
                EULAName = "LANVELIOEula_" + locale;
            }
            else
            {
                EULAName = "LANVELIOEula_" + locale.Substring(0, 2);
            }
            EULAName = EULAName.Replace('-', '_');
            // ResourceManager.GetObject returns null for an unknown name, and Encoding.GetBytes
            // throws on a null string, so a locale without a licence resource fails here.
            var EULAData = new MemoryStream(Encoding.ASCII.GetBytes((string)InstallerNUPUI.Properties.Resources.ResourceManager.GetObject(EULAName)));
        }

        /// <summary>
        /// Any link whose absolute URI contains "IGNORED" is not opened. Handled is set in every
        /// case, so the hyperlink does no navigation of its own.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            string destination = e.Uri.AbsoluteUri;
            if (!destination.Contains("IGNORED"))
                Process.Start(new ProcessStartInfo(destination));
            e.Handled = true;
        }

        /// <summary>
        /// Builds one row per locale, with a flag and a radio button. Locales are expected in
        /// underscore form such as "pt_br", which is also how the current culture "pt-BR" is
        /// matched to pre-check a button.
        /// </summary>
        public void InitializeLanguageSelectScreen(string Mode, List<string> locales, Action<string> SelectLocaleCallback)
        {
            SelectLocale = SelectLocaleCallback;

            string CurrentLocale = Thread.CurrentThread.CurrentCulture.ToString();

            // Clearing first means a repeated call replaces the rows instead of appending
            // duplicates.
            LanguageSelectGrid.Children.Clear();
            foreach (string locale in locales)
            {
                Grid gridItem = new Grid();
                gridItem.HorizontalAlignment = HorizontalAlignment.Left;
                gridItem.Margin = new Thickness(0, 0, 10, 10);

                ColumnDefinition lsColDef0 = new ColumnDefinition();
                lsColDef0.Width = GridLength.Auto;
                gridItem.ColumnDefinitions.Add(lsColDef0);
                ColumnDefinition lsColDef1 = new ColumnDefinition();
                gridItem.ColumnDefinitions.Add(lsColDef1);

                Image flagImg = new Image();
                var bmp = InstallerNUPUI.Properties.Resources.ResourceManager.GetObject(string.Format("Flag_{0}", locale)) as System.Drawing.Bitmap;

                BitmapImage tempImage = new BitmapImage();
                // The GDI+ bitmap is saved as BMP into memory for WPF to decode. Position must be
                // reset to 0 after Save, or BitmapImage reads from the end of the stream.
                var ms = new MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);

                ms.Position = 0;
                tempImage.BeginInit();
                tempImage.StreamSource = ms;
                tempImage.EndInit();

                flagImg.Source = tempImage;
                flagImg.HorizontalAlignment = HorizontalAlignment.Left;
                flagImg.VerticalAlignment = VerticalAlignment.Top;
                flagImg.Width = 16;
                flagImg.Height = 12;
                flagImg.Margin = new Thickness(0, 2, 10, 0);
                gridItem.Children.Add(flagImg);

                RadioButton locale_button = new RadioButton();

                // If no "Language_{locale}" string resource exists, the raw key itself is used as
                // the label.
                var languageName = InstallerNUPUI.Properties.Resources.ResourceManager.GetString(string.Format("Language_{0}", locale));
                if (languageName != null)
                    locale_button.Content = languageName;
                else
                    locale_button.Content = $"Language_{locale}";

                locale_button.Foreground = new SolidColorBrush(Colors.Black);
                Grid.SetColumn(locale_button, 1);
                locale_button.Height = 15;
                locale_button.Width = 140;
                // A shared GroupName keeps exactly one language checked at a time.
                locale_button.GroupName = "LanguageSelect";
                // The Tag keeps the underscore form of the locale; OnLocaleSelected turns it back
                // into hyphen form.
                locale_button.Tag = locale;
                locale_button.Click += this.OnLocaleSelected;


                if (locale == CurrentLocale.ToLower().Replace('-', '_')) locale_button.IsChecked = true;

                gridItem.Children.Add(locale_button);

                LanguageSelectGrid.Children.Add(gridItem);
            }

            // Only "INSTALL" and "UPGRADE" wire the Next button; any other Mode leaves it without
            // a handler.
            switch (Mode)
            {
                case "INSTALL":
                    LanguageSelectNextButton.Click += this.InitializeInstallScreen1;
                    break;
                case "UPGRADE":
                    LanguageSelectNextButton.Click += this.InitializeUpgradeScreen1;
                    break;
            }

            CancelPoint = 0;
            CancelButton1.Click += this.OnCancel;

        }

        private void OnLocaleSelected(object sender, RoutedEventArgs e)
        {
            var radioButton = (RadioButton)sender;
            if (radioButton == null)
                return;
            // Converts the tag back to hyphen form, for example "pt_br" to "pt-br", before passing
            // it to the selection callback.
            SelectLocale?.Invoke(((string)radioButton.Tag).Replace('_', '-'));
        }

        private void InvokePrint(object sender, RoutedEventArgs e) {  }

        /// <summary>
        /// Shows the confirmation overlay above the current screen: Yes cancels the install, No
        /// only hides the overlay.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            CanceledOverlay.Visibility = Visibility.Visible;
            CancelYesButton.Click += this.OnInstallCancelled;
            CancelNoButton.Click += this.OnContinue;
        }

        /// <summary>
        /// Replaces the current screen with the cancelled screen, whose Close button closes the
        /// window.
        /// </summary>
        private void OnInstallCancelled(object sender, RoutedEventArgs e)
        {
            Canceled = true;
            ShowScreen(InstallCanceled);
            CanceledOverlay.Visibility = Visibility.Collapsed;
            CanceledCloseButton.Click += OnClose;
        }
        private void OnContinue(object sender, RoutedEventArgs e)
        {
            CanceledOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one handler when this screen is
        /// re-entered through the licence Back button.
        /// </summary>
        private void InitializeInstallScreen1(object sender, RoutedEventArgs e)
        {
            ShowScreen(InstallScreen1);
            NUPInstallScreen1NextButton.Click -= this.InitializeEULAScreen;
            NUPInstallScreen1NextButton.Click += this.InitializeEULAScreen;
            CancelPoint = 1;
            CancelButton.Click += this.OnCancel;
        }

        /// <summary>
        /// The same remove-then-add pattern keeps Back and Next single-wired when the user moves
        /// back and forth between screens.
        /// </summary>
        private void InitializeEULAScreen(object sender, RoutedEventArgs e)
        {
            ShowScreen(EULAScreen);
            EULABackButton.Click -= this.InitializeInstallScreen1;
            EULABackButton.Click += this.InitializeInstallScreen1;
            EULANextButton.Click -= this.InitializeInstallScreen2;
            EULANextButton.Click += this.InitializeInstallScreen2;
            CancelPoint = 2;
            CancelButton2.Click += this.OnCancel;
        }

        private void OnNavigateEULALink(object sender, RequestNavigateEventArgs e)
        {
            var hyperlink = (Hyperlink)e.Source;
        }

        /// <summary>
        /// Shows the current install folder, which is either the default or an earlier browse
        /// result.
        /// </summary>
        private void InitializeInstallScreen2(object sender, RoutedEventArgs e)
        {
            BrowseFolderTextBlock.Text = this.InstallFolder;
            ShowScreen(InstallScreen2);
            BrowseFolderButton.Click += this.OnBrowseInstallFolder;
            NUPInstallNextButton.Click += this.InitializeInstallScreen3;
            CancelPoint = 3;
            CancelButton4.Click += this.OnCancel;
        }

        private void InitializeInstallScreen3(object sender, RoutedEventArgs e)
        {
            ShowScreen(InstallScreen3);
            NUPInstallNowButton.Click += this.InitializeInstallScreen4;
            CancelPoint = 4;
            CancelButton5.Click += this.OnCancel;
        }

        /// <summary>
        /// The close button stays disabled while the install runs, and the finish screen is shown
        /// only after Install completes.
        /// </summary>
        private async void InitializeInstallScreen4(object sender, RoutedEventArgs e)
        {
            ShowScreen(InstallScreen4);

            closeButton.IsEnabled = false;
            await this.Install();
            closeButton.IsEnabled = true;

            this.InitializeInstallScreen5();
        }

        private void InitializeInstallScreen5()
        {
            ShowScreen(InstallScreen5);
            NUPFinishButton.Click += this.OnClose;
        }

        /// <summary>
        /// Opens the dialog at the current folder. The chosen path goes through
        /// InstallTools.ValidateInstallTargetPath, and a null or empty result leaves both
        /// InstallFolder and the displayed text unchanged.
        /// </summary>
        private void OnBrowseInstallFolder(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = this.InstallFolder;

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var installPath = InstallTools.ValidateInstallTargetPath(dlg.SelectedPath);
                if (!String.IsNullOrEmpty(installPath))
                {
                    BrowseFolderTextBlock.Text = installPath;
                    this.InstallFolder = installPath;
                }
            }
        }

        /// <summary>
        /// CancelPoint 10 separates the upgrade step from the install steps numbered 0 to 4.
        /// </summary>
        private void InitializeUpgradeScreen1(object sender, RoutedEventArgs e)
        {
            ShowScreen(UpgradeScreen1);
            UpgradeScreen1NextButton1.Click += this.InitializeUpgradeScreen2;
            CancelPoint = 10;
            CancelButton3.Click += this.OnCancel;
        }

        /// <summary>
        /// Runs Install, which takes the upgrade branch because InitializeUpgradeCallback set
        /// isUpgrade, and then shows the upgrade finish screen.
        /// </summary>
        private async void InitializeUpgradeScreen2(object sender, RoutedEventArgs e)
        {
            ShowScreen(UpgradeScreen2);

            closeButton.IsEnabled = false;
            await this.Install();
            closeButton.IsEnabled = true;

            UpgradeFinishButton.Click += OnClose;
            ShowScreen(UpgradeScreen3);
        }

        /// <summary>
        /// Closing raises the window's Closed event, which runs the callback registered through
        /// Initialize_ClosedCallback.
        /// </summary>
        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

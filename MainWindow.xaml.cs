/*
 * Runs a card firmware update wizard in one window by switching tabs of a tab control whose
 * indices match the Page enum. Disks come from the FirmwareUpdater singleton, and clicking a card
 * panel selects that disk. Selecting a disk fills the bindable card properties and images, then
 * chooses a page from the disk's update status. Starting an update confirms with a dialog, runs
 * the updater on its own thread, and animates the progress bar from a time estimate in a
 * BackgroundWorker. Updater callbacks for disk count changes and update completion arrive through
 * delegates registered by SetupSubscriptions and are posted to the UI thread through the
 * Dispatcher, all sharing the selected disk field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using fw_update_ui;

namespace fw_update_ui
{
    // The one and only window of this application
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Each value equals the index of its tab in the XAML tab control, because ShowTab casts
        /// the enum straight to SelectedIndex; reordering either the enum or the tabs shows the
        /// wrong page.
        /// </summary>
        private enum Page
        {
            Welcome                 = 0,
            LearnWhy                = 1,
            CardSelectionDialogue   = 2,
            DiskNotSupported        = 3,
            NoUpdateFound           = 4,
            UpToDate                = 5,
            UpdateAvailable         = 6,
            UpdateIncomplete        = 7,
            DiskInRomMode           = 8,
            UpdateInProgress        = 9,
            UpdateSuccessful        = 10,
            UpdateFailed            = 11
        }

        // Event delegates
        private FirmwareUpdater.DiskCountChanged_T dcc_delegate;
        /// <summary>
        /// Both delegates are created in SetupSubscriptions and kept in fields, so the objects
        /// handed to FwUpdater stay referenced for as long as the window lives.
        /// </summary>
        private FirmwareUpdater.UpdateFinished_T fwuf_delegate;

        /// <summary>
        /// Runs FwUpdater.DoUpdate for the selected disk; a new thread is created for each update
        /// in ButtonClicked_PerformUpdate.
        /// </summary>
        private Thread UpdaterThread;


        // Private data members, where the property is used for currently displayed card information
        private string _CardProduct;
        /// <summary>
        /// Backing fields for the bindable card properties; they hold whatever SetCardStrings and
        /// SetCardImages last wrote, not a live view of the disk.
        /// </summary>
        private string _CardModel;
        private string _CardCapacity;
        private string _CardCurrentFirmware;
        private string _CardLatestFirmware;
        private ImageSource _CardImageSmall;
        private ImageSource _CardImageLarge;

        /// <summary>
        /// Selected disk, or null before any selection. SelectDisk sets it, FirmwareUpdateFinished
        /// replaces it with a fresh handle, and the progress worker, the card setters and the
        /// update button read it through .Value.
        /// </summary>
        private CFX_Disk? disk;

        /// <summary>
        /// Each setter raises PropertyChanged only when the value differs, so assigning the same
        /// string again causes no binding refresh; the event's name string must match the property
        /// name exactly or the XAML binding never updates.
        /// </summary>
        public string CardProduct { 
            get { return _CardProduct; } 
            set {
                if (_CardProduct != value)
                {
                    _CardProduct = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CardProduct"));
                } 
            } 
        }

        public string CardModel { 
            get { return _CardModel; } 
            set {
                if (_CardModel != value) {
                    _CardModel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CardModel"));
                } 
            } 
        }

        public string CardCapacity {
            get { return _CardCapacity; } 
            set {
                if (_CardCapacity != value)
                {
                    _CardCapacity = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CardCapacity"));
                }
            } 
        }

        public string CardCurrentFirmware {
            get { return _CardCurrentFirmware; } 
            set {
                if (_CardCurrentFirmware != value)
                {
                    _CardCurrentFirmware = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CardCurrentFirmware"));
                }
            } 
        }

        public string CardLatestFirmware {
            get { return _CardLatestFirmware; } 
            set {
                if (_CardLatestFirmware != value)
                {
                    _CardLatestFirmware = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CardLatestFirmware"));
                }
            } 
        }

        /// <summary>
        /// ImageSource is compared by reference, so assigning a newly loaded image of the same file
        /// still raises PropertyChanged.
        /// </summary>
        public ImageSource CardImageSmall {
            get { return _CardImageSmall; } 
            set {
                if (_CardImageSmall != value)
                {
                    _CardImageSmall = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CardImageSmall"));
                }
            } 
        }

        public ImageSource CardImageLarge {
            get { return _CardImageLarge; } 
            set {
                if (_CardImageLarge != value)
                {
                    _CardImageLarge = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CardImageLarge"));
                }
            } 
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Last page requested through ShowTab; the dispatched lambda reads it when it runs, not
        /// when it was queued.
        /// </summary>
        private Page SelectedPage { get; set; }
        /// <summary>
        /// Maps the hash code of each card panel to the disk that panel shows, so a click can find
        /// its disk from the sender alone; UpdateDeviceList rebuilds it from scratch.
        /// </summary>
        private SortedDictionary<int, CFX_Disk> cardSelectionLookup = new SortedDictionary<int, CFX_Disk>();

        /// <summary>
        /// Set when an update starts and cleared at the end of FirmwareUpdateFinished; while it is
        /// true, disk count notifications are ignored.
        /// </summary>
        private Boolean UpdateInProgress { get; set; }
        /// <summary>
        /// Set by DiskCountChanged and cleared by SelectDisk. If a device was plugged or unplugged
        /// after the card was chosen, ButtonClicked_PerformUpdate refuses to start and sends the
        /// user back to the card list.
        /// </summary>
        private Boolean DiskCountChange { get; set; }
        private FirmwareUpdater FwUpdater { get; set; }

        public MainWindow()
        {
            
            // Uses the shared FirmwareUpdater instance rather than constructing one.
            FwUpdater = FirmwareUpdater.Instance;

            InitializeComponent();
            SetInitialState();

            this.DataContext = this; // Needed for unbound properties to be bindable

            // Background worker for update progress bar
            fakeProgressWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
            // The worker only estimates progress from elapsed time; cancellation support lets
            // FirmwareUpdateFinished end the animation when the real update completes.
            fakeProgressWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            fakeProgressWorker.WorkerReportsProgress = true;
            fakeProgressWorker.WorkerSupportsCancellation = true;

        }

        /// <summary>
        /// Progress animation worker, wired in the constructor and started at the end of
        /// ButtonClicked_PerformUpdate.
        /// </summary>
        BackgroundWorker fakeProgressWorker = new BackgroundWorker();

        /// <summary>
        /// Runs on a pool thread, sleeping 100 ms per step, and reports through ReportProgress so
        /// the ProgressChanged handler can set the progress bar on the UI thread.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            // Fifteen seconds per step of the update path: a disk with updatePathLength 2 gives
            // 30000 ms, which is 301 reports from 0 to 100 percent over about 30 seconds, with 50
            // percent reported at i = 15000.
            int estimatedUpdateTime = 15000; // in milliseconds
            int progressStep = 100;


            if (disk != null)
            {
                estimatedUpdateTime *= disk.Value.updatePathLength;
            }
            
            for (int i = 0; i <= estimatedUpdateTime; i += progressStep)
            {
                // When FirmwareUpdateFinished cancels, i jumps to the end, so this pass reports
                // 100 percent and the following increment exits the loop.
                if (worker.CancellationPending == true)
                {
                    e.Cancel = true;
                    i = estimatedUpdateTime; // report full progress once, then leave the loop
                }

                // The float cast keeps the fraction: i = 7500 of 30000 gives 25, whereas integer
                // division of i by estimatedUpdateTime would give 0 before the multiplication.
                int percent = (int)((float)i / estimatedUpdateTime * 100);
                Thread.Sleep(progressStep);
                worker.ReportProgress(percent);
            }

        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, the UI thread here, so the
        /// progress bar can be set directly.
        /// </summary>
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UpdateProgressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Only resets fields; it does not switch the visible tab.
        /// </summary>
        private void SetInitialState()
        {
            UpdateInProgress = false;
            SelectedPage = Page.Welcome;
            DiskCountChange = false;
            disk = null;
        }

        /// <summary>
        /// Must be called by the owner after construction; until then no disk count or completion
        /// notifications reach this window.
        /// </summary>
        public void SetupSubscriptions()
        {
            dcc_delegate = DiskCountChanged;
            fwuf_delegate = FirmwareUpdateFinished;

            FwUpdater.SubscribeToUpdateFinishedEvent (fwuf_delegate);
            FwUpdater.SubscribeToDiskCountChangedEvent(dcc_delegate);
        }

        /// <summary>
        /// Called by the updater, possibly off the UI thread, so all UI work is posted to the
        /// Dispatcher; count is converted only for the console log.
        /// </summary>
        public void DiskCountChanged(UIntPtr count)
        {
            ulong cnt = (ulong)count;
            Console.WriteLine("Disk count changed: " + cnt);

            // Changes during an update are ignored, so DiskCountChange stays false and the device
            // list is not rebuilt while the update runs.
            if (UpdateInProgress)
            {
                return;
            }

            // Set before posting, so a click on the update button before the dispatched rebuild
            // runs is still refused.
            DiskCountChange = true;

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The list is rebuilt even while another page is showing, so it is current when
                // the user returns to it.
                UpdateDeviceList();

                if (disk != null)
                {
                    // Check if disk has been removed or has gone into rom mode
                    if (FwUpdater.GetDisks().Contains(disk.Value) == false)
                    {
                        // Contains compares the stored disk against a freshly fetched list; when
                        // the selected disk is no longer present, the user is sent back to the
                        // card list, which rebuilds it once more.
                        ShowTab_DeviceList();
                    }
                }
            }));
        }

        /// <summary>
        /// Called by the updater when DoUpdate ends; it cancels the progress animation first and
        /// does all UI work on the Dispatcher.
        /// </summary>
        public void FirmwareUpdateFinished(Boolean success)
        {
            fakeProgressWorker.CancelAsync();

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The close button was hidden when the update started; it reappears whatever the
                // outcome.
                Button_CloseWnd.Visibility = Visibility.Visible;

                // After the update the old disk handle gets invalid
                // Therefore we need to update our list of disks again (in the background)
                // and then get a new (valid) disk handle

                if (disk != null)
                {
                    // Up to three attempts 10 ms apart, run on the UI thread, to get a new handle
                    // for the same index; if all three return null, disk stays null and the card
                    // strings are not refreshed.
                    uint diskIndex = disk.Value.index;
                    for (uint i = 0; i < 3; i++)
                    {
                        Thread.Sleep(10);
                        disk = FwUpdater.GetDisk(diskIndex);
                        if (disk != null) break;
                    }
                }

                // After a successful update the disk is not updated yet
                // So we get the most recent compatible update data and show it in the ui

                if (success == true)
                {
                    // Without a fresh handle the page keeps the strings and images set at SelectDisk.
                    if (disk != null)
                    {
                        SetCardStrings();
                        SetCardImages();
                    }
                    // The success page is shown even when no new handle was found.
                    ShowTab_UpdateSuccessful();
                    }
                else
                {
                    ShowTab_UpdateFailed();
                }

                // Cleared inside the dispatched action, so disk count notifications stay ignored
                // until the handle refresh and page switch have been done.
                UpdateInProgress = false;

            }));
        }

        /// <summary>
        /// Records the page and posts the tab switch, so callers on any thread may use it; if two
        /// calls are queued before the dispatcher runs, both show the second page.
        /// </summary>
        private void ShowTab(Page page)
        {
            SelectedPage = page;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                WizardTabControl.SelectedIndex = (int)SelectedPage;
            }));
        }

        private void ShowTab_Welcome()                  { ShowTab(Page.Welcome); }
        private void ShowTab_LearnWhy()                 { ShowTab(Page.LearnWhy); }
        /// <summary>
        /// Rebuilds the list before showing it so the page never displays stale panels.
        /// </summary>
        private void ShowTab_DeviceList()               { UpdateDeviceList(); ShowTab(Page.CardSelectionDialogue); }
        private void ShowTab_DiskNotSupported()         { ShowTab(Page.DiskNotSupported); }
        private void ShowTab_NoUpdateFound()            { ShowTab(Page.NoUpdateFound); }
        private void ShowTab_UpToDate()                 { ShowTab(Page.UpToDate); }
        private void ShowTab_UpdateAvailable()          { ShowTab(Page.UpdateAvailable); }
        private void ShowTab_UpdateIncomplete()         { ShowTab(Page.UpdateIncomplete); }
        private void ShowTab_DiskInRomMode()            { ShowTab(Page.DiskInRomMode); }
        private void ShowTab_UpdateInProgress()         { ShowTab(Page.UpdateInProgress); }
        private void ShowTab_UpdateSuccessful()         { ShowTab(Page.UpdateSuccessful); }
        private void ShowTab_UpdateFailed()             { ShowTab(Page.UpdateFailed); }

        /// <summary>
        /// Touches CardSelection_Panel, so it must run on the UI thread. Panels and lookup are
        /// cleared together so no entry outlives its panel; with no disks a single placeholder is
        /// shown that has no click handler and no lookup entry.
        /// </summary>
        private void UpdateDeviceList()
        {
            var fontFamily = this.FindResource("OpenSans") as FontFamily;

            CardSelection_Panel.Children.Clear();
            cardSelectionLookup.Clear();

            // This one fetched list drives both the panels and the lookup entries.
            List<CFX_Disk> mount_list = FwUpdater.GetDisks();
            if (mount_list.Count == 0)
            {
                DockPanel panel = new DockPanel {
                    Height = 100,
                    Background = new SolidColorBrush(Colors.Black),
                    Margin = new Thickness(5, 5, 5, 5)
                };
                TextBlock text = new TextBlock {
                    Text = "No Card detected.",
                    Foreground = new SolidColorBrush(Colors.White),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontFamily = fontFamily,
                    FontSize = 15,
                    TextWrapping = TextWrapping.Wrap,
                };

                panel.Children.Add(text);

                CardSelection_Panel.Children.Add(panel);
            }
            else
            {
                foreach (CFX_Disk _disk in mount_list)
                {
                    DockPanel panel = MakeDevicePanel(_disk);
                    // The panel's hash code is the key the click handler uses;
                    // SortedDictionary.Add throws if two panels report the same hash code.
                    cardSelectionLookup.Add(panel.GetHashCode(), _disk);
                    CardSelection_Panel.Children.Add(panel);
                }
            }

        }

        /// <summary>
        /// Builds one clickable row: small card image, a text column with product, capacity,
        /// firmware and a status line, and an arrow icon. The status text follows the same
        /// precedence SelectDisk uses to choose a page.
        /// </summary>
        private DockPanel MakeDevicePanel(CFX_Disk disk)
        {
            var fontFamily = this.FindResource("OpenSans") as FontFamily;
            var redColor = this.FindResource("ErrorRed") as SolidColorBrush;
            var smallCardImageStyle = this.FindResource("CardImageSmallStyle") as Style;

            DockPanel childPanel = new DockPanel {
                Height = 100,
                Background = new SolidColorBrush(Colors.Black),
                Margin = new Thickness(2, 2, 2, 2),
                Cursor = Cursors.Hand
            };
            // Every row shares one click handler, which finds the disk through cardSelectionLookup
            // rather than from the panel itself.
            childPanel.MouseDown += CardSelection_MouseDown;

            Image image = new Image {
                Source = getSmallCardImage(disk),
                Style = smallCardImageStyle
            };
            childPanel.Children.Add(image);
            
            StackPanel stackPanel = new StackPanel {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center
            };
            childPanel.Children.Add(stackPanel);

            Image arrow_right_image = new Image {
                Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Icons/arrow-right/arrow-right.scale-100.png")),
                HorizontalAlignment = HorizontalAlignment.Right,
                Width = 24,
                Margin = new Thickness(10, 10, 10, 10)
            };

            childPanel.Children.Add(arrow_right_image);

            TextBlock modelNameTextBlock = new TextBlock {
                Text = getCardProductName (disk),
                Foreground = new SolidColorBrush(Colors.White),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                FontFamily = fontFamily,
                FontSize = 15,
                Width = 235,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            stackPanel.Children.Add(modelNameTextBlock);

            TextBlock capacityTextBlock = new TextBlock {
                Text = getCapacityStringForCard(disk),
                Foreground = new SolidColorBrush(Colors.White),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = fontFamily,
                FontSize = 15,
            };

            stackPanel.Children.Add(capacityTextBlock);

            TextBlock firmwareVersionTextBlock = new TextBlock {
                Text = "Firmware: " + disk.firmwareVersion,
                Foreground = new SolidColorBrush(Colors.White),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = fontFamily,
                FontSize = 12,
            };

            stackPanel.Children.Add(firmwareVersionTextBlock);

            TextBlock updateAvailabilityTextBlock = new TextBlock {
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = fontFamily,
                FontSize = 12,
                Foreground = new SolidColorBrush(Colors.White),
            };

            stackPanel.Children.Add(updateAvailabilityTextBlock);

            // For compatible images the checks run latest, then incomplete, then upgrades, then
            // downgrades only; a disk with none of these flags set gets an empty status line.
            switch (disk.imageAvailability)
            {
                case FirmwareUpdateStatus.DiskNotSupported:
                    updateAvailabilityTextBlock.Text = "Card not supported";
                    updateAvailabilityTextBlock.Foreground = redColor;
                    break;

                case FirmwareUpdateStatus.NoCompatibleImagesFound:
                    updateAvailabilityTextBlock.Text = "No update available";
                    break;

                case FirmwareUpdateStatus.CompatibleImagesFound:
                    if (disk.latest)
                    {
                            updateAvailabilityTextBlock.Text = "Up-to-date";
                    }
                    else if (disk.incomplete)
                    {
                        updateAvailabilityTextBlock.Text = "Update incomplete";
                    }
                    else if (disk.upgrades && disk.downgrades)
                    {
                        updateAvailabilityTextBlock.Text = "Update available";                           
                    }
                    else if (disk.upgrades)
                    {
                        updateAvailabilityTextBlock.Text = "Update available";
                    }
                    else if (disk.downgrades)
                    {
                        updateAvailabilityTextBlock.Text = "No update available";
                    }
                    break;

                case FirmwareUpdateStatus.DiskInRomMode:
                    updateAvailabilityTextBlock.Text = "Card in ROM mode";
                    updateAvailabilityTextBlock.Foreground = redColor;
                    break;
            }
            
            return childPanel;
        }

        /// <summary>
        /// Stores the selection, refreshes the bound strings and images, and routes to the page
        /// matching the disk's status. DiskCountChange is cleared because the user has just chosen
        /// from the current list.
        /// </summary>
        private void SelectDisk(CFX_Disk? _disk)
        {
            Console.WriteLine("Card '" + _disk + "' selected");

            if(_disk == null) { ShowTab_DeviceList();  }
            
            disk = _disk.Value;

            SetCardStrings();
            SetCardImages();

            DiskCountChange = false;

            // An unlisted enum value throws; a compatible disk with none of latest, incomplete,
            // upgrades or downgrades set leaves the current page showing.
            switch (disk.Value.imageAvailability)
            {
                case FirmwareUpdateStatus.DiskNotSupported:
                    ShowTab_DiskNotSupported();
                    break;

                case FirmwareUpdateStatus.NoCompatibleImagesFound:
                    ShowTab_NoUpdateFound();
                    break;

                case FirmwareUpdateStatus.CompatibleImagesFound:
                    if (disk.Value.latest)
                    {
                        ShowTab_UpToDate();
                    }
                    else if (disk.Value.incomplete)
                    {
                        ShowTab_UpdateIncomplete();
                    }
                    else
                    {
                        if (disk.Value.upgrades && disk.Value.downgrades)
                        {
                            ShowTab_UpdateAvailable();
                        }
                        else if (disk.Value.upgrades)
                        {
                            ShowTab_UpdateAvailable();
                        }
                        else if (disk.Value.downgrades)
                        {
                            ShowTab_NoUpdateFound();
                        }
                    }
                    break;

                case FirmwareUpdateStatus.DiskInRomMode:
                    ShowTab_DiskInRomMode();
                    break;

                default:
                    throw new Exception("Invalid FirmwareUpdateStatus enum value");
            }
        }

        /// <summary>
        /// Requires disk to be non-null. The latest version is shown only when upgrades is set, so
        /// an up-to-date or downgrade-only disk shows an empty latest firmware.
        /// </summary>
        private void SetCardStrings()
        {
            CardProduct = getCardProductName(disk.Value);
            CardModel = disk.Value.modelName;
            CardCapacity = getCapacityStringForCard(disk.Value);
            CardCurrentFirmware = disk.Value.firmwareVersion;
            if (disk.Value.upgrades)
            {
                CardLatestFirmware = disk.Value.firmwareVersionLatest;
            }
            else
            {
                CardLatestFirmware = "";
            }
            }

        private void SetCardImages()
        {
            CardImageSmall = getSmallCardImage(disk.Value);
            CardImageLarge = getLargeCardImage(disk.Value);
        }

        private void CardSelection_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Looks up the clicked panel by its hash code; a sender whose hash is not in the
            // current lookup makes the indexer throw KeyNotFoundException.
            SelectDisk(cardSelectionLookup[sender.GetHashCode()]);
        }



        private void Button_CloseWnd_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                Application.Current.MainWindow.DragMove();
        }

        /// <summary>
        /// Confirms, rejects the start if devices changed since selection, then switches to the
        /// progress page, hides the close button and starts the updater thread and the progress
        /// worker. Requires a selected disk.
        /// </summary>
        private void ButtonClicked_PerformUpdate(object sender, RoutedEventArgs e)
        {
            bool destructive = false;
            Window confirmDialog;
            // The destructive dialog is used only when the query succeeds and reports a
            // destructive chain; a failed query falls back to the normal dialog.
            if (FwUpdater.updateChainIsDestructive(disk.Value.index, ref destructive) && destructive)
            {
                confirmDialog = new DestructiveFirmwareUpdateConfirmDialog(CardProduct) { Owner = this };
            }
            else
            {
                confirmDialog = new FirmwareUpdateConfirmDialog(CardProduct) { Owner = this };
            }

            bool? result = confirmDialog.ShowDialog();

            // Only an explicit false cancels; a null dialog result proceeds.
            if (result == false)
            {
                return;
            }

            // Checked after the dialog closes, so devices plugged in while it was open are caught
            // as well.
            if (DiskCountChange == true)
            {
                MessageBox.Show("Please don't disconnect/connect any USB devices before starting the update!",
                                "Warning"
                                );
                ShowTab(Page.CardSelectionDialogue);
                return;
            }

            ShowTab_UpdateInProgress();

            // Set before the thread starts, so disk count notifications raised by the update
            // itself are ignored from the beginning.
            UpdateInProgress = true;

            UpdateProgressBar.Value = 0;
            Button_CloseWnd.Visibility = Visibility.Hidden;
           
            UpdaterThread = new Thread(() =>
            {
                // The disk field is read when the thread runs, not when the lambda is created.
                FwUpdater.DoUpdate(disk.Value.index);
            });

            UpdaterThread.Start();

            // Runs alongside the updater and is stopped by CancelAsync in FirmwareUpdateFinished.
            fakeProgressWorker.RunWorkerAsync();
        }

        private delegate void NoArgDelegate();
        private delegate void FwUpdaterDelegate(FirmwareUpdater updater);

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link with the shell's default handler and marks the event handled so the
            // hyperlink does not navigate itself.
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private void Hyperlink_ShowLogFile(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // The log is looked for on the current user's desktop under a fixed file name.
            string fullPath = System.IO.Path.GetFullPath(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop)
                + @"\CFexpress Card Firmware Update Tool.log");

            if (System.IO.File.Exists(fullPath) == false)
            {
                Console.WriteLine("Log file not found");
                e.Handled = true;
                return;
            }

            // Explorer's /select switch opens the containing folder with the file highlighted; the
            // path is quoted because the file name contains spaces.
            string argument = "/select, \"" + fullPath + "\"";
            Process.Start("explorer.exe", argument);
            e.Handled = true;
        }

        private void ButtonClicked_ShowWelcome(object sender, RoutedEventArgs e)
        {
            ShowTab_Welcome();
        }

        private void ButtonClicked_ShowLearnWhy(object sender, MouseButtonEventArgs e)
        {
            ShowTab_LearnWhy();
        }

        private void ButtonClicked_ShowDeviceList(object sender, RoutedEventArgs e)
        {
            ShowTab_DeviceList();
        }


        /// <summary>
        /// Substring tests run in order and the first match wins; a model matching none is returned
        /// unchanged. In the first family, "MK2" is tested before "SE" and "SX", and the form
        /// factor is consulted only when no marker matched. getCardImageName repeats this
        /// structure, so a new model has to be added to both to keep name and image in step.
        /// </summary>
        private string getCardProductName(CFX_Disk disk)
        {
            // Card Product Name is either the prefix (AV PRO, AV PRO SE, RED PRO), or the full name of the card if itself is a full product name (e.g. SSD2GO PKT MK3)
            // For cards not based on these, we simply return the full product name

            string card_name;

            // The second branch's prefix inserts a word, so its model names never contain this
            // prefix and are not shadowed by this test.
            if (disk.modelName.Contains("AV PRO CFexpress"))
            {
                card_name = "AV PRO CFexpress";
                if (disk.modelName.Contains("MK2"))
                {
                    card_name += " B";
                    if (disk.modelName.Contains("XT"))
                    {
                        card_name += " XT";
                    }
                    card_name += " MK2";
                }
                else if (disk.modelName.Contains("SE")) {
                    card_name += " B SE";
                }
                else if (disk.modelName.Contains("SX"))
                {
                    card_name += " B SX";
                }
                else {
                    if (disk.formFactor == FormFactor.CFexpressTypeA)
                    {
                        if (disk.modelName.Contains("Type A"))
                        {
                            card_name += " A v4 MK2";
                        }
                        else
                        {
                            card_name += " A";
                        }
                    }
                    else
                    {
                        if (disk.modelName.Contains("XT"))
                        {
                            card_name += " XT";
                        }
                        card_name += " (MK1)";
                    }
                }
            }
            else if (disk.modelName.Contains("AV PRO SE CFexpress")) {
                card_name = "AV PRO SE CFexpress";
                if (disk.modelName.Contains("B 4.0 MK2"))
                {
                    card_name += " B v4 MK2";
                }

            }
            else if (disk.modelName.Contains("RED PRO CFexpress"))
            {
                card_name = "RED© PRO CFexpress";

                // EndsWith is exact, so any character after "v4", even a trailing space, prevents
                // the match.
                if (disk.modelName.EndsWith("v4"))
                {
                    card_name += " v4 Type B";
                }
            }
            else {
                card_name = disk.modelName;
            }

            return card_name;
        }

        /// <summary>
        /// Builds the resource folder and file stem used by getCardImage: a family stem, followed
        /// by the capacity unless the chosen branch discards it.
        /// </summary>
        private string getCardImageName(CFX_Disk disk)
        {
            string image_name = null;
            string capacityString = getCapacityStringForCard(disk);

            if (disk.formFactor == FormFactor.CFexpressTypeA)
            {
                image_name = "blank-cfexpress-type-a";
            }
            else
            {
                image_name = "blank-cfexpress-type-b";
            }


            // Lowercased and stripped of spaces to match the resource naming, so "512 GB" becomes
            // "512gb" and a stem s becomes "s-512gb"; this runs before the family checks, which
            // may discard it.
            capacityString = capacityString.Replace(" ", "").ToLower();

            if (disk.modelName.Contains("AV PRO CFexpress"))
            {
                image_name = "av-pro-cfexpress-";
                if (disk.modelName.Contains("MK2"))
                {
                    image_name += "b-";
                    if (disk.modelName.Contains("XT"))
                    {
                        image_name += "xt-";
                    }
                    image_name += "mk2";
                }
                else if (disk.modelName.Contains("SE"))
                {
                        image_name += "b-se";
                }
                else if (disk.modelName.Contains("SX"))
                {
                    image_name += "b-sx";
                }
                else
                {
                    if (disk.formFactor == FormFactor.CFexpressTypeA)
                    {
                        if (disk.modelName.Contains("Type A"))
                        {
                            image_name += "a-v4-mk2";
                        }
                        else
                        {
                            image_name += "a";
                        }
                    }
                    else
                    {
                        if (disk.modelName.Contains("XT"))
                        {
                            image_name += "xt-";
                        }
                        image_name += "mk1";
                    }
                }
            }
            else if (disk.modelName.Contains("AV PRO SE CFexpress"))
            {
                image_name = "av-pro-cfexpress-";
                // In this family the form factor decides the suffix, and the v4 MK2 marker applies
                // only to Type B.
                if (disk.formFactor == FormFactor.CFexpressTypeA)
                {
                    image_name += "a-se";
                }
                else {
                    image_name += "b-se";
                    if (disk.modelName.Contains("4.0 MK2"))
                    {
                        image_name += "-v4-mk2";
                    }
                }

            }
            else if (disk.modelName.Contains("RED PRO CFexpress"))
            {
                image_name = "red-pro-cfexpress";
                if (disk.modelName.EndsWith("v4"))
                {
                    image_name += "-v4";
                }
            }
            else if (disk.modelName.Contains("SSD2GO PKT MK3"))
            {
                image_name = "ssd2go-pkt-mk3";

                // That product has different Capacity labels than Jalledex CFexpress Cards, so we ignore the capacity String to make sure
                // a fallback image will be loaded if no actual blank image exists
                capacityString = null;
            }
            else
            {
                if (disk.formFactor == FormFactor.CFexpressTypeA)
                {
                    image_name = "unknown-cfexpress-type-a";
                }
                else
                {
                    image_name = "unknown-cfexpress-type-b";
                }
                // Unknown models use a generic image without capacity, so a single file per form
                // factor covers them.
                capacityString = null;
            }

            if (capacityString != null)
            {
                image_name = string.Format("{0}-{1}", image_name, capacityString);
            }
            else
            {
                image_name = string.Format("{0}", image_name);
            }

            // This is an exception for the Type A SE cards since our card actually has 3 product suffixe a, b and d (we had no time to fix this in our image processing)
            if (image_name == "av-pro-cfexpress-a-160gb")
            {
                // Only these two exact names are remapped to their "-se" forms; other capacities
                // of the same stem are untouched.
                image_name = "av-pro-cfexpress-a-se-160gb";
            }
            if (image_name == "av-pro-cfexpress-a-330gb")
            {
                image_name = "av-pro-cfexpress-a-se-330gb";
            }

            return image_name;
        }

        private BitmapImage getCardImage(CFX_Disk disk, bool small)
        {
            Uri base_uri = new Uri(@"pack://application:,,,/Resources/cards/");
            string image_name = getCardImageName(disk);
            string size_name;

            if (small)
            {
                // Size names match the pixel sizes in the resource file names; small serves the
                // list rows and CardImageSmall, large serves CardImageLarge.
                size_name = "65x81";
            }
            else
            {
                size_name = "189x236";
            }

            Uri uri = new Uri(base_uri, string.Format("{0}/{0}-{1}@1x.png", image_name, size_name));

            BitmapImage image;

            try
            {
                image = new BitmapImage(uri);
            }
            catch (System.IO.IOException)
            {
                image = null;
                Console.WriteLine("Card Image " + uri.AbsolutePath + " not found");
            }

            if (image == null)
            {
                if (disk.formFactor == FormFactor.CFexpressTypeA)
                {
                    image_name = "unknown-cfexpress-type-a";
                }
                else
                {
                    image_name = "unknown-cfexpress-type-b";
                }

                uri = new Uri(base_uri, string.Format("{0}/{0}-{1}@1x.png", image_name, size_name));
                try
                {
                    image = new BitmapImage(uri);
                }
                catch (System.IO.IOException)
                {
                    image = null;
                    Console.WriteLine("Card Image '" + uri.AbsolutePath + "' not found");
                }
            }


            return image;
        }

        private BitmapImage getSmallCardImage(CFX_Disk disk)
        {
            return getCardImage(disk, true);
        }

        private BitmapImage getLargeCardImage(CFX_Disk disk)
        {
            return getCardImage(disk, false);
        }

        /// <summary>
        /// Starts from the SI formatted size and overrides only two "1 TB" cases. Any model
        /// containing "XT", in any family, that formats as "1 TB" is labelled "1320 GB". For models
        /// with the third prefix in getCardProductName, 1,300,000,000,000 bytes gives 1300 by
        /// integer division, above 1024, so "1.3 TB", while 1,000,000,000,000 bytes gives 1000 and
        /// keeps "1 TB".
        /// </summary>
        private string getCapacityStringForCard(CFX_Disk disk)
        {
            string capacityString = Utils.SIFormattedSize(disk.capacityBytes);
            string capacityOverride = null;

            // For cards that have a different actual capacity than the SI formatted capacity due to the card being expressed in 1024 instead of 1000 as factor
            if ((disk.modelName.Contains("XT")))   // All AV Pro CFexpress XT cards
            {
                if (capacityString == "1 TB")
                {
                    capacityOverride = "1320 GB";
                }
                else
                {
                    capacityOverride = capacityString;
                }
            }
            else if (disk.modelName.Contains("RED PRO CFexpress"))
            {
                if ( (capacityString == "1 TB") && (disk.capacityBytes/1000000000 > 1024) )
                {
                    capacityOverride = "1.3 TB";
                }
                else
                {
                    capacityOverride = capacityString;
                }
            }
            else {
                capacityOverride = capacityString;
            }

            return capacityOverride;

        }
    }
}

/*
 * Main window that lists docked dosimeters and routes user actions on them either to the selected
 * tab's screen or to DosimeterManager. The constructor wires the window's lifetime events and
 * tries to create a Squirrel update manager. It then starts an update check that may prompt for an
 * update and install it; closing the window cancels that check and disposes the dosimeter and
 * update managers. The list is filled from the dock's first non-empty list event and refilled on
 * rescan, and the shared dosimeters field feeds the all-device actions. Device actions follow one
 * pattern: confirm in a modal dialog, run the async device call behind a progress dialog or
 * IsSuccess flag, and turn a TimeoutException into a timeout dialog plus rescan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pelmeDex.Dialogs;
using Squirrel;

namespace pelmeDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by UpdateCheck to whether any release is pending; stays false when the check fails
        /// or has not finished.
        /// </summary>
        public bool UpdateAvailable { get; set; }
        /// <summary>
        /// Current device list bound to DosimeterListBox; replaced wholesale by the initial list
        /// event and by Rescan, and iterated by the all-device handlers.
        /// </summary>
        private List<DosimeterIdentifier> dosimeters = new List<DosimeterIdentifier>();
        /// <summary>
        /// Cancelled when the window starts closing; only the update check observes its token.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public MainWindow()
        {
            // Set before InitializeComponent so the bindings created from the XAML resolve against
            // this window's own properties.
            DataContext = this;
            InitializeComponent();
            // Gives AllHamburger the window's name scope, so names looked up from it resolve
            // against elements declared in the window.
            AllHamburger.SetValue(NameScope.NameScopeProperty, NameScope.GetNameScope(this));

            Title = "DataTrac dB " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

            // Subscribed before any list arrives; the handler unsubscribes itself once a non-empty
            // list comes in.
            DosimeterManager.Instance.Dock.DosimeterListUpdated += OnInitialDosimeterListRetrieved;

            Loaded += (a, b) =>
            {
                HistoryManager.Instance.Load();
                // Selection handlers are attached only after Loaded and the history load, so
                // selection changes before then are not forwarded to any screen.
                DosimeterListBox.SelectionChanged += DosimeterListBox_SelectionChanged;
                MainTabControl.SelectionChanged += TabControl_SelectionChanged;
            };

            Closing += (a, b) =>
            {
                // Stops a pending update check before it reaches the prompt; the
                // OperationCanceledException this raises inside the check is swallowed there.
                cancellationTokenSource.Cancel();
            };

            Closed += (a, b) => {
                DosimeterManager.Instance.Dispose();
                // The field is null if creation failed or a finished update already disposed it.
                if (UpdateManager != null)
                {
                    UpdateManager.Dispose();
                    UpdateManager = null;
                }
            };

            // Any failure leaves UpdateManager null; the update check then throws on it and only
            // logs the exception.
            try  {
                UpdateManager = new UpdateManager(Properties.Settings.Default.UpdateCheckPath);
            } catch (Exception) {}

            // Not awaited: the check keeps running after the constructor returns, and it catches
            // its own exceptions.
            UpdateCheck(cancellationTokenSource.Token);
        }

        /// <summary>
        /// Shared by the update check, the prompt and the Closed handler; null when construction
        /// failed, after an update, or after the window closes.
        /// </summary>
        public UpdateManager UpdateManager;
        /// <summary>
        /// Filled by UpdateCheck and read by UpdatePrompt, which needs it set first; otherwise the
        /// prompt's exception is caught and logged.
        /// </summary>
        UpdateInfo updateInfo;

        public async Task UpdatePrompt()
        {
            try 
            {
                var mDialog = new MessageDialog
                {
                    Message = string.Format("A new version of DataTrac dB is available. Would you like to install and update to DataTrac dB {0} now?\n\nYou are currently using DataTrac dB {1}", updateInfo.FutureReleaseEntry.Version, Assembly.GetExecutingAssembly().GetName().Version.ToString(3)),
                    Title = "DataTrac dB Update",
                    Owner = this,
                };
                // Modal, so the code below runs only after the user has answered.
                mDialog.ShowDialog();
                if (mDialog.DialogResult == true)
                {
                    // Shown modeless so the awaits below can run while it displays the shared
                    // progress object.
                    var progress = new SquirrelUpdateProgress { Percent = 0 };
                    var pDialog = new ProgressDialog { Progress = progress, Message = "Updating DataTrac dB", Title = "Updating DataTrac dB", Owner = this };
                    pDialog.Show();

                    // Each phase fills half the bar: a download report of 60 shows 30, and an
                    // apply report of 60 shows 80.
                    await UpdateManager.DownloadReleases(updateInfo.ReleasesToApply, x => progress.Percent = (x / 2));
                    await UpdateManager.ApplyReleases(updateInfo, x => progress.Percent = (x / 2) + 50);
                    await UpdateManager.CreateUninstallerRegistryEntry();

                    // The manager is disposed and the field cleared before the restart, so the
                    // Closed handler finds nothing left to dispose.
                    UpdateManager.Dispose();
                    UpdateManager = null;

                    UpdateManager.RestartApp();
                }
            } catch (Exception e)
            {
                Console.WriteLine("Update exception: {0}", e.Message);
            }
        }

        private async Task UpdateCheck(CancellationToken token)
        {
            try
            {
                Console.WriteLine("Checking for update");
                // Any exception here, including one from a null UpdateManager, lands in the
                // general catch and is only logged.
                updateInfo = await UpdateManager.CheckForUpdate(false);
                Console.WriteLine("Update check complete");

                UpdateAvailable = updateInfo.ReleasesToApply.Count > 0;

                // Checked after UpdateAvailable is set, so a window that is closing still records
                // the result but shows no prompt.
                token.ThrowIfCancellationRequested();
                
                if (updateInfo.ReleasesToApply.Count > 0)
                {
                    await UpdatePrompt();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                Console.WriteLine("Update exception: {0}", e.Message);
            }
        }

        private void OnInitialDosimeterListRetrieved(List<DosimeterIdentifier> dosimeters)
        {
            // Empty lists are ignored and the subscription is kept, so the first non-empty list is
            // the one that fills the window.
            if (dosimeters.Count > 0)
            {
                DosimeterManager.Instance.Dock.DosimeterListUpdated -= OnInitialDosimeterListRetrieved;
                // The ListBox belongs to the UI thread, so the list is stored and bound through
                // the dispatcher.
                this.Dispatcher.Invoke(() => {
                    this.dosimeters = dosimeters;
                    this.DosimeterListBox.ItemsSource = dosimeters;
                });
            }
        }

        public async void UpdateFirmware_Click(object sender, RoutedEventArgs e) {

            // The menu item's DataContext is the dosimeter row its menu was opened from.
            var item = (DosimeterIdentifier)((MenuItem)sender).DataContext;

            var mfu = new MainFirmwareUpdate(item);

            // GetVersion starts reading the device version now; UpdateFirmware awaits it and shows
            // it beside the version stored in settings.
            await UpdateFirmware(mfu.GetVersion(), Properties.Settings.Default.FirmwareVersion, "/dosimeter.skcn", mfu.Apply);
        }

        public async void UpdateBleFirmware_Click(object sender, RoutedEventArgs e) {

            var item = (DosimeterIdentifier)((MenuItem)sender).DataContext;

            var bfu = new BleFirmwareUpdate(item);

            await UpdateFirmware(bfu.GetVersion(), Properties.Settings.Default.BLEFirmwareVersion, "/bluetooth.bin", bfu.Apply);
        }

        /// <summary>
        /// Shared flow for both firmware kinds: await the device version, confirm against the
        /// settings version, then stream the packaged image into apply. A modal progress dialog
        /// stays open until the task's continuation closes it.
        /// </summary>
        private async Task UpdateFirmware(Task<string> version, string availableVersion, string image, Func<Stream, UpdateProgress, Task> apply) {

            string ver;
            try
            {
                // Cancellation returns without a message; a timeout shows the timeout dialog,
                // which also rescans.
                ver = await version;
            }
            catch (OperationCanceledException) { return; }
            catch (TimeoutException)
            {
                TimeoutDialog();
                return;
            }

            var yesNo = new MessageDialog {
                Owner = this,
                Title = "Update Firmware?",
                Message = string.Format("Device firmware: {0}\n\nAvailable firmware: {1}\n\nContinue?", ver, availableVersion),
            };

            if (yesNo.ShowDialog() != true) return;

            var progress = new UpdateProgress { Percent = 0 };

            // The image path is a relative URI to a file packaged as application content.
            var fwStream = Application.GetContentStream(new Uri(image, UriKind.Relative)).Stream;

            // The update is already running before the dialog opens; the dialog only displays the
            // shared progress.
            var updTask = apply(fwStream, progress);

            var progDialog = new ProgressDialog
            {
                Title = "Firmware Update",
                Message = "Updating device firmware",
                Progress = progress,
                Owner = this
            };

            // The continuation closes the dialog whether or not the task faulted, going through
            // the dispatcher because it can run off the UI thread; faults are only written to the
            // console.
            var cont = updTask.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        progDialog.Close();
                    });
                    foreach ( var ex in t.Exception.InnerExceptions) {
                        Console.WriteLine(ex);
                    }
                    return;
                }
                this.Dispatcher.Invoke(() =>
                {
                    progDialog.Close();
                });
            });

            // Execution waits here in the dialog's modal loop until the continuation closes it.
            progDialog.ShowDialog();

            await cont;

            var dialog = new MessageDialog();
            dialog.Owner = this;
            dialog.ShowCancel = false;
            // The outcome comes from the status that apply set on progress, not from whether the
            // task faulted.
            if (progress.Status == UpdateStatus.Success)
            {
                dialog.Title = "Update Complete";
                dialog.Message = "Firmware update successful.";
            }
            else
            {
                dialog.Title = "Update Failed";
                dialog.Message = "Firmware update failed.";
                dialog.TextColor = Brushes.DarkRed;
            }
            dialog.ShowDialog();
        }

        private void DosimeterListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Console.WriteLine("Selection changed");
            DosimeterIdentifier item = null;
            // A cleared selection leaves AddedItems empty, so the screen gets null; otherwise only
            // the first added item is sent. The selected tab's Content must implement IScreen or
            // the cast throws.
            if (e.AddedItems.Count > 0)
                item = e.AddedItems[0] as DosimeterIdentifier;
            ((IScreen)((TabItem)MainTabControl.SelectedItem).Content).SelectDosimeter(item);
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so changes from selectors inside the
            // tabs arrive here too; only those raised by a TabControl re-send the current
            // dosimeter to the newly shown screen.
            if (e.Source is TabControl)
                ((IScreen)((TabItem)MainTabControl.SelectedItem).Content).SelectDosimeter((DosimeterIdentifier)DosimeterListBox.SelectedItem);
        }

        private void Rescan()
        {
            dosimeters = DosimeterManager.Instance.Dock.GetDosimeters();
            // Clearing the selection raises SelectionChanged with nothing added, so the current
            // screen is told that no dosimeter is selected.
            DosimeterListBox.SelectedIndex = -1;
            DosimeterListBox.ItemsSource = dosimeters;
            if (dosimeters.Count == 0)
            {
                // Removing and then adding keeps exactly one subscription whether or not the
                // handler was still attached, so an empty rescan waits for the next non-empty list
                // event.
                DosimeterManager.Instance.Dock.DosimeterListUpdated -= OnInitialDosimeterListRetrieved;
                DosimeterManager.Instance.Dock.DosimeterListUpdated += OnInitialDosimeterListRetrieved;
            }
        }

        private void Rescan_Click(object sender, RoutedEventArgs e)
        {
            Rescan();
        }

        public void TimeoutDialog()
        {
            var md = new MessageDialog
            {
                Owner = this,
                ShowCancel = false,
                Title = "Timed out",
                Message = "The connection to the dosimeter timed out."
            };
            md.ShowDialog();
            // Every timeout ends in a rescan, which refreshes the device list after the user
            // closes the dialog.
            Rescan();
        }

        private void Hamburger_Click(object sender, RoutedEventArgs e)
        {
            // The sender is the toggle button that owns the menu; checking it opens the menu
            // placed against that button.
            var b = (System.Windows.Controls.Primitives.ToggleButton)sender;
            b.ContextMenu.PlacementTarget = b;
            if (b.IsChecked == true)
            {
                b.ContextMenu.IsOpen = true;
            }
            // Declared before assignment so the lambda can unsubscribe itself; this one-shot
            // handler unchecks the button when the menu closes.
            RoutedEventHandler closed = null;
            closed = (o, ee) =>
            {
                b.IsChecked = false;
                b.ContextMenu.Closed -= closed;
            };
            b.ContextMenu.Closed += closed;
        }

        /// <summary>
        /// Combine, bound to the window, is worked out again each time the menu opens, by a click
        /// or a right click.
        /// </summary>
        private void HistoryMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Every item must be a MenuItem or the foreach cast throws; items with no IsEnabled
            // binding give null and are skipped.
            foreach (MenuItem item in ((ContextMenu)sender).Items)
                item.GetBindingExpression(MenuItem.IsEnabledProperty)?.UpdateTarget();
        }

        private void Action_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the list row it sits in; the current tab's screen
            // decides what the action does.
            DosimeterIdentifier item = (DosimeterIdentifier)((Button)sender).DataContext;
            Console.WriteLine("{0} action", item.Name);
            ((IScreen)((TabItem)MainTabControl.SelectedItem).Content).ActionClick(item);
        }

        /// <summary>
        /// Passes the whole current list, which is whatever the last rescan or initial list event
        /// stored.
        /// </summary>
        private void AllAction_Click(object sender, RoutedEventArgs e)
        {
            ((IScreen)((TabItem)MainTabControl.SelectedItem).Content).AllActionClick(dosimeters);
        }

        private async void EditName_Click(object sender, RoutedEventArgs e)
        {
            var item = (MenuItem)sender;
            DosimeterIdentifier id = (DosimeterIdentifier)item.DataContext;
            var dlg = new DeviceNameDialog
            {
                Owner = this,
                Title = "Device Name",
                NewName = id.Name
            };
            if (dlg.ShowDialog() == true)
            {
                // IsSuccess stays false unless the rename finishes; a cancellation leaves it false
                // with no message.
                id.IsSuccess = false;
                try
                {
                    await DosimeterManager.Instance.Rename(id, dlg.NewName);
                    id.IsSuccess = true;
                }
                catch (OperationCanceledException) { }
                catch (TimeoutException)
                {
                    TimeoutDialog();
                }
            }
        }

        private async void ClearAllHistory_Click(object sender, RoutedEventArgs e)
        {
            var md = new MessageDialog
            {
                Owner = this,
                Title = "Clear History?",
                Message = "Permanently delete all history currently on all devices?"
            };
            if (md.ShowDialog() == true)
            {
                // Devices are erased one at a time, each behind its own modal progress dialog
                // closed by its task's continuation. A faulted erase is only logged and the loop
                // moves on, and the completion message follows either way.
                foreach (var id in dosimeters)
                {
                    // The erase starts before its dialog opens; the dialog just shows an
                    // indeterminate bar until the erase finishes.
                    var task = DosimeterManager.Instance.EraseHistory(id);

                    var progDialog = new ProgressDialog { Message = "Erasing History (" + id.Name + ")", Title = "Erasing History", Owner = this };

                    progDialog.ProgressBar.IsIndeterminate = true;

                    var cont = task.ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                progDialog.Close();
                            });
                            foreach (var ex in t.Exception.InnerExceptions)
                            {
                                Console.WriteLine(ex);
                            }
                            return;
                        }
                        this.Dispatcher.Invoke(() =>
                        {
                            progDialog.Close();
                        });
                    });

                    progDialog.ShowDialog();

                    await cont;
                }
                var d = new MessageDialog
                {
                    Owner = this,
                    ShowCancel = false,
                    Title = "All History Complete",
                    Message = "All history cleared."
                };
                d.ShowDialog();
            }
        }

        private async void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            var item = (MenuItem)sender;
            DosimeterIdentifier id = (DosimeterIdentifier)item.DataContext;
            var md = new MessageDialog
            {
                Owner = this,
                Title = "Clear History?",
                Message = "Permanently delete all history currently on the device?"
            };
            if (md.ShowDialog() == true)
            {
                // Same pattern as clearing all devices, applied only to the row the menu was
                // opened from.
                var task = DosimeterManager.Instance.EraseHistory(id);

                var progDialog = new ProgressDialog { Message = "Erasing History", Title = "Erasing History", Owner = this };

                progDialog.ProgressBar.IsIndeterminate = true;

                var cont = task.ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            progDialog.Close();
                        });
                        foreach (var ex in t.Exception.InnerExceptions)
                        {
                            Console.WriteLine(ex);
                        }
                        return;
                    }
                    this.Dispatcher.Invoke(() =>
                    {
                        progDialog.Close();
                    });
                });

                progDialog.ShowDialog();
                
                await cont;

                var d = new MessageDialog
                {
                    Owner = this,
                    ShowCancel = false,
                    Title = "Clear History Complete",
                    Message = "Device history cleared."
                };
                d.ShowDialog();
            }
        }

        private async void SetAllDateTime_Click(object sender, RoutedEventArgs e)
        {
            // With no device there are no formats to read and nothing to set.
            if (dosimeters.Count == 0) return;
            var dlg = new DateTimeDialog();
            dlg.Owner = this;
            // Formats are read from the first device only and offered as the starting values for
            // every device.
            try
            {
                (dlg.TimeFormat, dlg.DateFormat) = await DosimeterManager.Instance.GetDateTime(dosimeters[0]);
                if (dlg.ShowDialog()==true)
                {
                    // All flags are reset first, so if a timeout stops the loop, finished devices
                    // show true and the rest stay false.
                    foreach (var id in dosimeters)
                    {
                        id.IsSuccess = false;
                    }
                    // Devices are set one after another; a timeout on one skips the remaining
                    // devices and shows the timeout dialog.
                    foreach (var dosimeter in dosimeters)
                    {
                        await DosimeterManager.Instance.SetDateTime(dosimeter, dlg.TimeFormat, dlg.DateFormat);
                        dosimeter.IsSuccess = true;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (TimeoutException)
            {
                TimeoutDialog();
            }
        }

        private async void SetDateTime_Click(object sender, RoutedEventArgs e)
        {
            var item = (MenuItem)sender;
            DosimeterIdentifier id = (DosimeterIdentifier)item.DataContext;
            var dlg = new DateTimeDialog();
            dlg.Owner = this;
            // The dialog is prefilled with the formats currently read from this device.
            try
            {
                (dlg.TimeFormat, dlg.DateFormat) = await DosimeterManager.Instance.GetDateTime(id);
                if (dlg.ShowDialog()==true)
                {
                    id.IsSuccess = false;
                    await DosimeterManager.Instance.SetDateTime(id, dlg.TimeFormat, dlg.DateFormat);
                    id.IsSuccess = true;
                }
            }
            catch (OperationCanceledException) { }
            catch (TimeoutException)
            {
                TimeoutDialog();
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // The history menu commands are all carried out by the HistoryScreen element.
            HistoryScreen.Import();
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            HistoryScreen.ExportSelected();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            HistoryScreen.DeleteSelected();
        }

        private void Combine_Click(object sender, RoutedEventArgs e)
        {
            HistoryScreen.CombineSelected();
        }
    }
}

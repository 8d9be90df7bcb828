/*
 * Screen that loads a dosimeter's settings into DataContext and writes them back to one dosimeter
 * or to all through DosimeterManager.Instance, with the same IsSuccess, cancellation and timeout
 * handling as the schedule screen. SelectDosimeter clears DataContext first and notifies the
 * action button properties, so saving is possible only once a fetch has succeeded. The
 * single-device save also refuses to run while the settings report a value for
 * "AutoRecordThreshold". Virtual dosimeter rows are edited through a modal
 * VirtualDosimeterSettingsWindow working on a copy.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using NuGet;

namespace pelmeDex
{
    public partial class SetupScreen : UserControl, IScreen, INotifyPropertyChanged
    {
        public string ActionButtonLabel => "Save Setup to this device";

        public Visibility ActionButtonVisibility => this.DataContext != null ? Visibility.Visible : Visibility.Hidden;

        public string AllActionLabel => "Save Setup to All";

        public bool AllActionEnabled => this.DataContext != null;

        public SetupScreen()
        {
            this.InitializeComponent();

            this.DataContext = null;
        }
        public async void ActionClick(DosimeterIdentifier id)
        {
            // DataContext must hold DosimeterSettings here, since the as-cast otherwise yields
            // null and the indexer call throws. The save goes ahead only when the indexer returns
            // an empty result. AllActionClick has no such check.
            if (!((this.DataContext as DosimeterSettings)["AutoRecordThreshold"]).IsEmpty())
            {
                return;
            }
            try
            {
                id.IsSuccess = false;

                await DosimeterManager.Instance.SetSettings(id, (DosimeterSettings)this.DataContext);

                id.IsSuccess = true;
            }
            catch (OperationCanceledException) { }
            catch (TimeoutException)
            {
                (Window.GetWindow(this) as MainWindow).TimeoutDialog();
            }
        }

        public async void AllActionClick(System.Collections.Generic.List<DosimeterIdentifier> dosimeters)
        {
            try
            {
                foreach (var i in dosimeters)
                {
                    i.IsSuccess = false;
                }

                foreach (var d in dosimeters)
                {
                    // The same DosimeterSettings object is sent to every dosimeter in turn.
                    await DosimeterManager.Instance.SetSettings(d, (DosimeterSettings)this.DataContext);

                    d.IsSuccess = true;
                }
            }
            catch (OperationCanceledException) { }
            catch (TimeoutException)
            {
                (Window.GetWindow(this) as MainWindow).TimeoutDialog();
            }
        }

        public async void SelectDosimeter(DosimeterIdentifier id)
        {
            // Cleared first so stale settings from the previous selection can't be saved during
            // the fetch.
            this.DataContext = null;
            OnPropertyChanged("ActionButtonVisibility");
            OnPropertyChanged("AllActionEnabled");

            if (id != null)
            {
                try
                {
                    var s = await DosimeterManager.Instance.GetSettings(id);
                    this.DataContext = s;
                    OnPropertyChanged("ActionButtonVisibility");
                    OnPropertyChanged("AllActionEnabled");
                }
                catch (OperationCanceledException) { }
                catch (TimeoutException)
                {
                    (Window.GetWindow(this) as MainWindow).TimeoutDialog();
                }
            }
        }

        /// <summary>
        /// sender must be a Button whose DataContext is the VirtualDosimeter it sits on, or the
        /// casts throw.
        /// </summary>
        private void EditVirtualDosimeter_Click(object sender, RoutedEventArgs e)
        {
            // The window edits a copy, taken back only on OK.
            var v = (VirtualDosimeter)((Button)sender).DataContext;
            // The copy is built through the constructor, so edits in the dialog and their
            // PropertyChanged events stay off the bound original until accepted.
            var copy = new VirtualDosimeter(v.Name, v.RMS, v.Response, v.Threshold, v.UpperLimit, v.Exchange, v.CriterionLevel, v.Leq);
            var dlg = new VirtualDosimeterSettingsWindow { Owner = Window.GetWindow(this), VirtualDosimeter = copy };
            // ShowDialog returns a nullable bool, and only true, set by Accept_Click once every
            // check passes, copies the values back. Each property set on v raises PropertyChanged,
            // so bindings refresh.
            if (dlg.ShowDialog() == true)
            {
                (v.RMS, v.Response, v.Threshold, v.UpperLimit, v.Exchange, v.CriterionLevel, v.Leq, v.Name) =
                    (copy.RMS, copy.Response, copy.Threshold, copy.UpperLimit, copy.Exchange, copy.CriterionLevel, copy.Leq, copy.Name);
            }
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;

    }
}

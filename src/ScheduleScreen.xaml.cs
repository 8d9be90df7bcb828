/*
 * Screen that loads a dosimeter's schedule into DataContext and writes it back to one dosimeter or
 * to all of them through DosimeterManager.Instance. SelectDosimeter has to run first. Until its
 * fetch completes, DataContext is null, the action button is hidden and the all-action is
 * disabled. Each write clears the target's IsSuccess and sets it again only after SetSchedule
 * returns. A cancellation is swallowed, and a timeout opens the owning MainWindow's timeout
 * dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace pelmeDex
{
    public partial class ScheduleScreen : UserControl, IScreen, System.ComponentModel.INotifyPropertyChanged
    {
        public string ActionButtonLabel => "Save Schedule to this device";

        /// <summary>
        /// Both values are computed from DataContext, so bindings see a change only when
        /// SelectDosimeter raises PropertyChanged for them by name.
        /// </summary>
        public Visibility ActionButtonVisibility => this.DataContext != null ? Visibility.Visible : Visibility.Hidden;

        public string AllActionLabel => "Save Schedule to All";

        public bool AllActionEnabled => this.DataContext != null;

        public ScheduleScreen()
        {
            this.InitializeComponent();

            // Starting with no schedule keeps the action controls hidden and disabled until a
            // dosimeter is selected.
            this.DataContext = null;
        }

        public async void ActionClick(DosimeterIdentifier id)
        {
            try
            {
                id.IsSuccess = false;

                await DosimeterManager.Instance.SetSchedule(id, (DosimeterSchedule)this.DataContext);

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

                // Dosimeters are written one at a time in list order. A timeout or cancellation
                // ends the loop, so later dosimeters keep IsSuccess false.
                foreach (var d in dosimeters)
                {
                    await DosimeterManager.Instance.SetSchedule(d, (DosimeterSchedule)this.DataContext);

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
            // Cleared before the fetch so the previous dosimeter's schedule can't be saved while
            // the new one loads. A null id leaves it cleared.
            this.DataContext = null;
            OnPropertyChanged("ActionButtonVisibility");
            OnPropertyChanged("AllActionEnabled");

            if (id != null)
            {
                try
                {
                    var s = await DosimeterManager.Instance.GetSchedule(id);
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
        /// The name must match the property exactly, because bindings look it up by string.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}

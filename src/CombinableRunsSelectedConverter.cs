/*
 * Decides whether the history runs selected on the main window may be combined. It returns true
 * only when editing is enabled, at least two runs are selected, every selected run's log loads and
 * is complete, all runs share one serial number, and their virtual-dosimeter settings match. Any
 * value other than a MainWindow yields DependencyProperty.UnsetValue, so the binding falls back to
 * its own default, and ConvertBack throws, so it works one way only.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace pelmeDex
{
    public class CombinableRunsSelectedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is MainWindow mainWindow)
            {
                if (!mainWindow.HistoryScreen.EditingEnabled)
                {
                    return false;
                }

                var selectedEntries = mainWindow.HistoryScreen.RunDataGrid.SelectedItems.Cast<HistoryEntry>().ToList();

                if (selectedEntries.Count < 2)
                {
                    return false;
                }

                // Each selected entry's log is loaded here, and a null log counts as incomplete,
                // so a single run whose log can't be loaded blocks combining.
                if (selectedEntries.Select(entry =>
                {
                    var log = HistoryManager.Instance.LoadLog(entry);

                    if(log != null)
                    {
                        return log.IsComplete;
                    }
                    else
                    {
                        return false;
                    }
                    
                }).Contains(false))
                {
                    return false;
                }

                if (selectedEntries.Select(x => x.SerialNumber).Distinct().Count() > 1)
                {
                    return false;
                }

                // The settings comparer groups entries whose ordered settings lists are equal;
                // more than one group means at least one run was recorded with different settings.
                if (selectedEntries.Distinct(new HistoryEntrySettingsComparerer()).Count() > 1)
                {
                    return false;
                }

                return true;
            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

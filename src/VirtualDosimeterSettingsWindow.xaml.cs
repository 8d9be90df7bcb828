/*
 * Modal dialog that binds to a VirtualDosimeter and closes with a true result only when all four
 * validated fields report no error. The caller must set VirtualDosimeter, because the constructor
 * binds the still-null field.
 */
using System.Windows;

using NuGet;

namespace pelmeDex
{
    public partial class VirtualDosimeterSettingsWindow : Window
    {
        private VirtualDosimeter virtualDosimeter;

        public VirtualDosimeter VirtualDosimeter
        {
            get { return virtualDosimeter; }
            set 
            { 
                virtualDosimeter = value;
                this.DataContext = virtualDosimeter;
            }
        }

        public VirtualDosimeterSettingsWindow()
        {
            InitializeComponent();

            this.DataContext = VirtualDosimeter;
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true closes the window. If any check fails, nothing happens
            // and the dialog stays open.
            if (virtualDosimeter["Threshold"].IsEmpty()
             && virtualDosimeter["UpperLimit"].IsEmpty()
             && virtualDosimeter["Exchange"].IsEmpty()
             && virtualDosimeter["CriterionLevel"].IsEmpty())
            {
                this.DialogResult = true;
            }
        }
    }
}

/*
 * Code-behind for a resource dictionary with a custom window template. Its caption buttons close,
 * maximize or restore, or minimize the Window they are templated into. A static property reports
 * the resize border thickness, adding to every side the value GetSystemMetrics returns for index
 * 92.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace pelmeDex
{
    public partial class WindowStyle : ResourceDictionary
    {
        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int nIndex);

        public static Thickness TrueWindowResizeBorderThickness
        {
            get
            {
                // The metric is added to all four sides; for example, a base of 4 and a metric of
                // 4 gives 8 on each side.
                var bonusBorder = GetSystemMetrics(92);
                Thickness t = SystemParameters.WindowResizeBorderThickness;

                t.Left   += bonusBorder;
                t.Right  += bonusBorder;
                t.Top    += bonusBorder;
                t.Bottom += bonusBorder;

                return t;
            }
        }

        public WindowStyle()
        {
            InitializeComponent();
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            var windowButton = (FrameworkElement)sender;
            // The button must sit directly in the Window's control template so that
            // TemplatedParent is the Window; otherwise this cast or the Close call throws.
            var window = (Window)windowButton.TemplatedParent;
            window.Close();
        }

        private void MaximizeRestoreClick(object sender, RoutedEventArgs e)
        {
            var windowButton = (FrameworkElement)sender;
            var window = (Window)windowButton.TemplatedParent;

            // Any state other than Normal, Minimized included, goes back to Normal.
            if (window.WindowState == WindowState.Normal)
            {
                window.WindowState = WindowState.Maximized;
            }
            else
            {
                window.WindowState = WindowState.Normal;
            }
        }

        private void MinimizeClick(object sender, RoutedEventArgs e)
        {
            var windowButton = (FrameworkElement)sender;
            var window = (Window)windowButton.TemplatedParent;
            window.WindowState = WindowState.Minimized;
        }
    }
}

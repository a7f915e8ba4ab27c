/*
 * Code-behind for the splitting view: it keeps the record-count column shown, opens hyperlinks in
 * the system's default handler, and lets a close button shut the application's main window.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace PstSplit.Views
{
    /// <summary>
    /// Interaction logic for SplittingView.xaml
    /// </summary>
    public partial class SplittingView : UserControl
    {
        public SplittingView()
        {
            InitializeComponent();
            // Both handlers re-run the column update, so the column is shown again whenever the
            // view gets new data or is loaded.
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
        }

        private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            UpdateColumnVisibility();
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateColumnVisibility();
        }

        private void UpdateColumnVisibility()
        {
            RecordCountColumn.Visibility = System.Windows.Visibility.Visible;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the link's absolute URI with its default
                // program; any launch error is caught and the click does nothing more.
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Closes the main window rather than only this control's host.
            System.Windows.Application.Current.MainWindow.Close();
        }
    }
}

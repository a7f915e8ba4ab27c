/*
 * Fills the about window from CToolDetails and opens its hyperlinks in the default browser; the
 * button closes the window.
 */
using PstSplit.ToolDetails;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace PstSplit.Views
{
    /// <summary>
    /// Interaction logic for aboutus.xaml
    /// </summary>
    public partial class aboutus : Window
    {
        public aboutus()
        {
            InitializeComponent();
            Title = CToolDetails.ToolTile;
            ToolName.Text = CToolDetails.ToolName + " v1.0.0.1";
            // new Uri throws if HomeLink is not a valid absolute URI, which would stop the window
            // from being constructed.
            Uri url = new Uri(CToolDetails.HomeLink);
            websiteLink.NavigateUri = url;
            tbWebsiteLink.Text = CToolDetails.HomeLink;
            salesLink.Text = CToolDetails.SalesLink;
            supportLink.Text = CToolDetails.SupportLink;
            copyright.Text = CToolDetails.Copyright;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            // Marking the event handled stops WPF from also trying to navigate after the shell has
            // opened the link.
            e.Handled = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

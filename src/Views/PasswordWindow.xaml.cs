/*
 * Modal prompt that shows a file name and collects a password; the caller reads Password after the
 * dialog returns true, and it stays empty if the user cancels.
 */
using System.Windows;

namespace PstSplit.Views
{
    /// <summary>
    /// Interaction logic for PasswordWindow.xaml
    /// </summary>
    public partial class PasswordWindow : Window
    {
        public string Password { get; private set; } = string.Empty;

        public PasswordWindow(string fileName)
        {
            InitializeComponent();
            // Ties the dialog to the main window so it stays above it.
            this.Owner = Application.Current.MainWindow;
            FileNameText.Text = fileName;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Password = PstPasswordBox.Password;
            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}

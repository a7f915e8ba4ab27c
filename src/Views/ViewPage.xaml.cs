/*
 * Restricts input on the page: date pickers accept only Tab, and text boxes accept only typed
 * characters that are digits, commas or hyphens.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;

namespace PstSplit.Views
{
    /// <summary>
    /// Interaction logic for ViewPage.xaml
    /// </summary>
    public partial class ViewPage : UserControl
    {
        private static readonly Regex _regex = new Regex("^[0-9,-]+$"); // القبول للأرقام والفاصلات والشرطات

        public ViewPage()
        {
            InitializeComponent();
        }

        private void DatePicker_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Tab)
            {
                // Every other key is swallowed, so the date can't be typed and Tab still moves
                // focus.
                e.Handled = true;
            }
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk is checked on its own, so "5" or "-" passes and "a" is blocked.
            e.Handled = !_regex.IsMatch(e.Text);
        }
    }
}

using PstSplit.ToolDetails;
using System.Windows;

namespace PstSplit
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}

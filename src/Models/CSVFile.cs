/*
 * Holds one listed input file. Only IsSelected raises PropertyChanged, so later changes to the
 * name, path, size or password text are not pushed to bound views.
 */
using System.ComponentModel;

namespace PDF_Split_and_Merge.Models
{
    public class CSVFile : INotifyPropertyChanged
    {
        public string FileName { get; set; }
        public string Path { get; set; }
        public string Size { get; set; }
        public string Password { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}

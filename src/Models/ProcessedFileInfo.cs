/*
 * Row model for one output file's result: name, size text, status text and a record count. Every
 * setter goes through ObservableObject's SetProperty, so a reassigned value reaches bound rows.
 */
using PstSplit.Core;

namespace PDF_Split_and_Merge.Models
{
    public class ProcessedFileInfo : ObservableObject
    {
        private string _fileName;
        private string _size;
        private string _status;
        private int _recordrow;
        public string FileName
        {
            get => _fileName;
            set => SetProperty(ref _fileName, value);
        }

        public string Size
        {
            get => _size;
            set => SetProperty(ref _size, value);
        }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public int Recordrow
        {
            get => _recordrow;
            set => SetProperty(ref _recordrow, value);
        }
    }
}

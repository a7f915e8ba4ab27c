/*
 * Tree node with a name, paths, an item count and a status, labelled by DisplayNameWithCount.
 * Selection cascades through Children and is reported through the SelectionChanged callback.
 * Changes to Name, ItemCount or ShowCount also notify the label.
 */
using PstSplit.Core;
using System;
using System.Collections.ObjectModel;
using System.IO.Compression;

namespace PDF_Split_and_Merge.Models
{
    public class SourceNode : ObservableObject
    {
        private int _itemCount;
        private bool _isSelectedfile;

        public Action<SourceNode, bool> SelectionChanged { get; set; }

        private bool _isSelected = true;
        /// <summary>
        /// SelectionChanged fires for this node before its children are updated, so the callback
        /// sees the children in their old state. Setting each child then runs that child's callback
        /// and recurses into its own children. The cascade runs only when SetProperty returns true.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelectedfile;
            set
            {
                if (SetProperty(ref _isSelectedfile, value))
                {
                    SelectionChanged?.Invoke(this, value);

                    // Propagate selection state to all children
                    foreach (var child in Children)
                    {
                        child.IsSelected = value;
                    }
                }
            }
        }

        private string _name = string.Empty;
        private string _path = string.Empty;
        public string FolderPath { get; set; } = string.Empty;

        public ObservableCollection<SourceNode> Children { get; set; } = new ObservableCollection<SourceNode>();

        public string IconPath { get; set; } = "/Assets/root.png";
 
        private bool _isExpanded = true;


        public string Name { get => _name; set { if (SetProperty(ref _name, value)) OnPropertyChanged(nameof(DisplayNameWithCount)); } }
        /// <summary>
        /// Unlike Name, this setter raises a notification even when the value is unchanged.
        /// </summary>
        public string Path { get => _path; set { _path = value; OnPropertyChanged(nameof(Path)); } }

        public int ItemCount
        {
            get => _itemCount;
            set { if (SetProperty(ref _itemCount, value, nameof(ItemCount))) OnPropertyChanged(nameof(DisplayNameWithCount)); }
        }

        private bool _showCount = true;
        public bool ShowCount
        {
            get => _showCount;
            set { if (SetProperty(ref _showCount, value, nameof(ShowCount))) OnPropertyChanged(nameof(DisplayNameWithCount)); }
        }

        /// <summary>
        /// Example: Name "Inbox" with ItemCount 12 gives "Inbox (12)"; with ShowCount false it
        /// gives just "Inbox".
        /// </summary>
        public string DisplayNameWithCount
        {
            get
            {
                if (!ShowCount)
                {
                    return Name;
                }

                return $"{Name} ({ItemCount})";
            }
        }


        /// <summary>
        /// Adds the folder's own ContentCount to the recursive totals of its subfolders. Example: 5
        /// items plus subfolders holding 3 and 4 gives 12. An exception is caught in the level
        /// where it occurs, and that level returns its partial sum.
        /// </summary>
        private int GetFolderTotalItemCount(Aspose.Email.Storage.Pst.FolderInfo folder)
        {
            int total = 0;

            try
            {
                // Get the number of items in the current folder
                total += folder.ContentCount;

                // Recursively count items in subfolders
                var subFolders = folder.GetSubFolders();
                foreach (var subFolder in subFolders)
                {
                    total += GetFolderTotalItemCount(subFolder);
                }
            }
            catch (Exception)
            {
            }

            return total;
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        public string FilePath { get; set; }

        /// <summary>
        /// Starts as Pending, and every assignment raises a notification.
        /// </summary>
        private string _status = "Pending";
        public string Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }
    }

}

/*
 * Keeps the list of CSV files the user picks for splitting or merging, and hands the checked ones
 * to the next page. Files come in through a multi-select dialog or a recursive folder scan. Each
 * file is checked against the list by path, opened twice as an access test, wrapped in a CSVFile,
 * and wired so its checkbox feeds the select-all state. The select-all flag and the per-file flags
 * update each other through a shared guard field, so neither change loops back into the other.
 * Choosing a current file sets the preview path, and collection changes refresh the empty-state
 * flag and command availability.
 */
using Lib;
using Microsoft.Win32;
using PDF_Split_and_Merge.Models;
using PstSplit.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace PstSplit
{
    namespace ViewModels
    {
        public class HomeViewModel : ViewModelBase
        {
        public HomeViewModel()
        { 
        // Replaces the list made by the property initializer; the CollectionChanged handler is
        // attached at the end of the constructor, so it hooks this instance and not the discarded
        // one.
        CSVFiles = new ObservableCollection<CSVFile>();  
        //____________________Choose Files______________
         AddFilesCommand = new RelayCommand(o =>
         {
             try
             {
                 var d = new OpenFileDialog
                 {
                     Title = "Select CSV Files",
                     Filter = "CSV Files (*.csv)|*.csv",
                     Multiselect = true
                 };

                 // ShowDialog returns a nullable bool, so comparing with true treats both Cancel
                 // (false) and null as doing nothing.
                 if (d.ShowDialog() == true)
                     foreach (var fileName in d.FileNames)

                     {
                         try
                         {
                             // The duplicate test compares full paths ignoring case, so
                             // C:\Data\a.csv and c:\data\A.CSV count as the same file and the
                             // second is skipped with a notice.
                             if (CSVFiles.Any(x => x.Path.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                             {
                                 MessageBox.Show("This CSV file is already added:\n" + System.IO.Path.GetFileName(fileName),
                                                 ToolDetails.CToolDetails.ToolTile, MessageBoxButton.OK,
                                                 MessageBoxImage.Information);
                                 continue;
                             }

                             var info = new FileInfo(fileName);

                             var added = new CSVFile
                             {
                                 FileName = info.Name,
                                 Path = fileName,
                                 Size = FormatFileSize(info.Length),
                                 IsSelected = false
                             };
                             var reason = "";


                             // Two opens follow: this one shares read-write, and TryOpenCsv shares
                             // read only, so a file another process has open for writing passes
                             // here and is then rejected with TryOpenCsv's error box.
                             if (!IsValidCsvFile(fileName))
                             {
                                 
                                 MessageBox.Show("This CSV file is corrupted or open in another platform:\n" + Path.GetFileName(fileName),
                                                 PstSplit.ToolDetails.CToolDetails.ToolTile,
                                                 MessageBoxButton.OK,
                                                 MessageBoxImage.Warning);
                                 continue;
                             }

                             if (!TryOpenCsv(fileName, out reason))
                             {
                                 continue;
                             }
                            added.Password = reason;
                            CSVFiles.Add(added);
                             // Only the first file added becomes current, and its setter loads the
                             // preview; later additions leave the preview as it is.
                             if (SelectedCsv == null)
                                 SelectedCsv = added;
                             

                             // The subscription comes before the refresh, so the new unchecked
                             // file immediately turns IsAllSelected off when every earlier file
                             // was checked.
                             SubscribeFileSelection(added);
                             RefreshIsAllSelected();
                         }
                         catch (Exception ex)
                         {
                             // A failure on one file is logged, and the loop moves on to the
                             // remaining names.
                             PstSplit.loggers.CLogger.GetObject().WriteLog(ex.Message);
                         }
                     }

             }
             catch (Exception ex)
             {
                 // Reached when the dialog itself throws, before or outside the per-file loop.
                 PstSplit.loggers.CLogger.GetObject().WriteLog(ex.Message);
                 MessageBox.Show("Unable to read CSV file. It may be corrupted or already open.",
                                 ToolDetails.CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
             }
           
         } );
         //_______________Choose Folder_____________________________
         AddFolderCommand = new RelayCommand(o =>
         {
             try
             {
                 var folderDialog = new Microsoft.Win32.OpenFolderDialog();

                 if (folderDialog.ShowDialog() == true)
                 {
                     // GetFiles builds the whole list before the loop runs, so an enumeration
                     // error aborts the folder with nothing added; AttributesToSkip = 0 overrides
                     // the default that skips hidden and system files, so those are included too.
                     string[] csvFiles = Directory.GetFiles(
                         folderDialog.FolderName,
                         "*.csv",
                         new EnumerationOptions { RecurseSubdirectories = true, MatchType = MatchType.Win32, AttributesToSkip = 0 });

                     foreach (var fileName in csvFiles)
                     {
                         try
                         {
                             // Here the access test runs before the duplicate test, the reverse of
                             // the file dialog path, so a locked file already in the list gets the
                             // corrupted warning rather than the already-added notice.
                             if (!IsValidCsvFile(fileName))
                             {
                                 MessageBox.Show(
                                     "This CSV file is corrupted or open in another platform:\n" +
                                     Path.GetFileName(fileName),
                                     PstSplit.ToolDetails.CToolDetails.ToolTile,
                                     MessageBoxButton.OK,
                                     MessageBoxImage.Warning);
                                 continue;
                             }

                             if (CSVFiles.Any(x =>
                                 x.Path.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                             {
                                 MessageBox.Show(
                                     "This CSV file is already added:\n" +
                                     Path.GetFileName(fileName),
                                     PstSplit.ToolDetails.CToolDetails.ToolTile,
                                     MessageBoxButton.OK,
                                     MessageBoxImage.Information);
                                 continue;
                             }

                             var info = new FileInfo(fileName);

                             var added = new CSVFile
                             {
                                 FileName = info.Name,
                                 Path = fileName,
                                 Size = FormatFileSize(info.Length),
                                 IsSelected = false
                             };

                             string reason;

                             if (!TryOpenCsv(fileName, out reason))
                             {
                                 continue;
                             }
                            added.Password = reason;

                            CSVFiles.Add(added);

                            if (SelectedCsv == null)
                                 SelectedCsv = added;

                             SubscribeFileSelection(added);
                             RefreshIsAllSelected();
                         }
                         catch (Exception ex)
                         {
                             PstSplit.loggers.CLogger.GetObject().WriteLog(ex.Message);
                         }
                     }
                 }
             }
             catch (Exception ex)
             {
                 PstSplit.loggers.CLogger.GetObject().WriteLog(ex.Message);
                 MessageBox.Show("Unable to read CSV files from folder.",
                                 PstSplit.ToolDetails.CToolDetails.ToolTile,
                                 MessageBoxButton.OK,
                                 MessageBoxImage.Information);
             }
         });
         // Remove
         RemoveCommand = new RelayCommand(o =>
         {
             // Enabled only while at least one file is checked; RemoveAll is enabled while the
             // list has any file.
             Remove();
         },
o => CSVFiles.Any(x => x.IsSelected));
         //Remove all
         RemoveAllCommand = new RelayCommand(
             o => { RemoveAll(); },
             o => CSVFiles.Any()
             );
         NextCommand = new RelayCommand(
          o =>
          {
             // Next
             try
             {
                 // Only checked files still on disk are passed on; with three checked and one
                 // deleted since it was added, two go forward and the missing one is dropped
                 // without a message.
                 var checkedFiles = CSVFiles
                             .Where(x => x.IsSelected) 
                             .Where(x => System.IO.File.Exists(x.Path)) 
                             .ToList();

                 if (checkedFiles.Count == 0)
                 {
                     MessageBox.Show("Please select/add atleast one CSV file.",
                                     ToolDetails.CToolDetails.ToolTile,
                                     MessageBoxButton.OK,
                                     MessageBoxImage.Information);
                     return;
                 }

                 if (IsMergeSelected)
                 {
                     // With merge chosen and a single valid file checked, the user is stopped here
                     // and no page is created.
                     if (checkedFiles.Count < 2)
                     {
                         MessageBox.Show(
                             "Merge requires at least two CSV files.",
                             ToolDetails.CToolDetails.ToolTile,
                             MessageBoxButton.OK,
                             MessageBoxImage.Information);
                         return;
                     }
                 }

                 // The option flags are copied onto the new page once, so later changes on this
                 // page do not reach it.
                 var viewPage = new ViewPageViewModel(checkedFiles);

                 viewPage.Split = this.IsSplitSelected;
                 viewPage.Merge = this.IsMergeSelected;
                 viewPage.SkipAttachment = this.SkipAttachment;

                 // Both the stored page and the displayed view are set, so the shell shows the new
                 // page and also keeps a reference to it.
                 MainViewModel.Instance.ViewPage = viewPage;
                 MainViewModel.Instance.CurrentView = viewPage;
             }

             catch (Exception ex)
             {
                 PstSplit.loggers.CLogger.GetObject().WriteLog(ex.Message);
                 MessageBox.Show(
                     ex.Message,
                   "Error",
                     MessageBoxButton.OK,
                     MessageBoxImage.Error);

             }
         }
         );
        // Raises the IsFilesEmpty change for bindings and calls
        // CommandManager.InvalidateRequerySuggested, so commands listening for it re-check their
        // can-execute predicates after every add, remove or clear.
        CSVFiles.CollectionChanged += (s, e) =>
        {
            OnPropertyChanged(nameof(IsFilesEmpty));
            CommandManager.InvalidateRequerySuggested();
        };
        }

        /// <summary>
        /// Uses object.Equals, so an unchanged value returns false and raises no notification;
        /// callers such as SelectedCsv rely on the true result to run side effects only on real
        /// changes.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        
        //__________________Property Changed_______________
    
        private CSVFile _selectedCsv;
        /// <summary>
        /// Setting a different file reloads the preview path; assigning the same file again does
        /// nothing.
        /// </summary>
        public CSVFile SelectedCsv
        {
         get => _selectedCsv;
             set
        {
              if (SetProperty(ref _selectedCsv, value))
             {
             LoadPreview();
             }
             }
        }

        
        private string _previewFile;

        public string PreviewFile
         {
        get => _previewFile;
        set => SetProperty(ref _previewFile, value);
         }

        public ObservableCollection<PDF_Split_and_Merge.Models.CSVFile> CSVFiles { get; set; } = new ObservableCollection<PDF_Split_and_Merge.Models.CSVFile>();

        /// <summary>
        /// True when the list is null or has no items; kept current by the CollectionChanged
        /// handler, because a computed property raises no notification by itself.
        /// </summary>
        public bool IsFilesEmpty => CSVFiles == null || CSVFiles.Count == 0;
        // Free Buttons
        public RelayCommand AddFilesCommand { get; set; }
        public RelayCommand AddFolderCommand { get; set; }
        public RelayCommand RemoveCommand { get; set; }
        public RelayCommand RemoveAllCommand { get; set; }
        public RelayCommand NextCommand { get; set; }
        public Dictionary<string, bool> m_dictForFolderSelection = new Dictionary<string, bool>();
    
        private void Remove()
        {
            try
            {
               
                // The checked items are copied to a list first, because removing from the
                // collection while enumerating the lazy query would throw.
                var itemsToRemove = CSVFiles
                                     .Where(x => x.IsSelected)
                                     .ToList();

                foreach (var file in itemsToRemove)
                {
                    CSVFiles.Remove(file);
                }

            
                // When the current file was removed, selection moves to the first remaining file,
                // or to null when none remain.
                if (SelectedCsv != null && itemsToRemove.Contains(SelectedCsv))
                {
                    SelectedCsv = CSVFiles.FirstOrDefault();
                }
                else if (CSVFiles.Count == 0)
                {
                    SelectedCsv = null;
                }

                
                RefreshIsAllSelected();
            }
            catch (Exception e)
            {
                PstSplit.loggers.CLogger.GetObject().WriteLog(e.Message);
            }
        }

        private void RemoveAll()
        {
            try
            {
                // Nothing is cleared unless the user answers Yes.
                var r = MessageBox.Show("Do you want to remove all CSV files?", ToolDetails.CToolDetails.ToolTile,
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (r == MessageBoxResult.Yes)
                {
                    CSVFiles.Clear();
                    SelectedCsv = null;
                    // With the list already empty, the IsAllSelected setter finds no files to
                    // update and only clears the checkbox.
                    IsAllSelected = false;
                }
            }
            catch (Exception ex)
            {
                PstSplit.loggers.CLogger.GetObject().WriteLog(ex.Message);

            }


        }
        // File size format
        private string FormatFileSize(long bytes)
        {
            // Divides by 1024 at each step and prints at most two decimals without trailing zeros:
            // 1023 gives "1023 Bytes", 1536 gives "1.5 KB", and 5242880 gives "5 MB"; anything of
            // 1024 GB or more is shown in TB.
            if (bytes < 1024)
                return $"{bytes} Bytes";

            double kb = bytes / 1024.0;
            if (kb < 1024)
                return $"{kb:0.##} KB";

            double mb = kb / 1024.0;
            if (mb < 1024)
                return $"{mb:0.##} MB";

            double gb = mb / 1024.0;
            if (gb < 1024)
                return $"{gb:0.##} GB";

            double tb = gb / 1024.0;
            return $"{tb:0.##} TB";
        }

       
        // Preview Pane 
        private void LoadPreview()
        {
            // A null selection clears the preview path, so the preview shows nothing after the
            // list is emptied.
            if (SelectedCsv == null)
            {
                PreviewFile = string.Empty;
                return;
            }
            
            PreviewFile = SelectedCsv.Path;
        }

        /// <summary>
        /// Shared by RefreshIsAllSelected and the IsAllSelected setter, so a change that starts on
        /// one side is not pushed back to the other.
        /// </summary>
        private bool _isUpdatingSelection;
        private void RefreshIsAllSelected()
        {
            if (_isUpdatingSelection) return;

            _isUpdatingSelection = true;

            // The Count test makes an empty list false, because All on an empty list returns true;
            // with three files and two checked, checking the third makes this true, and the guard
            // stops the setter from rewriting every file.
            IsAllSelected =
                CSVFiles.Count > 0 &&
                CSVFiles.All(f => f.IsSelected);

            _isUpdatingSelection = false;
        }

        private void SubscribeFileSelection(PDF_Split_and_Merge.Models.CSVFile fileItem)
        {
            try
            {
                if (fileItem == null)
                    return;

                // Each added file gets a handler that recomputes IsAllSelected whenever its
                // checkbox changes.
                fileItem.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(PDF_Split_and_Merge.Models.CSVFile.IsSelected))
                    {
                        RefreshIsAllSelected();
                    }
                };
            }
            catch (Exception ex)
            {
                PstSplit.loggers.CLogger.GetObject().WriteLog(ex.Message);

            }
        }
        private bool _isAllSelected;
        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                if (SetProperty(ref _isAllSelected, value))
                {
                    // When the change comes from RefreshIsAllSelected, the flag is stored but the
                    // files are left alone; otherwise each file is set, and their handlers return
                    // early because the guard is on.
                    if (_isUpdatingSelection) return;

                    _isUpdatingSelection = true;

                    foreach (var file in CSVFiles)
                        file.IsSelected = value;

                    _isUpdatingSelection = false;
                }
            }
        }

    private bool _skipAttachment;
    public bool SkipAttachment
    {
        get => _skipAttachment;
        set => SetProperty(ref _skipAttachment, value);
    }

        private bool IsValidCsvFile(string file)
    {
        try
        {
            // Opening with FileShare.ReadWrite succeeds even while another process writes the
            // file; any exception, such as a missing file or denied access, gives false, and an
            // empty file still gives true.
            using (FileStream fs = File.Open(
                file,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite))
            {
                using (StreamReader sr = new StreamReader(fs))
                {
                    string firstLine = sr.ReadLine();  
                    return true;
                }
            }
        }
        catch (Exception)
        {
            return false;
        }
    }
        /// <summary>
        /// Split starts chosen and merge does not; the two flags are stored separately and passed
        /// to the next page as they are.
        /// </summary>
        private bool _isSplitSelected = true;

        public bool IsSplitSelected
        {
            get => _isSplitSelected;
            set => SetProperty(ref _isSplitSelected, value);
        }
    private bool _isMergeSelected;

    public bool IsMergeSelected
    {
        get => _isMergeSelected;
        set => SetProperty(ref _isMergeSelected, value);
    }
    private bool TryOpenCsv(string filePath, out string password)
    {
        password = "";

        try
        {
            // The stream is opened and closed at once, so this tests access only;
            // FileNotFoundException derives from IOException and lands in the first catch, while
            // other exception types reach the caller's per-file catch.
            using (var fs = File.Open(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            {
                // If opens, file is accessible
                return true;
            }
        }
        catch (IOException ioEx)
        {
            MessageBox.Show(
                "Unable to open the CSV file.\n\n" + ioEx.Message,
                PstSplit.ToolDetails.CToolDetails.ToolTile,
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return false;
        }
        catch (UnauthorizedAccessException uaEx)
        {
            MessageBox.Show(
                "Access denied.\n\n" + uaEx.Message,
                PstSplit.ToolDetails.CToolDetails.ToolTile,
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return false;
        }
    }


   
        }
    }

}

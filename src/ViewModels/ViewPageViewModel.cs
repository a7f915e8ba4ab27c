/*
 * Backs the options page shown after files are chosen. The constructor lists the chosen file
 * names, defaults the destination to the desktop and wires three commands. Back returns
 * MainViewModel.Instance to its home page, Browse picks a destination folder, and Next runs
 * Validate, builds SplitOptions and MergeOptions from the bound properties, and swaps the current
 * view for a SplittingViewModel. The three split mode flags and the two worksheet flags each act
 * as a radio group through their setters, and the computed enabled flags are raised from the
 * setters they depend on.
 */
using Microsoft.Win32;
using PDF_Split_and_Merge.Models;
using PstSplit.Core;
using PstSplit.ToolDetails;
using PstSplit.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using PstSplit.loggers;

namespace PstSplit.ViewModels
{
    public class ViewPageViewModel : ViewModelBase
    {
        public RelayCommand BackCommand { get; set; }
        public RelayCommand NextCommand { get; set; }
        public RelayCommand BrowseCommand { get; set; }


        // Store parameter
        private readonly List<CSVFile>? _selectedFiles;
        /// <summary>
        /// Holds the same list as _selectedFiles, exposed read-only for binding; both are set once
        /// in the constructor.
        /// </summary>
        public List<CSVFile>? SelectedFiles { get; }


        public bool Split
        {
            get => _split;
            set => SetProperty(ref _split, value);
        }

        public bool Merge
        {
            get => _merge;
            set => SetProperty(ref _merge, value);
        }

        public bool SkipAttachment
        {
            get => _skipAttachment;
            set => SetProperty(ref _skipAttachment, value);
        }


        /// <summary>
        /// Unlike the other setters, this one raises PropertyChanged on every assignment, even when
        /// the value is unchanged.
        /// </summary>
        public string DestinationPath
        {
            get => _destinationPath;
            set
            {
                _destinationPath = value;
                OnPropertyChanged(nameof(DestinationPath));
            }
        }

        public ObservableCollection<SourceNode> Nodes { get; set; }
            = new ObservableCollection<SourceNode>();

        /// <summary>
        /// Plain auto-property: a change made in code raises no PropertyChanged, so a bound view
        /// will not refresh from it.
        /// </summary>
        public bool UsePrimaryFile { get; set; } = true;
        public ObservableCollection<string> FileNames { get; set; }
            = new ObservableCollection<string>();

        #region Private Properties

        // Store checkbox state
        private bool _split = true;
        private readonly long SizeMB;
        private readonly Int32 OnePage;
        private bool _merge;
        private bool _skipAttachment;
        private string _destinationPath = string.Empty;
        /// <summary>
        /// selectedFiles must not be null, because the loop below walks it without a check.
        /// </summary>
        public ViewPageViewModel(List<CSVFile>? selectedFiles)
        {
            _selectedFiles = selectedFiles;
            SelectedFiles = selectedFiles;
            Split = true;
            Merge = false;
            DestinationPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);

            foreach (var item in selectedFiles)
            {
                FileNames.Add(item.FileName);
            }

            // The first file becomes the default primary file for merging; with an empty list this
            // is null.
            SelectedPrimaryFile = FileNames.FirstOrDefault();
            BackCommand = new RelayCommand(o =>
            {
                MainViewModel.Instance.CurrentView = MainViewModel.Instance.HomePage;
            });
            NextCommand = new RelayCommand(o =>
            {
                try
                {
                    // Validate shows its own message, so returning here leaves the current view in
                    // place.
                    if (!Validate())
                        return;

                    // When Split is off, a default SplitOptions is passed, so the number parsing
                    // in GetSplitOptions never runs for a merge-only job.
                    MainViewModel.Instance.CurrentView =
                        new SplittingViewModel(
                            _selectedFiles!,
                            Nodes,
                            Split ? GetSplitOptions() : new SplitOptions(),
                            GetMergeOptions(),
                            DestinationPath,
                            Split,
                            Merge,
                            Recordrow);
                }
                catch (Exception ex)
                {
                    // Errors thrown by GetSplitOptions, such as a size of zero or an overflowing
                    // byte count, end up here: the full exception is logged and its message is
                    // shown.
                    CLogger.GetObject().WriteLog(ex.ToString());
                    MessageBox.Show(ex.Message, CToolDetails.ToolTile,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
            BrowseCommand = new RelayCommand(o =>
            {
                try
                {
                    var dialog = new Microsoft.Win32.OpenFolderDialog
                    {
                        Title = "Select Destination Folder"
                    };
                    // Starts the dialog at the current destination when that folder still exists,
                    // otherwise at the desktop.
                    dialog.InitialDirectory = Directory.Exists(DestinationPath)
           ? DestinationPath
           : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    if (dialog.ShowDialog() == true)
                    {
                        string selectedPath = dialog.FolderName;

                        // A rejected folder leaves DestinationPath unchanged.
                        if (IsInvalidDestinationPath(selectedPath, false))
                        {
                            MessageBox.Show(
                                "Invalid destination path. Please select another folder.",
                                "Invalid Path",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);

                            return;
                        }

                        DestinationPath = selectedPath;
                    }
                }
                catch (Exception ex)
                {

                    // Logs Written
                    CLogger.GetObject().WriteLog(ex.Message);
                }
            });
        }
        /// <summary>
        /// Treats only null, empty or whitespace paths as invalid; any other string passes.
        /// </summary>
        private bool IsInvalidDestinationPath(string path, bool isFolder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return true;

                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Tells whether path is restrictedPath itself or lies inside it, comparing full paths
        /// case-insensitively after trailing separators are trimmed. Appending a separator before
        /// StartsWith keeps C:\Data from matching C:\Database, while C:\Data\Out does match. An
        /// empty restrictedPath gives false.
        /// </summary>
        private bool IsSameOrSubPath(string path, string restrictedPath)
        {
            if (string.IsNullOrWhiteSpace(restrictedPath))
                return false;

            path = Path.GetFullPath(path).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

            restrictedPath = Path.GetFullPath(restrictedPath).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

            return string.Equals(path, restrictedPath, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(restrictedPath + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase);
        }
        #endregion
        /// <summary>
        /// Builds the options for whichever split mode is on. Validate has already checked that the
        /// mode's field parses, so int.Parse does not throw for those values.
        /// </summary>
        private SplitOptions GetSplitOptions()
        {
            var options = new SplitOptions();

            if (IsSplitByRecord)
            {
                options.SplitType = PDF_Split_and_Merge.Models.SplitType.Record;
                options.RecordCount = int.Parse(RecordCount);
            }
            else if (IsSplitBySize)
            {
                // Size mode turns FileSize and SelectedSizeUnit into bytes with checked
                // arithmetic, so an overflow throws instead of wrapping. For 10 MB that is 10 ×
                // 1024 × 1024 = 10485760 bytes and SizeMB 10; for 500 KB it is 512000 bytes, where
                // SizeMB rounds down to 0 and is raised to 1.
                options.SplitType = PDF_Split_and_Merge.Models.SplitType.Size;

                // Validate only checks that the size parses, so zero and negative sizes are
                // rejected here.
                if (!long.TryParse(FileSize, out long size) || size <= 0)
                {
                    throw new InvalidOperationException("Invalid file size.");
                }

                // Convert according to unit
                options.SizeBytes = SelectedSizeUnit switch
                {
                    "KB" => checked(size * 1024),
                    "MB" => checked(size * 1024 * 1024),
                    "GB" => checked(size * 1024 * 1024 * 1024),
                    _ => throw new InvalidOperationException("Invalid file size unit.")
                };

                // Also store total MB
                options.SizeMB = Math.Max(1, options.SizeBytes / (1024 * 1024));
            }
            else
            {
                // Reached for row mode and also when no split mode flag is set.
                options.SplitType = PDF_Split_and_Merge.Models.SplitType.Row;
                options.SplitEveryRow = int.Parse(SplitEveryRows);
            }

            // These settings are copied for every split mode.
            options.HasHeaderRow = HasHeaderRow;
            options.CreateFolder = CreateFolder;
            options.KeepFirstRows = KeepFirstRows;
            options.AllSheets = AllSheets;
            options.FromSheet = FromSheet;
            options.ToSheet = ToSheet;
            options.OutputType = SelectedOutputType;
            options.KeepHeaderRows = KeepHeaderRows;

            return options;
        }

        private MergeOptions GetMergeOptions()
        {
            // The worksheet flags and the primary file are copied as they stand; PrimaryFile may
            // be null when no file names were listed.
            return new MergeOptions
            {
                UsePrimaryFile = UsePrimaryFile,
                PrimaryFile = SelectedPrimaryFile,
                IsSingleWorksheet = IsSingleWorksheet,
                IsIndividualWorksheet = IsIndividualWorksheet
            };
        }



        /// <summary>
        /// Setting any of the three mode flags to true clears the other two. Setting one to false
        /// changes nothing else, which is also what ends the chain of setter calls. All three can
        /// therefore be false at once, and then GetSplitOptions falls back to Row while Validate
        /// checks none of the fields.
        /// </summary>
        public bool IsSplitByRecord
        {
            get => _isSplitByRecord;
            set
            {
                SetProperty(ref _isSplitByRecord, value);

                if (value)
                {
                    IsSplitBySize = false;
                    IsSplitByRow = false;
                }
            }
        }

        public bool IsSplitBySize
        {
            get => _isSplitBySize;
            set
            {
                SetProperty(ref _isSplitBySize, value);

                if (value)
                {
                    IsSplitByRecord = false;
                    IsSplitByRow = false;
                }
            }
        }

        public bool IsSplitByRow
        {
            get => _isSplitByRow;
            set
            {
                SetProperty(ref _isSplitByRow, value);

                if (value)
                {
                    IsSplitByRecord = false;
                    IsSplitBySize = false;
                }
            }
        }

        /// <summary>
        /// Record mode is the starting choice.
        /// </summary>
        private bool _isSplitByRecord = true;
        private bool _isSplitBySize;
        private bool _isSplitByRow;

        /// <summary>
        /// These three strings are the only units GetSplitOptions accepts; any other
        /// SelectedSizeUnit throws there.
        /// </summary>
        public ObservableCollection<string> SizeUnits { get; }
    = new ObservableCollection<string> { "KB", "MB", "GB" };
        /// <summary>
        /// Held as a string and parsed only in Validate and GetSplitOptions.
        /// </summary>
        public string FileSize
        {
            get => _fileSize;
            set => SetProperty(ref _fileSize, value);
        }
        private string _selectedPrimaryFile;
        public string SelectedSizeUnit
        {
            get => _selectedSizeUnit;
            set => SetProperty(ref _selectedSizeUnit, value);
        }


        public string RecordCount
        {
            get => _recordCount;
            set => SetProperty(ref _recordCount, value);
        }
        public bool CreateFolder
        {
            get => _createFolder;
            set => SetProperty(ref _createFolder, value);
        }
        public bool HasHeaderRow
        {
            get => _hasHeaderRow;
            set => SetProperty(ref _hasHeaderRow, value);
        }
        public string SplitEveryRows
        {
            get => _splitEveryRows;
            set => SetProperty(ref _splitEveryRows, value);
        }
        /// <summary>
        /// Together with the MB default unit, parts start at 10 MB each.
        /// </summary>
        private string _fileSize = "10";
        /// <summary>
        /// The chosen string is passed on unchanged as SplitOptions.OutputType.
        /// </summary>
        public ObservableCollection<string> OutputTypes { get; }
    = new ObservableCollection<string>
    {
        "CSV", "XLSX", "XLS", "XML", "ODS"
    };
        private string _selectedSizeUnit = "MB";
        private string _recordCount = "10";

        private bool _createFolder = true;

        private bool _hasHeaderRow = true;

        /// <summary>
        /// Row mode starts a new part every 100 rows.
        /// </summary>
        private string _splitEveryRows = "100";
        private string _selectedOutputType = "CSV";

        public string SelectedOutputType
        {
            get => _selectedOutputType;
            set => SetProperty(ref _selectedOutputType, value);
        }

        public string SelectedPrimaryFile
        {
            get => _selectedPrimaryFile;
            set => SetProperty(ref _selectedPrimaryFile, value);
        }
        private bool _isIndividualWorksheet;
        private bool _isSingleWorksheet = true;


        /// <summary>
        /// The two worksheet flags act as a pair: setting one to true clears the other, and setting
        /// one to false can leave both false.
        /// </summary>
        public bool IsSingleWorksheet
        {
            get => _isSingleWorksheet;
            set
            {
                SetProperty(ref _isSingleWorksheet, value);

                if (value)
                    IsIndividualWorksheet = false;
            }
        }

        public bool IsIndividualWorksheet
        {
            get => _isIndividualWorksheet;
            set
            {
                SetProperty(ref _isIndividualWorksheet, value);

                if (value)
                    IsSingleWorksheet = false;
            }
        }
        private int Recordrow;


        /// <summary>
        /// Checks in order that a destination is set and, when splitting, that the active mode's
        /// field parses as a number; it shows a message and returns false at the first failure.
        /// Values such as 0 or -5 still pass, and only the size case is rejected later, in
        /// GetSplitOptions.
        /// </summary>
        private bool Validate()
        {
            if (string.IsNullOrWhiteSpace(DestinationPath))
            {
                MessageBox.Show("Select destination folder.");
                return false;
            }

            if (Split)
            {
                if (IsSplitByRecord)
                {
                    if (!int.TryParse(RecordCount, out _))
                    {
                        MessageBox.Show("Invalid record count.");
                        return false;
                    }
                }

                if (IsSplitBySize)
                {
                    // Size is parsed as long, the same type GetSplitOptions uses.
                    if (!long.TryParse(FileSize, out _))
                    {
                        MessageBox.Show("Invalid file size.");
                        return false;
                    }
                }

                if (IsSplitByRow)
                {
                    if (!int.TryParse(SplitEveryRows, out _))
                    {
                        MessageBox.Show("Invalid split rows.");
                        return false;
                    }
                }
            }

            return true;
        }
        private bool _keepHeaderRows;

        /// <summary>
        /// IsKeepFirstRowsEnabled is computed from this flag, so its change is raised here, and
        /// only when this value really changed.
        /// </summary>
        public bool KeepHeaderRows
        {
            get => _keepHeaderRows;
            set
            {
                if (SetProperty(ref _keepHeaderRows, value))
                {
                    OnPropertyChanged(nameof(IsKeepFirstRowsEnabled));
                }
            }
        }

        /// <summary>
        /// Has no notification of its own beyond the one raised by the KeepHeaderRows setter.
        /// </summary>
        public bool IsKeepFirstRowsEnabled => KeepHeaderRows;

        private int _keepFirstRows = 1;
        /// <summary>
        /// Passed on in SplitOptions whether or not KeepHeaderRows is set.
        /// </summary>
        public int KeepFirstRows
        {
            get => _keepFirstRows;
            set => SetProperty(ref _keepFirstRows, value);
        }

        private bool _allSheets;
        private int _fromSheet = 1;
        private int _toSheet = 1;

        /// <summary>
        /// Also raises IsSheetRangeEnabled, because that flag is computed from this one.
        /// </summary>
        public bool AllSheets
        {
            get => _allSheets;
            set
            {
                if (SetProperty(ref _allSheets, value))
                {
                    OnPropertyChanged(nameof(IsSheetRangeEnabled));
                }
            }
        }

        public bool IsSheetRangeEnabled => !AllSheets;

        /// <summary>
        /// FromSheet and ToSheet start at 1 and are passed on without range checks, even when
        /// AllSheets is set.
        /// </summary>
        public int FromSheet
        {
            get => _fromSheet;
            set => SetProperty(ref _fromSheet, value);
        }

        public int ToSheet
        {
            get => _toSheet;
            set => SetProperty(ref _toSheet, value);
        }
    }
}

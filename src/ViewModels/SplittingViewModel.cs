/*
 * Runs a CSV split or merge job on a background thread and reports its progress to a WPF view
 * through bindable properties and the per-file ProcessedFiles list. The constructor sets up the
 * Home, Stop and Open-folder commands and then calls StartProcess. StartProcess checks the
 * license, resets counters, creates the output folders and fills the pending list on the UI
 * thread, then runs ProcessFiles on the thread pool. Splitting sends each selected file to record,
 * row or size splitting, which read records through ReadCsvLines or ReadCsvRecord and write
 * numbered parts. Merging joins the files into one CSV or builds one workbook sheet per file.
 * Worker code changes bound state only through the dispatcher; progress and record-count posts are
 * coalesced under _uiUpdateLock, and a single CancellationTokenSource, cancelled by StopCommand,
 * is polled between records through ThrowIfStopped.
 */
using Aspose.Cells;
using LicenseApi;
using PDF_Split_and_Merge.Models;
using PstSplit.Core;
using PstSplit.loggers;
using PstSplit.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Documents;

namespace PstSplit.ViewModels
{
    /// <summary>
    /// Bound as the processing page's data context. All mutable run state lives in instance fields,
    /// so one instance serves one run; StartProcess resets the counters and token, but the output
    /// folders and the list of files come from the constructor.
    /// </summary>
    public class SplittingViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts as true so the view already shows a running state before StartProcess sets the
        /// same value again.
        /// </summary>
        private bool _isProcessing = true;
        public bool IsProcessing
        {
            get => _isProcessing;
            set => SetProperty(ref _isProcessing, value);
        }

        private string _currentFileName = "";
        private Workbook _activeWorkbook;
        /// <summary>
        /// Minimum gap between two unforced posts of the same kind. At 100 ms, at most about ten
        /// progress posts and ten record-count posts per second reach the dispatcher.
        /// </summary>
        private const int UiUpdateIntervalMs = 100;

        /// <summary>
        /// Guards _pendingProgress, _pendingStatus, _pendingRecordCounts and both queued flags.
        /// Worker threads write these fields and dispatcher callbacks read them, so every access
        /// goes through this lock.
        /// </summary>
        private readonly object _uiUpdateLock = new object();
        /// <summary>
        /// Each stopwatch measures the time since the last post of its kind. They start when the
        /// field is initialized and StartProcess restarts them, so the first unforced update of a
        /// run waits for a full interval.
        /// </summary>
        private readonly Stopwatch _recordUpdateStopwatch = Stopwatch.StartNew();
        private readonly Stopwatch _progressUpdateStopwatch = Stopwatch.StartNew();
        private bool _recordUpdateQueued;
        private bool _progressUpdateQueued;
        private string _pendingStatus = "";
        private double _pendingProgress;
        /// <summary>
        /// Latest record count per file name that is waiting to reach the UI. Entries are
        /// overwritten, and only StartProcess clears the dictionary, so it keeps every name seen
        /// during the run.
        /// </summary>
        private readonly Dictionary<string, int> _pendingRecordCounts = new();
        /// <summary>
        /// Last output row count per source file name. Only UpdateOutputRecordCount writes it, and
        /// it does so during non-streaming size splits.
        /// </summary>
        private readonly Dictionary<string, int> _outputRecordCounts = new();
        private List<CSVFile> _selectedFiles;
        private string _sessionFolder = "";

        private readonly ObservableCollection<SourceNode> _nodes;

        private readonly SplitOptions _splitOptions;
        private readonly MergeOptions _mergeOptions;

        private readonly bool _isSplit;
        private readonly bool _isMerge;

        private StreamReader _csvReader;
        private FileStream _csvStream;
        private bool _csvHeaderRead;
        private string[] _csvHeader;
        private bool _csvEndReached;

        /// <summary>
        /// In a demo license, the split and merge loops stop after this many data rows per input
        /// file. Header rows written by the merges do not count toward the limit.
        /// </summary>
        private const int DemoRowLimit = 25;
        private bool _isDemoVersion;

        /// <summary>
        /// Counts files finished in any state, including those whose source is missing or failed.
        /// The worker increments it with Interlocked, and the progress formulas divide it by
        /// _totalFiles.
        /// </summary>
        private int _completedFiles;
        private int _successCount;
        private int _failedCount;
        private bool _isCancelled;

        /// <summary>
        /// Shared by all worker methods through ThrowIfStopped and _cts.Token. StopCommand cancels
        /// it, and StartProcess replaces it only when it is already cancelled.
        /// </summary>
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// True only for a merge run whose options are present and ask for a single worksheet. The
        /// check for null options keeps split runs, which may pass no merge options, from throwing
        /// here.
        /// </summary>
        public bool IsSingleWorksheetMerge => _isMerge && _mergeOptions != null && _mergeOptions.IsSingleWorksheet;
        /// <summary>
        /// Stores the inputs and then starts the run. selectedFiles must not be null, because its
        /// Count is read here before StartProcess applies its own null check. The command
        /// properties are assigned before StartProcess is called, so the view can bind to them
        /// immediately.
        /// </summary>
        public SplittingViewModel(List<CSVFile> selectedFiles, ObservableCollection<SourceNode> nodes, SplitOptions splitOptions, MergeOptions mergeOptions, string destinationPath, bool isSplit, bool isMerge, int Recordrow)
        {
            _selectedFiles = selectedFiles;
            _nodes = nodes;
            _splitOptions = splitOptions;
            _mergeOptions = mergeOptions;
            _isSplit = isSplit;
            _isMerge = isMerge;
            _destinationPath = destinationPath;
            _totalFiles = _selectedFiles.Count;
            _recordrow = Recordrow;

            Status = "Preparing...";

            OpenDestinationPathCommand = new RelayCommand(OpenDestinationPath);
            // On Yes, this only switches MainViewModel's current view to the home page.
            HomeCommand = new RelayCommand(o => { if (MessageBox.Show("Do you want to go back to Home?", ToolDetails.CToolDetails.ToolName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) { MainViewModel.Instance.CurrentView = MainViewModel.Instance.HomePage; } });
            // Asks for confirmation first, so a No leaves the running job untouched.
            StopCommand = new RelayCommand(o =>
            {
                if (MessageBox.Show("Are you sure you want to stop the process?", ToolDetails.CToolDetails.ToolTile, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // The token is cancelled before the UI changes, so the worker's next
                    // ThrowIfStopped or token check throws. The bound state is then set to a
                    // finished, aborted look at once, without waiting for the worker to unwind.
                    _cts.Cancel();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Status = "Aborted By User";
                        IsProcessing = false;
                        IsCompleted = true; // exit state
                        IsIndeterminateProgress = false;
                        CurrentFileStatus = "Aborted By User";
                    });
                }
            });
            // StartProcess is async void. The license check and CreateOutputFolders run
            // synchronously inside this constructor; the constructor returns at the first await,
            // and the rest of the run continues on its own.
            StartProcess();
        }

        public RelayCommand HomeCommand { get; set; }
        public RelayCommand OpenDestinationPathCommand { get; set; }
        public RelayCommand StopCommand { get; set; }


        private bool _isCompleted;
        public bool IsCompleted
        {
            get => _isCompleted;
            set => SetProperty(ref _isCompleted, value);
        }

        private string _destinationPath;
        public string DestinationPath
        {
            get => _destinationPath;
            set { _destinationPath = value; OnPropertyChanged(nameof(DestinationPath)); }
        }

        private int _totalFiles;
        /// <summary>
        /// Set from the constructor and again by StartProcess. It is the divisor of every per-file
        /// progress formula, so a value of 0 disables those updates.
        /// </summary>
        public int TotalFiles => _totalFiles;
        /// <summary>
        /// These read-only aliases return their backing properties when they are read. The code
        /// here raises no PropertyChanged under their own names.
        /// </summary>
        public int CurrentItemCount => ProcessedCount;       // number of files processed
        public string StatusMessage => Status;     // current progress text
        public int Row => Recordrow;               // number of rows processed
        public double ProgressValue => Progress;   // progress bar value
        /// <summary>
        /// Runs the whole job. The order is: license, reset, folders, pending list, worker, finish.
        /// Cancellation and failures are reported through the catch blocks, so this async void
        /// method does not let exceptions escape to the dispatcher.
        /// </summary>
        async void StartProcess()
        {
            try
            {
                // If previous token exists
                if (_cts.IsCancellationRequested)
                {
                    // A source that was cancelled stays cancelled, so a fresh one is needed before
                    // the worker starts. Otherwise Task.Run and the first ThrowIfStopped would
                    // stop at once.
                    _cts.Dispose();
                    _cts = new CancellationTokenSource();
                }

                LicenseController obj = new LicenseController(ToolDetails.CToolDetails.ToolId, ToolDetails.CToolDetails.ToolName);
                var status = obj.GetLicenceStatus(150000);

                // This flag is read by every split and merge loop to apply DemoRowLimit.
                _isDemoVersion = status == LicenseApi.ToolVersion.DEMO;

                if (_isDemoVersion)
                {
                    MessageBox.Show(
                        "Demo version processes only the first 25 records.\n" +
                        "Professional version processes all records.",
                        ToolDetails.CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Initialize
                _totalFiles = _selectedFiles?.Count ?? 0;
                _completedFiles = 0;
                _successCount = 0;
                _failedCount = 0;

                Progress = 0;
                ProcessedCount = 0;
                IsCompleted = false;
                IsProcessing = true;
                IsIndeterminateProgress = false; // calculate %

                CurrentFileName = ""; //empty
                CurrentFileSize = ""; ///empty
                CurrentFileStatus = ""; //empty
                Status = "Preparing...";

                Recordrow = 0;
                // Clearing the queued flags matters: a flag left set by a post that never ran
                // would otherwise block every later post of that kind.
                lock (_uiUpdateLock)
                {
                    _pendingRecordCounts.Clear();
                    _recordUpdateQueued = false;
                    _progressUpdateQueued = false;
                }

                _recordUpdateStopwatch.Restart();
                _progressUpdateStopwatch.Restart();

                // Runs on the calling UI thread before any work starts. If the destination cannot
                // be written, the IOException lands in the general catch below and the run is
                // marked Failed.
                CreateOutputFolders();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The list must exist before the worker starts, because status and
                    // record-count updates only change entries that are already present.
                    InitializeProcessedFiles(); // Pending List
                });

                // Passing the token means that a token cancelled before the task starts turns the
                // await into an OperationCanceledException. Exceptions rethrown by ProcessFiles
                // also come out here.
                await Task.Run(() => ProcessFiles(), _cts.Token);

                // A stopped run skips the completion message and keeps the state that StopCommand
                // or the handlers already set.
                if (!_cts.IsCancellationRequested)
                {
                    await FinishProcessAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // This is reached when cancellation leaves ProcessFiles uncaught, for example
                // through the ThrowIfStopped at the top of the split loop.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Status = "Process Stopped";
                    IsProcessing = false;
                    IsCompleted = true;
                    IsIndeterminateProgress = false;
                    CurrentFileStatus = "Stopped";
                });
                MessageBox.Show(
                    "Processing cancelled.",
                    ToolDetails.CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception ex)
            {
                // This handles failures rethrown from the merge path and errors during setup, such
                // as folder creation. The exception is logged and the page is set to a finished
                // Failed state.
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Status = "Failed";
                    IsProcessing = false;
                    IsCompleted = true;
                    IsIndeterminateProgress = false;
                });

                MessageBox.Show(
                    ex.Message,
                    ToolDetails.CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Replaces the list with one Pending entry per selected file. It must run on the UI
        /// thread, because ProcessedFiles is bound. Iterating a copy made by ToList keeps the loop
        /// independent of later changes to the source list.
        /// </summary>
        void InitializeProcessedFiles()
        {
            try
            {
                ProcessedFiles.Clear();

                foreach (var csv in _selectedFiles.ToList())
                {
                    ProcessedFiles.Add(new ProcessedFileInfo
                    {
                        FileName = csv.FileName,
                        Size = csv.Size,
                        Status = "Pending",
                        Recordrow = 0
                    });
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
            }
        }
        /// <summary>
        /// Runs on the thread pool. A null or empty selection does nothing, and StartProcess still
        /// shows completion. A merge runs as a single step; a split walks the files one at a time.
        /// </summary>
        void ProcessFiles()
        {
            if (_selectedFiles == null || _selectedFiles.Count == 0)
                return;

            if (!_isSplit)
            {
                try
                {
                    // Checks for a stop before the merge begins, so a Stop pressed during setup
                    // skips the merge entirely.
                    ThrowIfStopped();
                    MergeCsv();
                }
                catch (OperationCanceledException)
                {
                    // A stopped merge is not rethrown. StartProcess then finds the token cancelled
                    // and skips the completion step.
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        CurrentFileStatus = "Aborted By User";
                        Status = "Merge stopped";
                    });
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());

                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        CurrentFileStatus = "Failed";
                        Status = "Merge failed";
                    });
                    // Any other merge failure is rethrown to StartProcess, which logs nothing
                    // further but sets the page to Failed and shows the message.
                    throw;
                }

                return;
            }

            // Iterates a copy of the list, so the main list can be reordered or changed elsewhere
            // without breaking this enumeration.
            foreach (var csv in _selectedFiles.ToList())
            {
                // This call sits outside the per-file try block, so a stop here leaves
                // ProcessFiles entirely and reaches the OperationCanceledException handler in
                // StartProcess.
                ThrowIfStopped();

                try
                {
                    LicenseController obj = new LicenseController(ToolDetails.CToolDetails.ToolId, ToolDetails.CToolDetails.ToolName);
                    var status = obj.GetLicenceStatus(150000);
                    // Only an expired time license triggers the per-item check. When that check
                    // reports the item limit, the loop ends and the remaining files keep their
                    // Pending status.
                    if (status == LicenseApi.ToolVersion.TIME_OVER)
                    {
                        string errorAddingThisFileInLic = "License Limit Exceeded";
                        LicenseApi.ItemStatus itemStatus = obj.GetItemStatusOnAddItem(ToolDetails.CToolDetails.ModuleId, ToolDetails.CToolDetails.ModuleName, csv.Path, ref errorAddingThisFileInLic);
                        if (itemStatus == LicenseApi.ItemStatus.ITEM_LIMIT_EXCEEDED)
                        {
                            Application.Current.Dispatcher.BeginInvoke(() =>
                            {
                                MessageBox.Show(errorAddingThisFileInLic, ToolDetails.CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Warning);
                            });
                            break;
                        }
                    }

                        // BeginInvoke posts the update without waiting, so the worker does not
                        // block. The Processing status may therefore appear slightly after the
                        // split has begun.
                        Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        CurrentFileName = csv.FileName;
                        CurrentFileSize = csv.Size;
                        CurrentFileStatus = "Processing";
                        Status = $"Processing {csv.FileName}";
                        UpdateProcessedFileStatusInternal(csv.FileName, "Processing");
                    });

                    // A missing source still counts toward _completedFiles, so the overall
                    // progress can reach 100% even when files are skipped.
                    if (!ValidateSourcecsv(csv))
                    {
                        UpdateProcessedFileStatus(csv.FileName, "Source file not found");
                        Interlocked.Increment(ref _completedFiles);
                        UpdateProcessedFileCount();
                        UpdateProgress();
                        continue;
                    }

                    SplitCsv(csv);

                    // SplitCsv and the methods under it catch cancellation themselves, so the
                    // token has to be checked here. Breaking at this point skips the
                    // _completedFiles increment at the end of the loop.
                    if (_cts.IsCancellationRequested)
                    {
                        UpdateProcessedFileStatus(csv.FileName, "Aborted By User");
                        Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            CurrentFileStatus = "Aborted By User";
                        });
                        break;
                    }

                    // Copies the final status that the split recorded in the list (Completed,
                    // Failed, Stopped and so on) to the current-file label. If no entry exists,
                    // the label shows Completed.
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        var processed =
                            ProcessedFiles.FirstOrDefault(x =>
                                x.FileName.Equals(csv.FileName, StringComparison.OrdinalIgnoreCase));

                        CurrentFileStatus =
                            processed?.Status ?? "Completed";
                    });
                }
                catch (OperationCanceledException)
                {
                    // Marks the file that was in progress and ends the loop. The files that were
                    // not reached keep their Pending status.
                    UpdateProcessedFileStatus(csv.FileName, "Aborted By User");
                    break;
                }
                catch (Exception ex)
                {
                    // The failure is confined to this file. It is marked Failed, and the loop goes
                    // on to count it and continue with the next file.
                    CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                    UpdateProcessedFileStatus(csv.FileName, "Failed");

                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        CurrentFileStatus = "Failed";
                    });
                }

                // Runs for completed and failed files alike. UpdateProgress forces its post, so
                // the per-file percentage is not lost to throttling.
                Interlocked.Increment(ref _completedFiles);
                UpdateProcessedFileCount();
                UpdateProgress();
            }
        }

        /// <summary>
        /// Reads the counter once, so the posted closure shows a consistent snapshot even if the
        /// worker increments the counter again before the UI runs the closure.
        /// </summary>
        private void UpdateProcessedFileCount()
        {
            int completed;
            try
            {
                completed = Volatile.Read(ref _completedFiles);

                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        ProcessedCount = completed;
                        Status = $"Processed {completed} of {_totalFiles} file(s)";
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                    }
                });
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
            }
        }
        /// <summary>
        /// Uses whole files only. For example, with 3 of 4 files done, progress is 300/4 = 75. The
        /// post is forced, so it bypasses the 100 ms window.
        /// </summary>
        private void UpdateProgress()
        {
            try
            {
                if (_totalFiles <= 0)
                    return;

                double progress = ((_completedFiles * 100.0) / _totalFiles);

                progress = Math.Clamp(progress, 0, 100);

                QueueProgressUpdate(progress, $"Processed {_completedFiles} of {_totalFiles} file(s)",  true);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
            }
        }

        /// <summary>
        /// Adds the current file's share to the finished files. For example, with 1 of 4 files done
        /// and page 2 of 5, progress is 25 + 40/4 = 35, shown as "Processing 35%".
        /// </summary>
        private void UpdateProgress(int currentPage, int totalPages)
        {
            try
            {
                if (_totalFiles <= 0 || totalPages <= 0)
                    return;

                // Completed files percentage
                double completedFilesPercentage = (_completedFiles * 100.0) / _totalFiles;

                // Current file percentage contribution
                double currentFilePercentage = (currentPage * 100.0) / totalPages;

                // Convert current file % into total %
                double totalProgress =
                    completedFilesPercentage +
                    (currentFilePercentage / _totalFiles);

                totalProgress = Math.Clamp(totalProgress, 0, 100);

                QueueProgressUpdate(totalProgress,$"Processing {totalProgress:0}%",false);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
            }
        }

        /// <summary>
        /// Coalesces progress posts. The newest values are always stored. A post goes to the
        /// dispatcher only if it is forced or the interval has passed, and only when no post is
        /// already waiting.
        /// </summary>
        private void QueueProgressUpdate(double progress, string status,bool force)
        {
            try
            {
                lock (_uiUpdateLock)
                {
                    // These values are stored even when the call is throttled, so the next post
                    // that runs shows the newest progress rather than the value that opened the
                    // window.
                    _pendingProgress = progress;
                    _pendingStatus = status;

                    if (!force && _progressUpdateStopwatch.ElapsedMilliseconds < UiUpdateIntervalMs)
                    {
                        return;
                    }

                    // A waiting post reads _pendingProgress when it runs, so it will pick up the
                    // values just stored. Even a forced call can stop here without losing its
                    // value.
                    if (_progressUpdateQueued)
                    {
                        return;
                    }

                    _progressUpdateQueued = true;
                    _progressUpdateStopwatch.Restart();
                }

                // The callback copies the pending values and clears the queued flag under the
                // lock, then sets the bound properties outside it. Clearing the flag before the UI
                // work lets the next update queue right away.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        double progressValue;
                        string statusValue;

                        lock (_uiUpdateLock)
                        {
                            progressValue = _pendingProgress;
                            statusValue = _pendingStatus;
                            _progressUpdateQueued = false;
                        }

                        Progress = Math.Clamp(progressValue, 0, 100);
                        Status = statusValue;
                        IsIndeterminateProgress = false;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                    }
                });
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
            }
        }

        /// <summary>
        /// Uses object.Equals, so setting an equal value, including an equal double or the same
        /// string content, returns false and raises no change notification.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Reads physical lines lazily, with no handling for quoted line breaks. The file is opened
        /// on the first MoveNext and closed when the enumerator is disposed or the end is reached.
        /// </summary>
        private IEnumerable<string> ReadCsv(string path, CancellationToken token)
        {
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8);

            while (!reader.EndOfStream)
            {
                token.ThrowIfCancellationRequested();

                string line = reader.ReadLine();
                if (line == null)
                    continue;

                yield return line;
            }
        }

        /// <summary>
        /// Yields logical CSV records built by ReadCsvRecord. The file opens on the first MoveNext.
        /// FileShare.ReadWrite lets it read a file another process holds open for writing, and the
        /// UTF-8 reader also detects a byte-order mark.
        /// </summary>
        private IEnumerable<string> ReadCsvLines(string path, CancellationToken token)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream, Encoding.UTF8, true);

            while (!reader.EndOfStream)
            {
                token.ThrowIfCancellationRequested();

                string record = ReadCsvRecord(reader);
                if (record == null)
                    continue;

                yield return record;
            }
        }

        // One CSV record: a quoted field continues on the next line
        private static string ReadCsvRecord(StreamReader reader)
        {
            // Returns null only at the end of the stream, which the callers skip.
            string record = reader.ReadLine();

            // An odd number of quote characters means a quoted field is still open, so the next
            // physical line is appended. For example, a,"b followed by c",d becomes one record
            // with two quotes. Escaped "" pairs add two and keep the parity unchanged.
            while (record != null && record.Count(c => c == '"') % 2 != 0 && !reader.EndOfStream)
                record += Environment.NewLine + reader.ReadLine();

            return record;
        }

        /// <summary>
        /// Takes up to keepRows items from an enumerator the caller already owns. It stops early if
        /// the input runs out, so the result can be shorter than keepRows.
        /// </summary>
        private List<string> ReadHeaderRows(IEnumerator<string> reader, int keepRows)
        {
            var rows = new List<string>();

            for (int i = 0; i < keepRows; i++)
            {
                if (!reader.MoveNext())
                    break;

                rows.Add(reader.Current);
            }

            return rows;
        }

        /// <summary>
        /// Counts records after an optional header and keepRows kept rows. For example, with a
        /// header, keepRows 2 and 10 records, the result is 10 - 1 - 2 = 7. Cancellation is
        /// rethrown without logging; other errors are logged and rethrown.
        /// </summary>
        private int CountDataRows(string path, bool hasHeader, int keepRows, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();

                int count = 0;

                using var reader = ReadCsvLines(path, token).GetEnumerator();

                // An empty file with a header returns 0 before any rows are skipped.
                if (hasHeader && !reader.MoveNext())
                    return 0;

                // A negative keepRows is treated as 0.
                int rowsToSkip = Math.Max(0, keepRows);

                for (int i = 0; i < rowsToSkip; i++)
                {
                    token.ThrowIfCancellationRequested();

                    if (!reader.MoveNext())
                        return count;
                }

                while (reader.MoveNext())
                {
                    token.ThrowIfCancellationRequested();
                    count++;
                }

                return count;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                throw;
            }
        }

        /// <summary>
        /// Stores the count for the source file name and pushes an unforced record-count update.
        /// Errors are logged rather than thrown, so a display failure does not stop the split.
        /// </summary>
        private void UpdateOutputRecordCount(CSVFile source, int dataRows)
        {
            try
            {
                if (!_outputRecordCounts.ContainsKey(source.FileName))
                {
                    _outputRecordCounts[source.FileName] = 0;
                }

                _outputRecordCounts[source.FileName] = dataRows;
                UpdateRecordCount(source.FileName, dataRows, false);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
            }
        }

        /// <summary>
        /// Reads _cts on every call rather than a captured token, so it always checks the source
        /// that is current at the time of the call.
        /// </summary>
        private void ThrowIfStopped()
        {
            if (_cts.IsCancellationRequested)
                throw new OperationCanceledException();
        }

        /// <summary>
        /// Has the same outcome as ThrowIfStopped: it throws only when the token is cancelled.
        /// </summary>
        private void CheckStop()
        {
            if (_cts.IsCancellationRequested)
                ThrowIfStopped();
        }

        #region FolderCreation
        /// <summary>
        /// Maps a source path to its own part subfolder. It is filled only for splits with
        /// CreateFolder set, and it is cleared at the start of every CreateOutputFolders call.
        /// </summary>
        private readonly Dictionary<string, string> _csvFolders = new();
        /// <summary>
        /// Chooses _sessionFolder and creates the directories before any file is read. A split gets
        /// a per-run folder with one subfolder per input file; a merge gets a per-day folder.
        /// </summary>
        void CreateOutputFolders()
        {
            _csvFolders.Clear();

            if (_isSplit)
            {
                // Without CreateFolder, parts go straight into the destination and the folder map
                // stays empty. GetcsvOutputFolder then returns DestinationPath.
                if (!_splitOptions.CreateFolder)
                {
                    _sessionFolder = DestinationPath;
                    return;
                }

                // The stamp goes down to the second, so two split runs started in different
                // seconds get separate session folders.
                string timeStamp = DateTime.Now.ToString("yyyyMMdd-HH-mm-ss");

                _sessionFolder = Path.Combine(
                    DestinationPath,
                    "Solrevo CSV Split and Merge_" + timeStamp);

                Directory.CreateDirectory(_sessionFolder);

                foreach (var csv in _selectedFiles)
                {
                    string folderName = MakeValidFolderName(Path.GetFileNameWithoutExtension(csv.FileName));

                    // Adds numeric suffixes to avoid clashes. For example, if a folder named
                    // report already exists, the next is report_1, then report_2. This keeps two
                    // inputs with the same file name from different directories apart.
                    int i = 1;
                    string baseName = folderName;

                    while (Directory.Exists(Path.Combine(_sessionFolder, folderName)))
                    {
                        folderName = $"{baseName}_{i}";
                        i++;
                    }

                    string folderPath = Path.Combine(_sessionFolder, folderName);

                    Directory.CreateDirectory(folderPath);

                    // Keyed by the full source path, not the file name, so those two same-named
                    // inputs map to different folders.
                    _csvFolders[csv.Path] = folderPath;
                }
            }
            else
            {
                // The stamp holds only the day, so merges on the same day share this folder.
                // Uniqueness within it comes from GetMergeOutputFolder and
                // GetUniqueMergedFileName.
                string timeStamp = DateTime.Now.ToString("yyyyMMdd");

                _sessionFolder = Path.Combine(
                    DestinationPath,
                    "Solrevo CSV Split and Merge_" + timeStamp);                  
                Directory.CreateDirectory(_sessionFolder);
            }
        }
        /// <summary>
        /// Builds Merged-&lt;stamp&gt;&lt;extension&gt; inside a fresh Merged-&lt;stamp&gt; folder.
        /// If that name exists, it tries Merged-&lt;stamp&gt;-1, then -2, and so on, until the name
        /// is free.
        /// </summary>
        string GetUniqueMergedFileName(string extension)
        {
            string timeStamp =
                DateTime.Now.ToString("dd-MM-yy-HH-mm-ss");

            // This call also creates the folder, so the folder exists even if writing the file
            // later fails.
            string outputFolder = GetMergeOutputFolder();

            string fileName =
                $"Merged-{timeStamp}{extension}";

            string outputPath =
                Path.Combine(outputFolder, fileName);

            int i = 1;

            while (File.Exists(outputPath))
            {
                fileName =
                    $"Merged-{timeStamp}-{i}{extension}";

                outputPath =
                    Path.Combine(outputFolder, fileName);

                i++;
            }

            return outputPath;
        }
        /// <summary>
        /// Returns the destination when CreateFolder is off; otherwise the mapped subfolder. A path
        /// missing from the map falls back to the session folder.
        /// </summary>
        string GetcsvOutputFolder(CSVFile csv)
        {
            if (!_splitOptions.CreateFolder)
                return DestinationPath;

            if (_csvFolders.TryGetValue(csv.Path, out string folder))
                return folder;

            return _sessionFolder;
        }
        /// <summary>
        /// Creates a subfolder named by the current second inside _sessionFolder. Existing folders
        /// are reused rather than renamed.
        /// </summary>
        string GetMergeOutputFolder()
        {
            string timeStamp = DateTime.Now.ToString("dd-MM-yy-HH-mm-ss");

            string folderName = "Merged-" + timeStamp;

            string folderPath = Path.Combine(_sessionFolder, folderName);

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            return folderPath;
        }
        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars lists with an underscore. For
        /// example, a:b becomes a_b on Windows.
        /// </summary>
        string MakeValidFolderName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }
        /// <summary>
        /// Called from AddProcessedFile on the calling thread. Only the status Completed, compared
        /// case-insensitively, counts as a success; every other status counts as a failure.
        /// </summary>
        void UpdateProcessResult(string status)
        {
            if (status.Equals("Completed", StringComparison.OrdinalIgnoreCase))
            {
                _successCount++;
            }
            else
            {
                _failedCount++;
            }
        }
        /// <summary>
        /// Sets the final bound state and runs a blocking full garbage collection on the UI thread,
        /// then shows the completion message. It runs entirely inside one Invoke call, so the
        /// caller waits until the message box is closed.
        /// </summary>
        void FinishProcess()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Progress = 100;
                CurrentFileName = "";
                IsProcessing = false;
                IsCompleted = true;
                IsIndeterminateProgress = false;
                Status = "Processing completed";

                // CompactOnce applies to the next full blocking collection only, so the collection
                // that follows also compacts the large object heap.
                System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                    System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;

                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();

                MessageBox.Show(
                    "Processing completed.",
                    ToolDetails.CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            });
        }
        /// <summary>
        /// Returns true when the file exists. Otherwise, on the UI thread, it records the missing
        /// file in ProcessedFiles and removes it from the home page's list, matched by path without
        /// regard to case.
        /// </summary>
        bool ValidateSourcecsv(CSVFile csv)
        {
            if (File.Exists(csv.Path))
                return true;

            Application.Current.Dispatcher.Invoke(() =>
            {
                AddProcessedFile(csv.FileName, csv.Size, "Source file not found");

                var homeVm = MainViewModel.Instance.HomePage;
                if (homeVm != null)
                {
                    var fileToRemove = homeVm.CSVFiles.FirstOrDefault(x => x.Path.Equals(csv.Path, StringComparison.OrdinalIgnoreCase));

                    if (fileToRemove != null)
                    {
                        homeVm.CSVFiles.Remove(fileToRemove);
                    }
                }
            });

            return false;
        }
        /// <summary>
        /// Inserts or updates an entry by file name, ignoring case, so two inputs with the same
        /// file name share one entry. Invoke blocks the worker until the UI thread has applied the
        /// change.
        /// </summary>
        void AddProcessedFile(string fileName, string size, string status)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var existing = ProcessedFiles.FirstOrDefault(x => x.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    ProcessedFiles.Add(new ProcessedFileInfo
                    {
                        FileName = fileName,
                        Size = size,
                        Status = status,
                        Recordrow = 0
                    });
                }
                else
                {
                    existing.Size = size;
                    existing.Status = status;
                }
            });

            // Runs after the UI update on the calling thread. Each call adds to the counters, so a
            // file recorded twice is counted twice.
            UpdateProcessResult(status);
        }
        #endregion

        #region SplitProcess
        /// <summary>
        /// Sends the file to the splitter chosen by SplitType. The splitters record their own
        /// result, so the catch blocks here only cover exceptions that escape them.
        /// </summary>
        void SplitCsv(CSVFile csv)
        {
            try
            {
                if (_cts.IsCancellationRequested)
                    return;

                switch (_splitOptions.SplitType)
                {
                    case SplitType.Record:
                        SplitByRecord(csv);
                        break;

                    case SplitType.Size:
                        SplitBySize(csv);
                        break;

                    case SplitType.Row:
                        SplitByRow(csv);
                        break;

                    default:
                        // An unrecognised split type is recorded as a result, which counts it as a
                        // failure in UpdateProcessResult.
                        AddProcessedFile(csv.FileName, csv.Size, "Invalid Split Type");
                        break;
                }
            }

            catch (OperationCanceledException)
            {
                AddProcessedFile(csv.FileName, csv.Size, "Cancelled");
            }

            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                AddProcessedFile(csv.FileName, csv.Size, "Failed");
            }
        }

        /// <summary>
        /// Writes parts of recordCount data rows each, with the header rows repeated at the top of
        /// every part. For example, with a header, recordCount 3 and 7 data rows, it writes name_1,
        /// name_2 and name_3 holding 3, 3 and 1 rows plus the header.
        /// </summary>
        void SplitByRecord(CSVFile csv)
        {
            try
            {
                ThrowIfStopped();

                int recordCount = _splitOptions.RecordCount;

                // A count below 1 would never end a part, so it is rejected and recorded as a
                // result instead.
                if (recordCount < 1)
                {
                    AddProcessedFile(csv.FileName, csv.Size, "Invalid Record Count");
                    return;
                }

                string outputFolder = GetcsvOutputFolder(csv);
                Directory.CreateDirectory(outputFolder);

                int outputCount = 0;
                int indexer = 1;

                // The forced reset clears any count left in the file's row from an earlier display
                // before new counts arrive.
                UpdateRecordCount(csv.FileName, 0, true);

                using var reader = ReadCsvLines(csv.Path, _cts.Token).GetEnumerator();

                string header = null;

                // A single header is taken only when the file has a header row and KeepHeaderRows
                // is off. The two options are alternatives, so at most one kind of repeated row is
                // used.
                if (_splitOptions.HasHeaderRow && !_splitOptions.KeepHeaderRows && reader.MoveNext())
                {
                    header = reader.Current;
                }

                var headerRows = new List<string>();

                // With KeepHeaderRows, the first KeepFirstRows records become the repeated block.
                // A negative setting keeps none, and a short file keeps what it has.
                if (_splitOptions.KeepHeaderRows)
                {
                    int rowsToKeep = Math.Max(0, _splitOptions.KeepFirstRows);

                    for (int i = 0; i < rowsToKeep; i++)
                    {
                        ThrowIfStopped();

                        if (!reader.MoveNext())
                            break;

                        headerRows.Add(reader.Current);
                    }
                }

                int demoRows = 0;
                long processedBytes = 0;
                while (true)
                {
                    ThrowIfStopped();

                    var rows = new List<string>();

                    // Every part starts with the repeated block or the single header before its
                    // data rows are added.
                    if (_splitOptions.KeepHeaderRows)
                        rows.AddRange(headerRows);
                    else if (header != null)
                        rows.Add(header);

                    int count = 0;

                    while (count < recordCount)
                    {
                        ThrowIfStopped();

                        if (!reader.MoveNext())
                            break;

                        var row = reader.Current;

                        rows.Add(row);
                        // Tracks the UTF-8 size of each data row plus one newline, as an estimate
                        // of how far through the source file the split is. Header rows are not
                        // counted.
                        processedBytes += Encoding.UTF8.GetByteCount(row) + Encoding.UTF8.GetByteCount(Environment.NewLine);
                        count++;
                        demoRows++;
                        // The live count includes the repeated header rows of the part being
                        // built, because it adds rows.Count.
                        UpdateRecordCount(csv.FileName, outputCount + rows.Count, false);

                        if (_isDemoVersion && demoRows >= DemoRowLimit)
                            break;
                    }

                    // When no data row was read, the loop ends without saving, so no part ever
                    // holds only header rows.
                    if (count == 0)
                        break;

                    SaveOutputFile(csv, rows, outputFolder, indexer);

                    // The running total includes the repeated header rows of every saved part.
                    // That total is what the list shows as the file's record count.
                    outputCount += rows.Count;
                    UpdateRecordCount(csv.FileName, outputCount, false);
                    UpdateProgressByBytes(csv, processedBytes);
                    indexer++;

                    // Within the inner loop, demoRows reaching the limit ends only the part. This
                    // second check ends the file as well.
                    if (_isDemoVersion && demoRows >= DemoRowLimit)
                        break;
                }
                UpdateRecordCount(csv.FileName, outputCount, true);
                AddProcessedFile(csv.FileName, csv.Size, "Completed");
            }
            catch(OperationCanceledException)
            {
                UpdateRecordCount(csv.FileName, 0, true);
                UpdateProcessedFileStatus(csv.FileName, "Stopped");
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                UpdateProcessedFileStatus(csv.FileName, "Failed");
            }
        }

        /// <summary>
        /// Works like SplitByRecord but takes SplitEveryRow as the part size and reports no byte
        /// progress. For example, 5 data rows with a size of 2 give parts of 2, 2 and 1 rows, each
        /// with the header rows on top.
        /// </summary>
        void SplitByRow(CSVFile csv)
        {
            try
            {
                ThrowIfStopped();

                int rowsPerFile = _splitOptions.SplitEveryRow;

                // A size below 1 is rejected and recorded as a result, because a part of that size
                // could never be filled.
                if (rowsPerFile < 1)
                {
                    AddProcessedFile(
                        csv.FileName,
                        csv.Size,
                        "Invalid Row Count");
                    return;
                }

                string outputFolder =
                    GetcsvOutputFolder(csv);

                Directory.CreateDirectory(outputFolder);

                using var reader = ReadCsvLines(
                    csv.Path,
                    _cts.Token).GetEnumerator();

                string header = null;

                if (_splitOptions.HasHeaderRow &&
                    !_splitOptions.KeepHeaderRows &&
                    reader.MoveNext())
                {
                    header = reader.Current;
                }

                var headerRows = new List<string>();

                if (_splitOptions.KeepHeaderRows)
                {
                    int rowsToKeep =
                        Math.Max(0,
                        _splitOptions.KeepFirstRows);

                    for (int i = 0;
                         i < rowsToKeep;
                         i++)
                    {
                        ThrowIfStopped();

                        if (!reader.MoveNext())
                            break;

                        headerRows.Add(reader.Current);
                    }
                }

                // processedRows adds rows.Count for each saved part, so like SplitByRecord it
                // includes the repeated header rows.
                int processedRows = 0;
                int indexer = 1;
                UpdateRecordCount(csv.FileName, 0, true);
                int demoRows = 0;

                while (true)
                {
                    ThrowIfStopped();

                    var rows = new List<string>();

                    if (_splitOptions.KeepHeaderRows)
                        rows.AddRange(headerRows);
                    else if (header != null)
                        rows.Add(header);

                    int rowCounter = 0;

                    while (rowCounter < rowsPerFile)
                    {
                        ThrowIfStopped();

                        if (!reader.MoveNext())
                            break;

                        rows.Add(reader.Current);

                        rowCounter++;
                        demoRows++;
                        UpdateRecordCount(csv.FileName, processedRows + rows.Count, false);

                        if (_isDemoVersion && demoRows >= DemoRowLimit)
                            break;
                    }

                    // A pass that reads no data row ends the loop without writing a part.
                    if (rowCounter == 0)
                        break;

                    SaveOutputFile(csv, rows, outputFolder, indexer);
                    processedRows += rows.Count;
                    UpdateRecordCount(csv.FileName, processedRows, false);
                    indexer++;

                    if (_isDemoVersion && demoRows >= DemoRowLimit)
                        break;
                }
                UpdateRecordCount(csv.FileName, processedRows, true);
                AddProcessedFile(csv.FileName, csv.Size, "Completed");
            }
            catch (OperationCanceledException)
            {
                UpdateProcessedFileStatus(csv.FileName, "Stopped");
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                UpdateProcessedFileStatus(csv.FileName, "Failed");
            }
        }

        /// <summary>
        /// Splits parts by a byte budget. CSV and TXT go to the streaming writer. Other formats
        /// buffer each part as a list of rows, because the workbook savers need the whole part at
        /// once.
        /// </summary>
        void SplitBySize(CSVFile csv)
        {
            // Guarantees that the file ends with exactly one final status in the list. If no
            // branch records one, the finally block adds Failed.
            bool resultAdded = false;

            try
            {
                ThrowIfStopped();
                long maxBytes = _splitOptions.SizeBytes;

                if (maxBytes <= 0)
                {
                    AddProcessedFile(csv.FileName, csv.Size, "Invalid Size");
                    resultAdded = true;
                    return;
                }

                string outputFolder = GetcsvOutputFolder(csv);

                // Normalises the output type. For example, " xlsx " becomes "XLSX", and a null
                // type is treated as CSV.
                string extension = (_splitOptions.OutputType ?? "CSV")
                    .Trim()
                    .ToUpperInvariant();

                // CSV / TXT -> streaming architecture
                if (extension == "CSV" || extension == "TXT")
                {
                    // SplitBySizeStreaming catches its own cancellation and errors, so these catch
                    // blocks only see exceptions from outside its try block.
                    try
                    {
                        // Records Completed, Stopped or Failed itself
                        SplitBySizeStreaming(
                            csv,
                            outputFolder,
                            maxBytes,
                            extension);

                        resultAdded = true;
                    }
                    catch (OperationCanceledException)
                    {
                        AddProcessedFile(
                            csv.FileName,
                            csv.Size,
                            "Stopped");

                        resultAdded = true;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            ex.ToString(),
                            CLogger.getLineNumber(),
                            CLogger.getMethodName());

                        AddProcessedFile(
                            csv.FileName,
                            csv.Size,
                            "Failed");

                        resultAdded = true;
                    }

                    // Returning here still runs the finally block, which skips adding a status
                    // because resultAdded is already true.
                    return;
                }

                    // The budget below counts the UTF-8 CSV text of the rows, not the size of the
                    // saved workbook file, so output parts in spreadsheet formats can be larger or
                    // smaller than maxBytes.
                    using var reader = ReadCsvLines(csv.Path, _cts.Token).GetEnumerator();

                    // Consumes the kept rows before the header check. With KeepHeaderRows on, the
                    // single-header branch below is skipped, so no record is read twice.
                    var rowsToRepeat = GetRowsToRepeat(reader);

                    string? headerRow = null;

                    // If Keep Header Rows is NOT enabled,
                    // preserve and repeat a single CSV header row.
                    if (!_splitOptions.KeepHeaderRows &&
                        _splitOptions.HasHeaderRow &&
                        reader.MoveNext())
                    {
                        headerRow = reader.Current;
                    }

                    int part = 1;
                    int totalRows = 0;

                    var currentOutput = new List<string>();

                    if (_splitOptions.KeepHeaderRows)
                    {
                        currentOutput.AddRange(rowsToRepeat);
                    }
                    else if (headerRow != null)
                    {
                        currentOutput.Add(headerRow);
                    }

                    // Starts the budget at the joined size of the repeated rows, which has one
                    // newline fewer than the number of lines.
                    long currentBytes =
                        Encoding.UTF8.GetByteCount(
                            string.Join(Environment.NewLine, currentOutput));

                    // Caps the lines per part at the row limit of the target sheet format: 65,536
                    // for XLS, 1,048,576 for XLSX, and no practical limit otherwise.
                    int maximumRowsForOutput = GetMaximumRowsForOutput(extension);
                    int rowsInCurrentFile = 0;
                    long processedBytes = 0;

                    string? line;

                    if (maximumRowsForOutput <= 0)
                    {
                        throw new InvalidOperationException(
                            "Maximum rows for output must be greater than zero.");
                    }

                while (reader.MoveNext())
                {
                    ThrowIfStopped();
                    line = reader.Current;

                    long lineBytes =
                        Encoding.UTF8.GetByteCount(line) +
                        Encoding.UTF8.GetByteCount(Environment.NewLine);

                    // The number of repeated lines that a fresh buffer starts with. A buffer with
                    // no more lines than this holds no data.
                    int minimumRows =
                        _splitOptions.KeepHeaderRows
                            ? rowsToRepeat.Count
                            : headerRow != null
                                ? 1
                                : 0;

                    // For example, with maxBytes 100, a 7-byte header and 50-byte lines, the first
                    // line gives 57, which fits. The second would give 107, so the header and one
                    // row are saved and a new part begins. A part always takes at least one data
                    // row, even one larger than the budget.
                    bool exceedsMaximumBytes =
                        currentOutput.Count > minimumRows &&
                        currentBytes + lineBytes > maxBytes;

                    // The limit counts header lines too, so an XLS part with one header line holds
                    // at most 65,535 data rows.
                    bool exceedsFormatRowLimit =
                        currentOutput.Count >= maximumRowsForOutput;

                    if (exceedsMaximumBytes || exceedsFormatRowLimit)
                    {
                        // A buffer that holds only its repeated rows is thrown away instead of
                        // being saved as an empty part, and the part number is not advanced.
                        if (currentOutput.Count > minimumRows)
                        {
                            SaveOutputFile(
                                csv,
                                currentOutput,
                                outputFolder,
                                part);

                            totalRows += currentOutput.Count;
                            part++;
                        }

                        // A new list replaces the old one, so the saved list is not changed after
                        // SaveOutputFile has used it.
                        currentOutput = new List<string>();

                        if (_splitOptions.KeepHeaderRows)
                        {
                            currentOutput.AddRange(
                                rowsToRepeat);
                        }
                        else if (headerRow != null)
                        {
                            currentOutput.Add(headerRow);
                        }

                        currentBytes =
                            Encoding.UTF8.GetByteCount(
                                string.Join(
                                    Environment.NewLine,
                                    currentOutput));
                    }

                    currentOutput.Add(line);

                    currentBytes += lineBytes;
                    rowsInCurrentFile++;
                    processedBytes += lineBytes;

                    try
                    {
                        // The shown count includes header lines in saved parts and in the current
                        // buffer.
                        UpdateOutputRecordCount(
                            csv,
                            totalRows + currentOutput.Count);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            ex.ToString(),
                            CLogger.getLineNumber(),
                            CLogger.getMethodName());
                    }

                    try
                    {
                        UpdateProgressByBytes(csv, processedBytes);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            ex.ToString(),
                            CLogger.getLineNumber(),
                            CLogger.getMethodName());
                    }

                    // rowsInCurrentFile counts every data row of this input file, so in a demo
                    // license the split stops after DemoRowLimit rows in total.
                    if (_isDemoVersion && rowsInCurrentFile >= DemoRowLimit)
                        break;
                }

                int minimumRowsRemaining =
                    _splitOptions.KeepHeaderRows
                        ? rowsToRepeat.Count
                        : headerRow != null
                            ? 1
                            : 0;

                // The last buffer is saved only when it holds data, using the current part number.
                if (currentOutput.Count > minimumRowsRemaining)
                {
                    SaveOutputFile(
                        csv,
                        currentOutput,
                        outputFolder,
                        part);

                    totalRows += currentOutput.Count;

                    try
                    {
                        UpdateOutputRecordCount(
                            csv,
                            totalRows);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            ex.ToString(),
                            CLogger.getLineNumber(),
                            CLogger.getMethodName());
                    }
                }

                // This status is recorded even if the input had no data rows and no part was
                // written.
                AddProcessedFile(
                    csv.FileName,
                    csv.Size,
                    "Completed");

                resultAdded = true;
            }
            catch (OperationCanceledException)
            {
                // Recording the status is wrapped in its own try block, so a failure to update the
                // list is logged rather than thrown out of the handler.
                try
                {
                    AddProcessedFile(
                        csv.FileName,
                        csv.Size,
                        "Stopped");

                    resultAdded = true;
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(
                        ex.ToString(),
                        CLogger.getLineNumber(),
                        CLogger.getMethodName());
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.ToString(),
                    CLogger.getLineNumber(),
                    CLogger.getMethodName());

                try
                {
                    AddProcessedFile(
                        csv.FileName,
                        csv.Size,
                        "Failed");

                    resultAdded = true;
                }
                catch (Exception innerEx)
                {
                    CLogger.GetObject().WriteLog(
                        innerEx.ToString(),
                        CLogger.getLineNumber(),
                        CLogger.getMethodName());
                }
            }
            finally
            {
                // Covers any path that ends without a recorded result, such as an exception thrown
                // while recording one.
                if (!resultAdded)
                {
                    try
                    {
                        AddProcessedFile(
                            csv.FileName,
                            csv.Size,
                            "Failed");
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            ex.ToString(),
                            CLogger.getLineNumber(),
                            CLogger.getMethodName());
                    }
                }
            }
        }
        /// <summary>
        /// Streams CSV or TXT records straight to part files without buffering whole parts. Each
        /// part is opened by StartPart, filled until the next record would exceed maxBytes, then
        /// flushed and closed. It records Completed, Stopped or Failed itself.
        /// </summary>
        private void SplitBySizeStreaming(CSVFile csv, string outputFolder, long maxBytes, string extension)
        {
            try
            {
                ThrowIfStopped();

                // 64 KB buffers on both the input stream and the reader cut down the number of
                // read calls on large files. FileShare.ReadWrite lets it read a source that
                // another process is still writing.
                using var inputFileStream = new FileStream(csv.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024);
                using var reader = new StreamReader(inputFileStream, Encoding.UTF8, true, 64 * 1024);

                // The file length, taken once, is used for the final progress post so the current
                // file ends at 100%.
                long totalFileBytes = inputFileStream.Length;
                long processedBytes = 0;
                int part = 1;
                int rowsInCurrentFile = 0;
                // Shared by StartPart and the read loop. It is null between closing one part and
                // opening the next, and the finally block below disposes whatever is still open.
                StreamWriter? writer = null;

                try
                {
                    long currentBytes = 0;
                    int dataRowsInCurrentPart = 0;

                    string? headerRow = null;

                    // The header is read with ReadCsvRecord, so a header with a quoted line break
                    // stays one record.
                    if (_splitOptions.HasHeaderRow &&
                        !_splitOptions.KeepHeaderRows &&
                        !reader.EndOfStream)
                    {
                        headerRow = ReadCsvRecord(reader);
                    }

                    var duplicateRows = new List<string>();

                    if (_splitOptions.KeepHeaderRows)
                    {
                        int rowsToKeep = Math.Max(0, _splitOptions.KeepFirstRows);

                        for (int i = 0; i < rowsToKeep; i++)
                        {
                            ThrowIfStopped();

                            if (reader.EndOfStream)
                                break;

                            string? row = ReadCsvRecord(reader);
                            if (row != null)
                                duplicateRows.Add(row);
                        }
                    }

                    int totalOutputRows = 0;

                    // Opens <name>_<part>.csv or .txt and writes the repeated rows first. It
                    // resets the byte and data-row counters so that the budget for the new part
                    // includes those header bytes.
                    void StartPart()
                    {
                        string fileExtension =
                            extension.Equals("TXT", StringComparison.OrdinalIgnoreCase)
                                ? ".txt"
                                : ".csv";

                        string outputFileName =
                            $"{Path.GetFileNameWithoutExtension(csv.FileName)}_{part}{fileExtension}";

                        string outputPath =
                            Path.Combine(outputFolder, outputFileName);

                        Directory.CreateDirectory(outputFolder);

                        // FileMode.Create replaces a part left by an earlier run with the same
                        // name. FileShare.Read lets others read the part while it is being
                        // written.
                        var outputFileStream = new FileStream(
                            outputPath,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.Read,
                            64 * 1024);

                        // UTF8Encoding(false) writes no byte-order mark, so every part starts
                        // directly with its header text.
                        writer = new StreamWriter(
                            outputFileStream,
                            new UTF8Encoding(false),
                            64 * 1024);

                        currentBytes = 0;
                        dataRowsInCurrentPart = 0;

                        if (_splitOptions.KeepHeaderRows)
                        {
                            foreach (var row in duplicateRows)
                            {
                                writer.WriteLine(row);

                                currentBytes += Encoding.UTF8.GetByteCount(row) + Encoding.UTF8.GetByteCount(Environment.NewLine);
                            }

                            // The running output count includes the repeated rows of every part,
                            // the same way the buffered splitters count them.
                            totalOutputRows += duplicateRows.Count;
                        }
                        else if (headerRow != null)
                        {
                            writer.WriteLine(headerRow);

                            currentBytes +=
                                Encoding.UTF8.GetByteCount(headerRow) +
                                Encoding.UTF8.GetByteCount(Environment.NewLine);

                            totalOutputRows++;
                        }

                        UpdateRecordCount(csv.FileName, totalOutputRows, forceUpdate: false);
                    }

                    // The forced reset clears the file's shown count before StartPart posts its
                    // own unforced count.
                    UpdateRecordCount(csv.FileName, 0, true);   // reset counters immediately
                    StartPart();

                    while (!reader.EndOfStream)
                    {
                        ThrowIfStopped();

                        string? line = ReadCsvRecord(reader);
                        if (line == null)
                            continue;

                        // Position is the position of the underlying stream, which runs ahead of
                        // the parsed text by up to one 64 KB buffer. Progress therefore moves in
                        // buffer-sized steps.
                        processedBytes = inputFileStream.Position;

                        long lineBytes =
                            Encoding.UTF8.GetByteCount(line) +
                            Encoding.UTF8.GetByteCount(Environment.NewLine);

                        // For example, with maxBytes 100, a header of 8 bytes plus 2 for the
                        // newline, and data lines of 50 bytes: the first line gives 60, and the
                        // second would give 110. So each part holds the header and one line. The
                        // dataRowsInCurrentPart check ensures that a line larger than the budget
                        // still gets written.
                        if (dataRowsInCurrentPart > 0 && (currentBytes + lineBytes) > maxBytes)
                        {
                            // The writer is flushed and disposed before StartPart replaces it, so
                            // no buffered text is lost and the part file is closed.
                            writer.Flush();
                            writer.Dispose();
                            writer = null;

                            part++;
                            StartPart();
                        }

                        writer.WriteLine(line);

                        currentBytes += lineBytes;
                        dataRowsInCurrentPart++;
                        rowsInCurrentFile++;
                        totalOutputRows++;
                        UpdateRecordCount(csv.FileName, totalOutputRows, forceUpdate: false);
                        UpdateProgressByBytes(csv, processedBytes);

                        // rowsInCurrentFile is never reset between parts, so the demo limit
                        // applies to the whole input file.
                        if (_isDemoVersion && rowsInCurrentFile >= DemoRowLimit)
                            break;
                    }

                    writer?.Flush();
                    writer?.Dispose();
                    writer = null;

                    UpdateRecordCount(csv.FileName, totalOutputRows, forceUpdate: true);
                    UpdateProgressByBytes(csv, totalFileBytes);
                    AddProcessedFile(csv.FileName, csv.Size, "Completed");
                }
                finally
                {
                    // If an exception leaves the loop with a part open, this still closes it.
                    // Parts written up to that point remain on disk.
                    try
                    {
                        writer?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // This is recorded here, so the catch in SplitBySize does not run for the same
                // stop.
                AddProcessedFile(csv.FileName, csv.Size, "Stopped");
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                AddProcessedFile(csv.FileName, csv.Size, "Failed");
            }
        }
        /// <summary>
        /// Writes one part named &lt;name&gt;_&lt;index&gt; with the extension for the output type.
        /// An unknown output type throws InvalidOperationException, which the calling splitter
        /// records as Failed.
        /// </summary>
        void SaveOutputFile(
            CSVFile source,
            List<string> rows,
            string folder,
            int index)
        {
            string extension =
                (_splitOptions.OutputType ?? "CSV")
                .Trim()
                .ToUpperInvariant();

            string baseName =
                $"{Path.GetFileNameWithoutExtension(source.FileName)}_{index}";

            string path =
                Path.Combine(folder, baseName);

            // Creates the folder on every save, so parts can still be written if the folder was
            // removed during the run.
            Directory.CreateDirectory(folder);

            switch (extension)
            {
                case "CSV":
                    SaveCsv(path + ".csv", rows);
                    break;

                case "TXT":
                    SaveTxt(path + ".txt", rows);
                    break;

                case "XLSX":
                    SaveExcel(path + ".xlsx", rows);
                    break;

                case "XLS":
                    SaveXls(path + ".xls", rows);
                    break;

                case "XML":
                    SaveXml(path + ".xml", rows);
                    break;

                case "ODS":
                    SaveOds(path + ".ods", rows);
                    break;

                default:
                    throw new InvalidOperationException(
                        "Unsupported output format: " + extension);
            }
        }
        void SaveCsv(string path, List<string> rows)
        { 
            // File.WriteAllLines with Encoding.UTF8 writes a UTF-8 byte-order mark and ends every
            // row with a newline, so it replaces any existing file of that name.
            File.WriteAllLines(path, rows, Encoding.UTF8);
        }

        void SaveTxt(string path, List<string> rows)
        {
            File.WriteAllLines(path, rows, Encoding.UTF8);
        }
        void SaveExcel(string path, List<string> rows)
        {
            // The workbook is built by loading the rows as comma-separated text, so quoted fields
            // become single cells.
            using var workbook = CreateWorkbookFromCsvRows(rows);
            var worksheet = workbook.Worksheets[0];

            // Autofitting measures every cell, so it runs only for parts of up to 1000 rows.
            // Larger parts keep the default column widths and row heights.
            if (rows.Count <= 1000)
            {
                worksheet.AutoFitColumns();
                worksheet.AutoFitRows();
            }

            workbook.Save(path, SaveFormat.Xlsx);
        }
        void SaveXml(string path, List<string> rows)
        {
            // Uses the same build-and-autofit steps as SaveExcel; only the save format differs.
            using var workbook = CreateWorkbookFromCsvRows(rows);
            var worksheet = workbook.Worksheets[0];

            if (rows.Count <= 1000)
            {
                worksheet.AutoFitColumns();
                worksheet.AutoFitRows();
            }

            workbook.Save(path, SaveFormat.Xml);
        }
        void SaveXls(string path, List<string> rows)
        {
            // Excel97To2003 is the binary XLS format, whose 65,536-row sheet limit is why
            // GetMaximumRowsForOutput caps XLS parts.
            using var workbook = CreateWorkbookFromCsvRows(rows);
            var worksheet = workbook.Worksheets[0];

            if (rows.Count <= 1000)
            {
                worksheet.AutoFitColumns();
                worksheet.AutoFitRows();
            }

            workbook.Save(path, SaveFormat.Excel97To2003);
        }
        void SaveOds(string path, List<string> rows)
        {
            // Same steps again, saved in the OpenDocument spreadsheet format.
            using var workbook = CreateWorkbookFromCsvRows(rows);
            var worksheet = workbook.Worksheets[0];

            if (rows.Count <= 1000)
            {
                worksheet.AutoFitColumns();
                worksheet.AutoFitRows();
            }

            workbook.Save(path, SaveFormat.Ods);
        }
        #endregion
        #region MergeProcess
        /// <summary>
        /// Validates the file count, moves the primary file to the front, and then picks the merge
        /// mode. Cancellation is rethrown as it is; other errors are logged, recorded under the
        /// name Merge, and rethrown to ProcessFiles.
        /// </summary>
        void MergeCsv()
        {
            try
            {
                if (_selectedFiles == null || _selectedFiles.Count < 2)
                {
                    AddProcessedFile("Merge", "", "Select at least two CSV files");
                    return;
                }

                // The primary file is moved in the shared _selectedFiles list itself, so the
                // reordering is also seen by every later user of that list. Putting the primary
                // file first makes its header the one that the CSV merges write.
                if (_mergeOptions.UsePrimaryFile && !string.IsNullOrWhiteSpace(_mergeOptions.PrimaryFile))
                {
                    var primaryCsv =
                        _selectedFiles.FirstOrDefault(x =>
                            x.FileName.Equals(
                                _mergeOptions.PrimaryFile,
                                StringComparison.OrdinalIgnoreCase));

                    if (primaryCsv != null)
                    {
                        _selectedFiles.Remove(primaryCsv);
                        _selectedFiles.Insert(0, primaryCsv);
                    }
                }

                // When MergeSingleWorksheet returns false, the failure is turned into an
                // IOException, so it takes the same rethrow path as the other modes.
                if (_mergeOptions.IsSingleWorksheet)
                {
                    if (!MergeSingleWorksheet())
                        throw new IOException("Merge failed.");
                }
                else if (_mergeOptions.IsIndividualWorksheet)
                    MergeIndividualWorksheet();
                else
                    MergeCsvFiles();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                AddProcessedFile("Merge", "size", "Failed");
                throw;
            }
        }

        /// <summary>
        /// Reads only the first physical line, not a full record, and returns its fields trimmed.
        /// An empty or blank first line gives an empty array.
        /// </summary>
        string[] GetHeader(string path)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024);
            using var reader = new StreamReader(stream, Encoding.UTF8, true, 64 * 1024);

            var firstLine = reader.ReadLine();

            if (string.IsNullOrWhiteSpace(firstLine))
                return Array.Empty<string>();
            return ParseCsvLine(firstLine).Select(x => x.Trim()).ToArray();
        }
        /// <summary>
        /// Splits one line on commas outside quotes and removes the quote characters. A doubled
        /// quote inside quotes becomes one quote. For example, a,"b,c","""" yields a, b,c and a
        /// single quote character.
        /// </summary>
        static IEnumerable<string> ParseCsvLine(string line)
        {
            var values = new List<string>();
            bool inQuotes = false;
            var sb = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // Within a quoted field, "" is an escaped quote. The index is advanced past
                    // the second quote, so it does not toggle the quoted state.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }

                else if (c == ',' && !inQuotes)
                {
                    values.Add(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    sb.Append(c);
                }
            }
            // The last field is always added, so an empty line gives one empty field and a
            // trailing comma gives an empty final field.
            values.Add(sb.ToString());
            return values;
        }
        /// <summary>
        /// Turns a processed and total pair into a throttled percentage. For example, 30 MB of 120
        /// MB gives "Merging 25.0%". MergeIndividualWorksheet passes file counts instead, for which
        /// 2 of 4 gives 50.0%.
        /// </summary>
        void UpdateMergeProgress(long totalBytes, long processedBytes)
        {
            if (totalBytes <= 0)
                return;

            // file progress:
            double progress = (processedBytes * 100.0) / totalBytes;
            progress = Math.Clamp(progress, 0, 100);

            QueueProgressUpdate(progress, $"Merging {progress:0.0}%", false);
        }
        /// <summary>
        /// Compares every file's header with the first file's header: it must have the same field
        /// count and equal names, ignoring case and the spaces that GetHeader trims. The first
        /// mismatch returns false without reading the remaining files.
        /// </summary>
        bool ValidateHeaders()
        {
            if (_selectedFiles.Count == 0)
                return true;
            var expected = GetHeader(_selectedFiles[0].Path);
            foreach (var csv in _selectedFiles.Skip(1))
            {
                var header = GetHeader(csv.Path);
                if (expected.Length != header.Length)
                    return false;
                for (int i = 0; i < expected.Length; i++)
                {
                    if (!string.Equals(
                            expected[i],
                            header[i],
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Joins all files into one CSV. The first file's header is written once, and the first
        /// record of every other file is dropped. A header mismatch or a list of fewer than two
        /// files is recorded in the list instead of being thrown.
        /// </summary>
        void MergeCsvFiles()
        {
            try
            {
                ThrowIfStopped();

                if (_selectedFiles == null || _selectedFiles.Count < 2)
                {
                    AddProcessedFile("Merge", "", "Select at least two CSV files");
                    return;
                }

                if (!ValidateHeaders())
                {
                    AddProcessedFile("Merge", "", "Header mismatch");
                    return;
                }

                string outputPath = GetUniqueMergedFileName(".csv");

                // Missing files are skipped in the total, so the progress is based only on files
                // that exist when the merge starts.
                long totalInputBytes = _selectedFiles
                    .Where(x => File.Exists(x.Path))
                    .Sum(x => new FileInfo(x.Path).Length);

                long processedBytes = 0;
                int filesMerged = 0;
                long totalRows = 0;

                using (
                    var outputFileStream = new FileStream(
                        outputPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.Read,
                        64 * 1024,
                        false
                    )
                )

                using (
                    var writer =
                        new StreamWriter(
                            outputFileStream,
                            new UTF8Encoding(false),
                            64 * 1024
                        )
                )
                {
                    bool headerWritten = false;
                    long currentBytes = 0;
                    foreach (var csv in _selectedFiles)
                    {
                        ThrowIfStopped();
                        // The bytes of files already merged. Adding the current stream position to
                        // it gives a running position across all inputs.
                        long completedBytes = processedBytes;

                        // Invoke waits until the UI shows this file as current before any of its
                        // rows are read.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            CurrentFileName = csv.FileName;
                            CurrentFileSize = csv.Size;
                            CurrentFileStatus = "Processing";
                            UpdateProcessedFileStatus(csv.FileName, "Processing");
                        });

                        using (
                            var inputFileStream =
                                new FileStream(
                                    csv.Path,
                                    FileMode.Open,
                                    FileAccess.Read,
                                    FileShare.Read,
                                    64 * 1024
                                )
                        )

                        using (
                            var reader =
                                new StreamReader(
                                    inputFileStream,
                                    Encoding.UTF8,
                                    true,
                                    64 * 1024
                                )
                        )
                        {
                            bool firstRow = true;
                            int fileRows = 0;
                            int demoRowsInCurrentFile = 0;
                            while (!reader.EndOfStream)
                            {
                                ThrowIfStopped();
                                string? line = ReadCsvRecord(reader);

                                if (line == null)
                                    continue;

                                // Uses the stream position, which runs ahead of the parsed text by
                                // up to one 64 KB buffer.
                                currentBytes =
                                    completedBytes +
                                    inputFileStream.Position;

                                // The first record of each file is treated as its header. Only the
                                // first file's header is written, which is why ValidateHeaders
                                // runs before this loop.
                                if (firstRow)
                                {
                                    firstRow = false;

                                    if (!headerWritten)
                                    {
                                        writer.WriteLine(line);
                                        headerWritten = true;
                                    }

                                    continue;
                                }
                                // The limit is checked before writing, so each file contributes at
                                // most DemoRowLimit data rows.
                                if (_isDemoVersion && demoRowsInCurrentFile >= DemoRowLimit)
                                    break;
                                writer.WriteLine(line);
                                fileRows++;
                                totalRows++;
                                demoRowsInCurrentFile++;
                                // Reports every 1000 rows to reduce lock and dispatcher traffic.
                                // The count is clamped to int.MaxValue because totalRows is a
                                // long.
                                if (totalRows % 1000 == 0)
                                {
                                    UpdateRecordCount(
                                        "Merged.csv",
                                        (int)Math.Min(totalRows, int.MaxValue),forceUpdate: false);

                                    UpdateMergeProgress(
                                        totalInputBytes,
                                        currentBytes);
                                }
                            }
                            // Adds the file length rather than the last position, so the running
                            // total stays exact across files.
                            processedBytes += inputFileStream.Length;
                            writer.Flush();
                            filesMerged++;

                            // This is the per-file count of data rows, without the header.
                            UpdateRecordCount(csv.FileName, fileRows, true);
                            UpdateProcessedFileStatus(csv.FileName, "Completed");
                            UpdateMergeProgress(
                                totalInputBytes,
                                processedBytes);
                        }
                    }

                    writer.Flush();

                    string size = GetFileSize(outputPath);

                    // The list entry is named Merged.csv even though the file on disk is
                    // Merged-<stamp>.csv. The record counts posted under that name apply only once
                    // this entry exists, so the forced call below is what fills in the count.
                    AddProcessedFile(
                        "Merged.csv",
                        size,
                        "Completed");
                    UpdateRecordCount(
                        "Merged.csv",
                        (int)Math.Min(totalRows, int.MaxValue),
                        forceUpdate: true
                    );
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Progress = 100;
                        Status = $"Merge completed";
                        CurrentFileStatus = "Completed";
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // The partial output file stays on disk. Only the list records the stop.
                AddProcessedFile("Merged.csv", "", "Stopped");
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());

                AddProcessedFile("Merged.csv", "", "Failed");
                throw;
            }
        }
        /// <summary>
        /// Writes all inputs into one CSV output in the same way as MergeCsvFiles, but it resets
        /// the list first and reports progress through it. Errors other than cancellation are
        /// logged and turned into a false return; cancellation is rethrown.
        /// </summary>
        bool MergeSingleWorksheet()
        {
            try
            {
                ThrowIfStopped();
                long completedBytes = 0;
                string output = GetUniqueMergedFileName(".csv");
                var totalInputBytes = _selectedFiles.Where(x => File.Exists(x.Path)).Sum(x => new FileInfo(x.Path).Length);
                long processedBytes = 0;
                long currentBytes = 0;
                long totalRows = 0;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Rebuilds the list in the current file order, so a moved primary file appears
                    // first.
                    ProcessedFiles.Clear();
                    foreach (var csv in _selectedFiles)
                    {
                        ProcessedFiles.Add(new ProcessedFileInfo
                        {
                            FileName = csv.FileName,
                            Size = csv.Size,
                            Status = "Pending",
                            Recordrow = 0
                        });
                    }
                    CurrentFileName = "";
                    CurrentFileSize = "";
                    CurrentFileStatus = "Pending";
                    Status = "Merge started";
                    Progress = 0;
                    IsIndeterminateProgress = false;
                });

                    using (var outputFileStream = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024))
                    using (var writer = new StreamWriter(outputFileStream, new UTF8Encoding(false), 64 * 1024))
                {
                    bool headerWritten = false;

                    foreach (CSVFile csv in _selectedFiles)
                    {
                        ThrowIfStopped();
                        completedBytes = processedBytes;

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            CurrentFileName = csv.FileName;
                            CurrentFileSize = csv.Size;
                            CurrentFileStatus = "Processing";
                            UpdateProcessedFileStatus(csv.FileName, "Processing");
                            Status = "Merging " + csv.FileName;
                        });
                        int rows = 0;
                        bool firstRowOfFile = true;
                        try
                        {
                            using var inputFileStream = new FileStream(csv.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
                            using var reader = new StreamReader(inputFileStream, Encoding.UTF8, true, 64 * 1024);
                            while (!reader.EndOfStream)
                            {
                                ThrowIfStopped();
                                string line = ReadCsvRecord(reader);
                                if (line == null)
                                    continue;

                                currentBytes = completedBytes + inputFileStream.Position;
                                if (firstRowOfFile)
                                {
                                    firstRowOfFile = false;
                                    if (!headerWritten)
                                    {
                                        writer.WriteLine(line);
                                        headerWritten = true;
                                    }

                                    continue;
                                }
                                writer.WriteLine(line);
                                rows++;
                                totalRows++;
                                // Reports every 1000 rows of this file. The per-file counter is
                                // used, so both the shown count and the throttle restart for each
                                // input.
                                if (rows % 1000 == 0)
                                {
                                    UpdateRecordCount(csv.FileName, rows,false);
                                    UpdateMergeProgress(totalInputBytes, currentBytes);
                                }
                            }

                            processedBytes += inputFileStream.Length;
                            writer.Flush();
                            UpdateRecordCount(csv.FileName, rows, true);
                            UpdateProcessedFileStatus(csv.FileName, "Completed");
                            UpdateMergeProgress(totalInputBytes, processedBytes);
                        }
                        catch (OperationCanceledException)
                        {
                            // The file is marked before the exception is rethrown, so the list
                            // shows which input was interrupted.
                            UpdateProcessedFileStatus(csv.FileName, "Stopped");
                            throw;
                        }
                        catch
                        {
                            // Any other failure marks this file and is rethrown to the outer
                            // catch, which returns false.
                            UpdateProcessedFileStatus(csv.FileName, "Failed");
                            throw;
                        }
                    }

                    writer.Flush();

                    string size = GetFileSize(output);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        CurrentFileName = Path.GetFileName(output);
                        CurrentFileSize = size;
                        CurrentFileStatus = "Completed";
                        Progress = 100;
                        Status = "Merge completed";
                        IsIndeterminateProgress = false;
                    });
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                // User pressed Stop
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CurrentFileStatus = "Stopped";
                    Status = "Merge stopped";
                    IsIndeterminateProgress = false;
                });
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());

                Application.Current.Dispatcher.Invoke(() =>
                {
                    CurrentFileStatus = "Failed";
                    Status = "Merge failed";
                    IsIndeterminateProgress = false;
                });

                // MergeCsv turns false into an IOException, so a failure still reaches
                // StartProcess as an error.
                return false;
            }
        }
        /// <summary>
        /// Builds one in-memory workbook with one sheet per input file, filled cell by cell from
        /// parsed records, and saves it as XLSX only after every file has been read. Stopping
        /// returns without saving, and errors are logged and rethrown.
        /// </summary>
        void MergeIndividualWorksheet() ///excel
        {
            try
            {
                ThrowIfStopped();
                using var workbook = new Workbook();
                string outputFileName = "";
                // The workbook is cleared first, so it contains only the sheets added below.
                workbook.Worksheets.Clear();

                int processedFiles = 0;
                int totalRows = 0;

                foreach (CSVFile csv in _selectedFiles)
                {
                    // Returns quietly. MergeCsv then returns normally, and StartProcess skips
                    // completion because the token is cancelled.
                    if (_cts.IsCancellationRequested)
                        return;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        CurrentFileName = csv.FileName;
                        CurrentFileSize = csv.Size;
                        CurrentFileStatus = "Processing";
                        UpdateProcessedFileStatus(csv.FileName, "Processing");
                    });

                    string sheetName = Path.GetFileNameWithoutExtension(csv.FileName);

                    // Replaces the characters that Excel does not allow in sheet names.
                    foreach (char invalid in new[] { '\\', '/', '?', '*', '[', ']', ':' })
                    {
                        sheetName = sheetName.Replace(invalid, '_');
                    }

                    // Sheet names are limited to 31 characters, so longer names are cut.
                    if (sheetName.Length > 31)
                        sheetName = sheetName.Substring(0, 31);

                    string baseName = sheetName;
                    int counter = 1;

                    // Adds _1, _2 and so on until the name is free, ignoring case. The base name
                    // is trimmed so the name with its suffix still fits in 31 characters. For
                    // example, a 31-character base with suffix _1 keeps its first 29 characters.
                    while (workbook.Worksheets.Cast<Worksheet>()
                        .Any(s => s.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase)))
                    {
                        string suffix = "_" + (counter++).ToString();
                        int maxLength = 31 - suffix.Length;

                        sheetName = baseName.Length > maxLength
                            ? baseName.Substring(0, maxLength) + suffix
                            : baseName + suffix;
                    }

                    Worksheet worksheet = workbook.Worksheets.Add(sheetName);

                    using var reader = new StreamReader(csv.Path, Encoding.UTF8);

                    int row = 0;
                    int fileRows = 0;
                    int demoRowsInCurrentFile = 0;
                    while (!reader.EndOfStream)
                    {
                        if (_cts.IsCancellationRequested)
                            return;

                        string line = ReadCsvRecord(reader);

                        // Blank records are skipped and take no sheet row.
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        // Row 0 is the header and is always written. After that, at most
                        // DemoRowLimit data rows are written per file.
                        if (_isDemoVersion && row > 0 && demoRowsInCurrentFile >= DemoRowLimit)
                            break;
                        string[] columns = ParseCsvLine(line).ToArray();

                        for (int col = 0; col < columns.Length; col++)
                        {
                            // Each parsed field goes into its own cell in the same row, starting
                            // at column 0.
                            worksheet.Cells[row, col].PutValue(columns[col]);
                        }
                        // Only rows after the first are counted, so the counts shown exclude each
                        // file's header.
                        if (row > 0)
                        {
                            demoRowsInCurrentFile++;
                            fileRows++;
                            totalRows++;
                            
                            if (fileRows % 1000 == 0)
                            {
                                UpdateRecordCount(csv.FileName, fileRows, false);
                            }
                        }
                        row++;
                    }
                    // Unlike the split savers, this autofits every sheet regardless of its row
                    // count.
                    worksheet.AutoFitColumns();
                    processedFiles++;

                    UpdateRecordCount(csv.FileName, fileRows, true);
                    UpdateProcessedFileStatus(csv.FileName, "Completed");
                    // Passes file counts as the total and processed values, so progress moves once
                    // per file. For example, 3 of 4 files gives 75.0%.
                    UpdateMergeProgress(_selectedFiles.Count, processedFiles);
                }

                // The output name is chosen only after every file has been read, so a stopped or
                // failed merge creates no output file here.
                string outputPath = GetUniqueMergedFileName(".xlsx");

                outputFileName = Path.GetFileName(outputPath);

                workbook.Save(outputPath, SaveFormat.Xlsx);

                string size = GetFileSize(outputPath);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    CurrentFileName = outputFileName;
                    CurrentFileSize = size;
                    CurrentFileStatus = "Completed";
                    Progress = 100;
                    Status = "Merge completed";
                    IsIndeterminateProgress = false;
                });
                // Collects garbage after the save, when the workbook's sheets are no longer
                // needed.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());

                Application.Current.Dispatcher.Invoke(() =>
                {
                    CurrentFileStatus = "Failed";
                    Status = "Merge failed";
                    IsIndeterminateProgress = false;
                });
                throw;
            }
        }
        #endregion MergeProcess
        #region Helpers
        
        /// <summary>
        /// Adds ItemCount for every selected node in the tree. It recurses into the children
        /// whether or not their parent is selected, and returns 0 if anything throws.
        /// </summary>
        int CountItems(SourceNode node)
        {
            try
            {
                int count = 0;
                if (node.IsSelected)
                    count += node.ItemCount;

                foreach (var child in node.Children)
                    count += CountItems(child);
                return count;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, CLogger.getLineNumber(), CLogger.getMethodName());
                return 0;
            }
        }
        /// <summary>
        /// Opens the session folder when it exists, otherwise the destination, creating that folder
        /// if needed. UseShellExecute opens the folder in the shell's default viewer. Failures are
        /// shown to the user rather than logged.
        /// </summary>
        void OpenDestinationPath(object obj)
        {
            try
            {
                // Prefer session folder if processing has created one.
                // Otherwise, open the selected Destination Path.
                string pathToOpen =
                    !string.IsNullOrWhiteSpace(_sessionFolder) &&
                    Directory.Exists(_sessionFolder)
                    ? _sessionFolder
                    : DestinationPath;
                if (!Directory.Exists(pathToOpen))
                {
                    Directory.CreateDirectory(pathToOpen);
                }
                Process.Start(new ProcessStartInfo
                {
                    FileName = pathToOpen,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open destination path.\n" + ex.Message, ToolDetails.CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        private string _currentFileSize = "";
        private string _currentFileStatus = "";

        public string CurrentFileSize
        {
            get => _currentFileSize;
            set => SetProperty(ref _currentFileSize, value);
        }
        public string CurrentFileStatus
        {
            get => _currentFileStatus;
            set => SetProperty(ref _currentFileStatus, value);
        }
        /// <summary>
        /// Reads the kept header rows from the caller's enumerator, so those records are consumed
        /// and not read again as data. It returns an empty list when KeepHeaderRows is off or
        /// KeepFirstRows is 0 or negative.
        /// </summary>
        List<string> GetRowsToRepeat(IEnumerator<string> enumerator)
        {
            var rows = new List<string>();

            if (!_splitOptions.KeepHeaderRows)
                return rows;

            int rowsToKeep = Math.Max(0, _splitOptions.KeepFirstRows);

            if (rowsToKeep == 0)
                return rows;

            for (int i = 0; i < rowsToKeep; i++)
            {
                if (!enumerator.MoveNext())
                    break;

                rows.Add(enumerator.Current);
            }

            return rows;
        }
        private readonly HashSet<int> _renderedSheets = new();
        /// <summary>
        /// Coalesces record-count updates by file name. Blank names are ignored, and negative
        /// counts become 0. Each post copies every pending name and value, so each file's latest
        /// count is reapplied to its entry.
        /// </summary>
        void UpdateRecordCount(string fileName, int count, bool forceUpdate = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fileName))
                    return;

                count = Math.Max(0, count);

                lock (_uiUpdateLock)
                {
                    _pendingRecordCounts[fileName] = count;

                    // The count is already stored at this point, so a throttled call is not lost.
                    // It shows up with the next post that runs.
                    if (!forceUpdate && _recordUpdateStopwatch.ElapsedMilliseconds < UiUpdateIntervalMs)
                        return;

                    // A forced call can also return here. The waiting post copies the dictionary
                    // only when it runs, so it still picks up the forced value.
                    if (_recordUpdateQueued)
                        return;

                    _recordUpdateQueued = true;
                    _recordUpdateStopwatch.Restart();
                }

                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        Dictionary<string, int> batch;

                        lock (_uiUpdateLock)
                        {
                            // The copy is taken under the lock, so the list can be walked outside
                            // it while workers keep writing new counts.
                            batch =
                                new Dictionary<string, int>(
                                    _pendingRecordCounts);

                            _recordUpdateQueued = false;
                        }

                        foreach (var kvp in batch)
                        {
                            var file = ProcessedFiles.FirstOrDefault(x => x.FileName.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase));

                            // Names that have no entry in the list, such as Merged.csv before it
                            // is added, are skipped.
                            if (file != null)
                            {
                                file.Recordrow = kvp.Value;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                    }
                });
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
            }
        }
        /// <summary>
        /// Returns an empty string for a missing file. Sizes are in 1024-byte units: for example,
        /// 1023 gives "1023 Bytes", 1536 gives "1.50 KB" and 3,145,728 gives "3.00 MB".
        /// </summary>
        string GetFileSize(string path)
        {
            if (!File.Exists(path))
                return "";

            var info = new FileInfo(path);

            if (info.Length < 1024)
                return $"{info.Length} Bytes";

            if (info.Length < 1024 * 1024)
                return $"{info.Length / 1024.0:0.00} KB";

            return $"{info.Length / 1024.0 / 1024.0:0.00} MB";
        }
        /// <summary>
        /// Combines the finished files with the current file's byte fraction. For example, with 1
        /// of 4 files done and half the current file read, progress is 25 + 50/4 = 37.5. The source
        /// length is read again on every call, and a missing or empty file skips the update.
        /// </summary>
        private void UpdateProgressByBytes(CSVFile csv, long processedBytes)
        {
            try
            {
                if (_totalFiles <= 0)
                    return;

                long totalFileBytes = 0;

                try
                {
                    if (File.Exists(csv.Path))
                        totalFileBytes = new FileInfo(csv.Path).Length;
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                }

                if (totalFileBytes <= 0)
                    return;

                double currentFilePercentage = (processedBytes * 100.0) / totalFileBytes;
                currentFilePercentage = Math.Clamp(currentFilePercentage, 0, 100);

                double completedFilesPercentage =
                    (_completedFiles * 100.0) / _totalFiles;

                double totalProgress =
                    completedFilesPercentage +
                    (currentFilePercentage / _totalFiles);

                totalProgress = Math.Clamp(totalProgress, 0, 100);

                QueueProgressUpdate(totalProgress,$"Processing {totalProgress:0.0}%",false);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
            }
        }
        /// <summary>
        /// Uses the row limits of the XLS and XLSX sheet formats. CSV, TXT, XML and ODS get
        /// int.MaxValue, so only the byte budget splits them.
        /// </summary>
        private int GetMaximumRowsForOutput(string extension)
        {
            return extension switch
            {
                "XLS" => 65_536,
                "XLSX" => 1_048_576,
                _ => int.MaxValue
            };
        }
        /// <summary>
        /// Writes the rows to a memory stream as lines, then loads them as comma-separated text
        /// with double-quote qualifiers, so quoted commas and line breaks stay inside one cell.
        /// leaveOpen keeps the stream open after the writer is disposed, so it can be rewound and
        /// read.
        /// </summary>
        private Workbook CreateWorkbookFromCsvRows(List<string> rows)
        {
            MemoryStream memoryStream = new MemoryStream();

            using (var streamWriter = new StreamWriter(memoryStream, Encoding.UTF8, 64 * 1024, leaveOpen: true))
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    streamWriter.WriteLine(rows[i]);
                }
                streamWriter.Flush();
            }

            memoryStream.Position = 0;

            var textLoadOptions = new TxtLoadOptions
            {
                Separator = ',',
                Encoding = Encoding.UTF8,
                HasTextQualifier = true,
                TextQualifier = '"'
            };

            // The stream is disposed once the Workbook constructor returns. The caller owns and
            // disposes the returned workbook.
            using (memoryStream)
            {
                return new Workbook(memoryStream, textLoadOptions);
            }
        }
        /// <summary>
        /// Sets the final bound state, runs a non-blocking compacting collection on a pool thread
        /// so the UI stays responsive, and then shows the completion message. Errors are only
        /// logged, so this method never fails the run.
        /// </summary>
        private async Task FinishProcessAsync()
        {
            try
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Progress = 100;
                    CurrentFileName = "";
                    IsProcessing = false;
                    IsCompleted = true;
                    IsIndeterminateProgress = false;
                    Status = "Processing completed";
                });

                await Task.Run(() =>
                {
                    try
                    {
                        System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: false, compacting: true);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                    }
                });

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    MessageBox.Show(
                        "Processing completed.",
                        ToolDetails.CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                });
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
            }
        }
        /// <summary>
        /// Posts the status change without waiting, so worker code can call it from any thread.
        /// Both the posting and the update are wrapped, so errors are logged and not thrown.
        /// </summary>
        private void UpdateProcessedFileStatus(string fileName, string status)
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        UpdateProcessedFileStatusInternal(fileName, status);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
                    }
                });
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
            }
        }
        /// <summary>
        /// Must run on the UI thread. It changes only an entry that already exists, matched by file
        /// name without regard to case, and silently does nothing when there is no match.
        /// </summary>
        private void UpdateProcessedFileStatusInternal(string fileName, string status)
        {
            try
            {
                var file = ProcessedFiles.FirstOrDefault(x => x.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));

                if (file != null)
                {
                    file.Status = status;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), CLogger.getLineNumber(), CLogger.getMethodName());
            }
        }
        /// <summary>
        /// The main status line. Worker code sets it only through the dispatcher, and it starts as
        /// "Processing..." until the constructor sets "Preparing...".
        /// </summary>
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }
        private string _status = "Processing...";

        public string DestinationFolder
        {
            get => _destinationFolder;
            set => SetProperty(ref _destinationFolder, value);
        }

        public string CurrentFileName
        {
            get => _currentFileName;
            set => SetProperty(ref _currentFileName, value);
        }


        public int ProcessedCount
        {
            get => _processedCount;
            set => SetProperty(ref _processedCount, value);
        }

        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }
        private int _recordrow = 0;

        /// <summary>
        /// Compares the values directly instead of using SetProperty, but behaves the same way: it
        /// notifies only when the value changes.
        /// </summary>
        public int Recordrow
        {
            get => _recordrow;
            set
            {
                if (_recordrow != value)
                {
                    _recordrow = value;
                    OnPropertyChanged(nameof(Recordrow));
                }
            }
        }
        /// <summary>
        /// Bound to the view's file grid. It must be changed on the UI thread, which is why every
        /// worker update to it goes through the dispatcher.
        /// </summary>
        public ObservableCollection<ProcessedFileInfo> ProcessedFiles { get; set; } = new ObservableCollection<ProcessedFileInfo>();
        /// <summary>
        /// Starts as true so the bar animates before the first real percentage arrives. Every
        /// progress post sets it back to false.
        /// </summary>
        public bool IsIndeterminateProgress
        {
            get => _isIndeterminateProgress;
            set => SetProperty(ref _isIndeterminateProgress, value);
        }

        private bool _isIndeterminateProgress = true;
        private string _destinationFolder;
        private int _processedCount;
        private double _progress;
        #endregion Helpers
    }
}

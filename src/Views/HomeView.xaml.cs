/*
 * Drives a file preview pane built on a WPF WebBrowser. When the list selection changes, the
 * selected file's type is detected, and unsupported or non-CSV types get a message page. CSV files
 * are streamed into an HTML table in batches of 200 records, and page script asks for more through
 * window.external. Helpers also render PDF pages to PNG batches and Excel sheets or row ranges to
 * HTML with Aspose, then push the result into an already loaded page with InvokeScript and Base64
 * text. Each new selection cancels _previewCts so older work stops, while _csvPreviewLock and
 * _lazyPageLock let only one caller at a time use the parser or the page cursor.
 */
using Aspose.Cells;
using PDF_Split_and_Merge.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using Cell = Aspose.Cells.Cell;
using MessageBox = System.Windows.MessageBox;

namespace PstSplit.Views
{
    public partial class HomeView : UserControl
    {
        private string _excelTempDir;
        private const double BasePreviewWidth = 60.0;
        private int _lazyLoadVersion = 0;
        /// <summary>
        /// Checked at the start of the lazy PDF and sheet loaders, which return at once while it is
        /// true.
        /// </summary>
        private readonly bool _isClosing = false;

            public bool IsCsvPreview { get; private set; } = false;

        private readonly string password;
        /// <summary>
        /// Cancelled and replaced on every selection change. The batch loaders read the current
        /// token from it, so work started for an earlier file sees the cancellation and stops
        /// instead of writing into the new preview.
        /// </summary>
        private CancellationTokenSource _previewCts = new();

        private readonly List<string> _tempFiles = new();
        /// <summary>
        /// Single-slot lock around the CSV parser. The first-batch load and each later batch take
        /// it, so two reads never advance _csvParser at the same time and records are never split
        /// between batches or read twice.
        /// </summary>
        private readonly SemaphoreSlim _csvPreviewLock = new(1, 1);

            public ObservableCollection<CSVFile> Files
            { get; set; }

                /// <summary>
                /// Wires the browser before any page loads. ObjectForScripting makes the bridge
                /// object reachable from page script as window.external, which the CSV and Excel
                /// shells call to ask for more data. LoadCompleted then runs after every
                /// navigation.
                /// </summary>
                public HomeView()
                {
                    InitializeComponent();

                            PreviewBrowser.ObjectForScripting = new PreviewScriptBridge(this);
                            PreviewBrowser.LoadCompleted +=
                                PreviewBrowser_LoadCompleted;
                            // The call returns quietly when the underlying browser object is not
                            // available yet, which is why LoadCompleted applies it again after
                            // each navigation.
                            SuppressScriptErrors(PreviewBrowser);
                                }

                                /// <summary>
                                /// Open reader for the CSV shown in the preview. It is kept between
                                /// calls so each scroll batch continues where the last one stopped,
                                /// and null means no CSV preview is active.
                                /// </summary>
                                private Microsoft.VisualBasic.FileIO.TextFieldParser _csvParser;
private string _csvPath;
/// <summary>
/// Records read so far, header included: set to the size of the first batch, then raised by one for
/// each record read in later batches.
/// </summary>
private int _csvLoadedRowCount;
/// <summary>
/// Set once the parser reports end of data or a batch read fails. After that, batch requests only
/// tell the page that the file is finished and read nothing.
/// </summary>
private bool _csvPreviewFinished;
/// <summary>
/// Becomes true only after a non-empty first batch has been shown with its header row.
/// </summary>
private bool _csvHeaderLoaded;

/// <summary>
/// Records read per CSV batch. The first batch of 200 includes the header line, so it shows 199
/// data rows, and each later batch adds up to 200 rows.
/// </summary>
private const int CsvPreviewRows = 200;
private const int PdfInitialBatchSize = 7;
/// <summary>
/// Pages rendered per request by LoadNextLazyPageBatchAsync.
/// </summary>
private const int PdfNextBatchSize = 2;
/// <summary>
/// Resolution passed to the PNG device for each PDF page; higher values give sharper but larger
/// page images.
/// </summary>
private const int PdfPreviewDpi = 110;

/// <summary>
/// PDF whose pages are rendered in batches. The lazy loaders do nothing while it is null.
/// </summary>
private Aspose.Pdf.Document _activePdfDoc;
private Aspose.Words.Document _activeWordDoc;
private string _previewTempFolder;
/// <summary>
/// Number of the last page already rendered. Pages count from 1, so 0 means none yet, and each
/// batch starts at the cursor plus one.
/// </summary>
private int _lazyPageCursor;
/// <summary>
/// Upper bound for the cursor: once the cursor reaches it, the page is told that all pages are
/// loaded.
/// </summary>
private int _lazyTotalPages;
/// <summary>
/// Folder the PNG page images are written to. The page HTML refers to these files by file URI, so
/// they must stay there while they are shown.
/// </summary>
private string _lazyTempDir;
private volatile bool _isLoadingNextBatch;
/// <summary>
/// Workbook behind the Excel preview. The sheet and row loaders read from it and return at once
/// while it is null.
/// </summary>
private Workbook _activeWorkbook;
private CancellationTokenSource _lazyLoadCts;
/// <summary>
/// Completed with true by LoadCompleted, so code awaiting this source resumes after a navigation
/// has finished.
/// </summary>
private TaskCompletionSource<bool> _navTcs;

/// <summary>
/// Zoom factor used by InjectZoomIntoHtml; 1.0 gives zoom:100%.
/// </summary>
private double _previewScale = 1.0;
/// <summary>
/// Must be non-empty, together with a loaded PDF, for LoadNextLazyPageBatchAsync to render more
/// pages.
/// </summary>
private string _lazyDocKind = "";
/// <summary>
/// Held while a PDF batch reads and moves _lazyPageCursor, so concurrent requests render separate
/// page ranges and never the same pages twice.
/// </summary>
private readonly SemaphoreSlim _lazyPageLock = new(1, 1);
/// <summary>
/// Indexes of workbook sheets already injected into the page. A repeat request for one of them
/// returns without rendering.
/// </summary>
private readonly HashSet<int> _renderedSheets = new();

/// <summary>
/// Extensions are stored without the leading dot. The comparer ignores case, so "PDF" and "pdf"
/// both match. The selection handler checks the normalised extension against this set before
/// choosing anything else.
/// </summary>
private readonly HashSet<string> _supportedExtensions =
    new(StringComparer.OrdinalIgnoreCase)
    {
        "pdf", "csv", "xls", "xlsx", "xlsm", "xlsb", "ods",
        "epub", "xltx", "xltm", "xlt", "tsv", "xps"
    };

private readonly SemaphoreSlim _navLock = new(1, 1);

            /// <summary>
            /// Closes the current CSV reader and resets all CSV state so the next file starts from
            /// record zero. Errors while closing are swallowed, because the fields are reset
            /// afterwards in any case.
            /// </summary>
            private void DisposeCsvPreview()
            {
                        try
                        {
                                        _csvParser?.Close();
                            _csvParser?.Dispose();
                                        }
                        catch (Exception)
                        {
                        }

                                    // These assignments sit after the try, so a failing Close or
                                    // Dispose still leaves no parser behind. Later batch requests
                                    // then see null and report the file finished.
                                    _csvParser = null;
                                                _csvPath = null;
                                                            _csvLoadedRowCount = 0;
                                                                        _csvPreviewFinished = false;
                                                                                    _csvHeaderLoaded = false;
                                                                                            }

                                                                                            /// <summary>
                                                                                            /// Returns the pane to its empty state when nothing
                                                                                            /// is selected: it cancels pending work, drops the
                                                                                            /// CSV reader, resets the browser content, clears the
                                                                                            /// name label and shows the placeholder.
                                                                                            /// </summary>
                                                                                            private void ClearPreview()
                                                                                            {
                                                                                                        try
                                                                                                                    {
                                                                                                                                    // Any exception from Cancel is ignored so the rest
                                                                                                                                    // of the clearing still runs.
                                                                                                                                    _previewCts?.Cancel();
                                                                                                                                            }
                                                                                                                                                        catch
                                                                                                                                                                    {
                                                                                                                                                                            }

                                                                                                                                                                                        DisposeCsvPreview();

                                                                                                                                                                                                    try
                                                                                                                                                                                                                {
                                                                                                                                                                                                                                PreviewBrowser.NavigateToString("about:blank");
                                                                                                                                                                                                                                        }
                                                                                                                                                                                                                                                    catch
                                                                                                                                                                                                                                                                {
                                                                                                                                                                                                                                                                        }

                                                                                                                                                                                                                                                                                    if (PreviewFileName != null)
                                                                                                                                                                                                                                                                                                    PreviewFileName.Text = string.Empty;

                                                                                                                                                                                                                                                                                                                if (PreviewPlaceholder != null)
                                                                                                                                                                                                                                                                                                                                PreviewPlaceholder.Visibility = Visibility.Visible;

                                                                                                                                                                                                                                                                                                                                            // HideLoader also makes the browser visible again,
                                                                                                                                                                                                                                                                                                                                            // because it collapses the overlay and shows
                                                                                                                                                                                                                                                                                                                                            // PreviewBrowser.
                                                                                                                                                                                                                                                                                                                                            HideLoader();
                                                                                                                                                                                                                                                                                                                                                }

                                                                                                                                                                                                                                                                                                                                                /// <summary>
                                                                                                                                                                                                                                                                                                                                                /// Entry point of each preview. It cancels the
                                                                                                                                                                                                                                                                                                                                                /// previous preview, creates a fresh token, and
                                                                                                                                                                                                                                                                                                                                                /// chooses what to show from the type detected from
                                                                                                                                                                                                                                                                                                                                                /// the file, falling back to the file name's
                                                                                                                                                                                                                                                                                                                                                /// extension. Only CSV reaches a loader; every other
                                                                                                                                                                                                                                                                                                                                                /// type gets a message page. Cancellation only hides
                                                                                                                                                                                                                                                                                                                                                /// the loader, other failures show an error box, and
                                                                                                                                                                                                                                                                                                                                                /// finally hides the loader on every path.
                                                                                                                                                                                                                                                                                                                                                /// </summary>
                                                                                                                                                                                                                                                                                                                                                private async void FilesListView_SelectionChanged(
    object sender,
    SelectionChangedEventArgs e)
            {
                        try
                                    {
                                                    // Cancel first, then replace, so a loader still
                                                    // holding the old token stops while the new
                                                    // selection's work uses the new one.
                                                    _previewCts?.Cancel();
                                                    _previewCts = new CancellationTokenSource();
                                                                var token = _previewCts.Token;

                                                                                // A cleared selection, or an item that is not a
                                                                                // CSVFile, gives null and empties the pane.
                                                                                var selectedFile = FilesListView.SelectedItem as CSVFile;

                                                                                                    if (selectedFile == null)
                                                                                                                    {
                                                                                                                                        ClearPreview();
                                                                                                                                                            return;
                                                                                                                                                                        }

                                                                                                                                                                                    if (PreviewFileName != null)
                                                                                                                                                                                                        PreviewFileName.Text = selectedFile.FileName ?? string.Empty;

                                                                                                                                                                                                                    var filePath = selectedFile.Path;
                                                                                                                                                                                                                                var password = selectedFile.Password;

                                                                                                                                                                                                                                                var fileInfo = new FileInfo(filePath);

                                                                                                                                                                                                                                                                // Detection runs on a worker thread so the UI stays
                                                                                                                                                                                                                                                                // responsive. The token is checked after the await
                                                                                                                                                                                                                                                                // because the user may have picked another file in
                                                                                                                                                                                                                                                                // the meantime.
                                                                                                                                                                                                                                                                var extension =
                                                                                                                                                                                                                                                                                    await Task.Run(() =>
                                                                                                                                                                                                                                                                                                            MimeDetectionService.DetectFileExtension(filePath));
                                                                                                                                                                                                                                                                token.ThrowIfCancellationRequested();

                                                                                                                                                                                                                                                                                                                            string extensionToCheck;

                                                                                                                                                                                                                                                                                                                                            // The detected value is normalised the same way as
                                                                                                                                                                                                                                                                                                                                            // the fallback, with leading dots removed and lower
                                                                                                                                                                                                                                                                                                                                            // case applied, so ".CSV" becomes "csv" and matches
                                                                                                                                                                                                                                                                                                                                            // the entries of _supportedExtensions.
                                                                                                                                                                                                                                                                                                                                            if (!string.IsNullOrEmpty(extension))
                                                                                                                                                                                                                                                                                                                                                            {
                                                                                                                                                                                                                                                                                                                                                                                extensionToCheck = extension.TrimStart('.').ToLowerInvariant();
                                                                                                                                                                                                                                                                                                                                                                                                }
                                                                                                                                                                                                                                                                                                                                                                                                                else
                                                                                                                                                                                                                                                                                                                                                                                                                                {
                                                                                                                                                                                                                                                                                                                                                                                                                                                    // If detection returns nothing, the name's extension
                                                                                                                                                                                                                                                                                                                                                                                                                                                    // is used. A name with no extension gives an empty
                                                                                                                                                                                                                                                                                                                                                                                                                                                    // string, which is not in the set and so leads to
                                                                                                                                                                                                                                                                                                                                                                                                                                                    // the unsupported message.
                                                                                                                                                                                                                                                                                                                                                                                                                                                    extensionToCheck = Path.GetExtension(filePath)?
                                                                                                                                                                                                                                                                                                                                                                                                                                                                        .TrimStart('.')
                                                                                                                                                                                                                                                                                                                                                                                                                                                                                            .ToLowerInvariant()
                                                                                               ?? string.Empty;
   }

               // Check if supported
                       if (!_supportedExtensions.Contains(extensionToCheck))
                {
                                    // After navigating to the message page, the placeholder is
                                    // hidden so the message is visible, and the method returns
                                    // without starting any loader.
                                    PreviewBrowser.NavigateToString(@"
                <html><body style='background:#1e1e1e;color:white;font-family:Segoe UI;
                    display:flex;justify-content:center;align-items:center;height:100vh;margin:0;'>
                    <div style='text-align:center;'>
                        <h2>Preview Not Supported</h2>
                        <p>." + extensionToCheck + @" files are currently not supported.</p>
                    </div>
                </body></html>");

                            PreviewPlaceholder.Visibility = Visibility.Hidden;
                            return;
                                    }

                                        PreviewPlaceholder.Visibility = Visibility.Hidden;

// Every supported type other than csv, such as pdf or xlsx, stops here with a message page, so
// only CSV files go on to a loader.
if (extensionToCheck != "csv")
                {
                                    PreviewBrowser.NavigateToString(@"
                        <html>
                        <body style='background:#1e1e1e;
                                     color:white;
                                     font-family:Segoe UI;
                                     display:flex;
                                     justify-content:center;
                                     align-items:center;
                                     height:100vh;
                                     margin:0;'>
                            <div style='text-align:center;'>
                                <h2>Preview Not Supported</h2>
                                <p>Only CSV files are supported.</p>
                            </div>
                        </body>
                        </html>");

                                                PreviewPlaceholder.Visibility = Visibility.Hidden;
                                                            return;
                   }
                            if (extensionToCheck.Equals("csv", StringComparison.OrdinalIgnoreCase))
                {
                                    // LoadCsvPreviewAsync navigates the browser itself. Returning
                                    // here lets finally hide the loader.
                                    await LoadCsvPreviewAsync(filePath, token);
                                                return;
                        }

                                    await LoadPlainFallbackPreviewAsync(filePath, token);
                                                return;
                                                    }
                                                            catch (OperationCanceledException)
                                                                        {
                                                                                        // Cancellation happens when the user switches files
                                                                                        // quickly, so it only hides the loader and shows no
                                                                                        // error.
                                                                                        Application.Current.Dispatcher.Invoke(() =>
                                                                                                            {
                                                                                                                                    HideLoader();
                                                                                                                                                        });

                                                                                                                                                                        return;
                                                                                                                                                                                    }
                                                                                                                                                                                            catch (Exception ex)
                                                                                                                                                                                                        {
                                                                                                                                                                                                                        Application.Current.Dispatcher.Invoke(() =>
                                                                                                                                                                                                                                            {
                                                                                                                                                                                                                                                                    HideLoader();
                                                                                                                                                                                                                                                                                        });

                                                                        // Errors that reach this point, such as from the
                                                                        // FileInfo constructor or from type detection, are
                                                                        // shown in a box with the exception message.
                                                                        MessageBox.Show(
            "Preview failed: " + ex.Message,
            "Solrevo CSV Split and Merge",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
    finally
    {
        // This also runs after both catch blocks, so the loader is hidden on every path out of the
        // handler.
        Application.Current.Dispatcher.Invoke(() =>
        {
            HideLoader();
        });
    }
}

        /// <summary>
        /// Appends the next PDF pages to a page that already shows a PDF. It renders up to
        /// PdfNextBatchSize pages, passes them to the page's appendPages function, and then signals
        /// either __onAllPagesLoaded or __onBatchAppended so the page script knows whether to ask
        /// again. Errors and cancellation are swallowed, so a failed batch leaves the pages already
        /// shown in place.
        /// </summary>
        public async Task LoadNextLazyPageBatchAsync()
{
    if (_isClosing)
        return;

    // Only PDF for now
    if (_activePdfDoc == null || string.IsNullOrEmpty(_lazyDocKind))
        return;

    // A cursor equal to the total means every page has been rendered; for example, with 10 pages
    // and the cursor at 10 the method returns at once.
    if (_lazyPageCursor >= _lazyTotalPages)
        return;


    // Uses the token of the current selection, so a selection change also cancels this batch.
    var token = _previewCts.Token;
            if (token.IsCancellationRequested)
                        return;

    try
    {
         // The batch renderer takes _lazyPageLock and advances the cursor. With the cursor at 7
         // and 10 pages, a batch of 2 renders pages 8 and 9 and leaves the cursor at 9.
         string batchHtml =
                        await RenderNextPdfPageBatchAsync(
                            PdfNextBatchSize,
                            token);

            if (token.IsCancellationRequested)
                            return;

            if (!string.IsNullOrEmpty(batchHtml))
                        {
                            // The HTML is passed as Base64 of its UTF-8 bytes so quotes, line
                            // breaks and non-ASCII text reach the page function intact for it to
                            // decode.
                            string b64 = ToBase64Utf8(batchHtml);

                            try
                            {
                                                PreviewBrowser.InvokeScript(
                                                    "appendPages",
                                                    new object[] { b64 });
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // Checked after appending, so the last batch both shows its pages and
                        // tells the page that nothing more will come.
                        if (_lazyPageCursor >= _lazyTotalPages)
                        {
                                            try
                                            {
                                                                    PreviewBrowser.InvokeScript("__onAllPagesLoaded");
                                                                            }
                                            catch
                                            {
                                            }

                                                        return;
                                                                    }

                                                                    // This call sits outside the inner try, so a failure
                                                                    // here falls to the outer catch and is ignored.
                                                                    PreviewBrowser.InvokeScript("__onBatchAppended");
   }
    catch (OperationCanceledException)
    {
    }
           catch (Exception)
    {
    }
}

       /// <summary>
       /// Stylesheet for the paged viewer. Each .page card holds one rendered page, with its number
       /// badge at the top right, and .splitter draws the faded line between pages. Image pages
       /// keep their natural width (max-width:none, width:max-content) and scroll sideways inside
       /// the card instead of being scaled down.
       /// </summary>
       private static string PageViewerCss() => @"
            html,body { margin:0; padding:0; background:#eef1f6; font-family:'Segoe UI', Arial, sans-serif; overflow-x:hidden; overflow-y:auto; scroll-behavior:smooth; color:#222; }
            .viewer { display:flex; flex-direction:column; align-items:center; padding:40px 0; gap:18px; max-width:100vw; }
            .page { max-width:calc(100vw - 40px); overflow-x:auto; overflow-y:hidden; background:#fff; border-radius:12px; border:1px solid #e6eaf0; box-shadow:0 6px 20px rgba(0,0,0,0.10); position:relative; box-sizing:border-box; margin:0 auto; }
            .page:hover { transform: translateY(-2px); box-shadow: 0 10px 28px rgba(0,0,0,0.12); }
            .page-number { position:absolute; top:10px; right:12px; background:rgba(0,0,0,0.7); color:#fff; font-size:11px; padding:4px 10px; border-radius:20px; z-index:10; }
            .splitter { width: 900px; max-width: 100%; height: 18px; display: flex; justify-content: center; align-items: center; }
            .splitter::before { content: ''; width: 80%; height: 2px; background: linear-gradient(to right, transparent, #9aa4b2, transparent); }
            .image-page { display:flex; justify-content:flex-start; align-items:flex-start; padding:20px; width:max-content; }
            .image-page img { max-width:none; height:auto; display:block; border-radius:10px; box-shadow:0 8px 20px rgba(0,0,0,0.12); background:white; }
            ::-webkit-scrollbar { width:10px; height:10px; }
            ::-webkit-scrollbar-thumb { background:#c1c7d0; border-radius:10px; }";

        /// <summary>
        /// Wraps one page's HTML in the card markup that PageViewerCss styles, followed by a
        /// splitter. With totalPages 0 the badge shows only the number, as in "Page 3"; with 12 it
        /// shows "Page 3 / 12". The content is inserted without escaping, so callers pass
        /// ready-made HTML.
        /// </summary>
        private string AddPage(string content, int pageNo, int totalPages = 0)
        {
            try
            {
                            string pageText = totalPages > 0 
                                ? $"Page {pageNo} / {totalPages}"
                                    : $"Page {pageNo}";
                return $@"
                <div class='page'>
                    <div class='page-number'>{pageText}</div>
                    {content}
                </div>
                <div class='splitter'></div>";
                    }
                            catch (Exception)
                            {
                                        // An empty string adds nothing to the batch being built.
                                        return "";
            }
        }

        /// <summary>
        /// Turns one sheet of the active workbook into a self-contained HTML fragment. The sheet is
        /// copied into a fresh one-sheet workbook and saved as HTML to memory. Its style blocks are
        /// then scoped under a wrapper class, scripts are removed, and only the body content is
        /// kept. Failures return a red error paragraph instead of throwing.
        /// </summary>
        private string RenderSingleSheetHtml(int sheetIndex, string sheetName)
{
    try
    {


        var ws = _activeWorkbook.Worksheets[sheetIndex];

        // Copying into a workbook of its own means only this sheet is exported, and the save
        // settings below do not touch the shared _activeWorkbook.
        using (var singleWb = new Workbook())
        {
            // Clearing first leaves the copy as the only sheet, at index idx.
            singleWb.Worksheets.Clear();

            int idx = singleWb.Worksheets.Add();

            singleWb.Worksheets[idx].Copy(ws);

            // The source name is applied again so the exported sheet carries the same name.
            singleWb.Worksheets[idx].Name = ws.Name;

            // The active index matters because the save options export only the active worksheet.
            singleWb.Worksheets.ActiveSheetIndex = idx;

            singleWb.Settings.MemorySetting =
                Aspose.Cells.MemorySetting.MemoryPreference;

            // Manual calculation keeps formulas in the copy from being recalculated automatically
            // during the export.
            singleWb.Settings.FormulaSettings.CalculationMode =
                CalcModeType.Manual;

            // Images are embedded as Base64 so the fragment needs no side files, and hidden
            // worksheets are left out.
            var opts = new Aspose.Cells.HtmlSaveOptions
            {
                ExportImagesAsBase64 = true,
                ExportGridLines = true,
                ExportHiddenWorksheet = false,
                ExportActiveWorksheetOnly = true,
                ExportWorksheetCSSSeparately = false,
                PresentationPreference = true
            };

            using (var ms = new MemoryStream())
            {
                singleWb.Save(ms, opts);

                // Save leaves the stream position at the end; without this rewind ReadToEnd would
                // return an empty string.
                ms.Position = 0;

                using (var reader =
       new StreamReader(ms, Encoding.UTF8))
                {
                    string html = reader.ReadToEnd();

                    // Wrapper class unique per sheet, such as sheet_2. Every CSS rule is prefixed
                    // with it, so styles from different sheets injected into one page do not
                    // override each other.
                    string prefix = $"sheet_{sheetIndex}";

                    // scope CSS
                    var matches = Regex.Matches(
                        html,
                        @"<style[^>]*>(.*?)</style>",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline);

                    StringBuilder styles = new StringBuilder();

                    foreach (Match m in matches)
                    {
                        string css = m.Groups[1].Value;

                        // Each run of text up to an opening brace is treated as a selector. For
                        // example, "td.x1 {" becomes ".sheet_2 td.x1{". Text starting with @ is
                        // returned unchanged.
                        css = Regex.Replace(
                            css,
                            @"([^{}]+)\{",
                            match =>
                            {
                                string selector = match.Groups[1].Value.Trim();

                                if (selector.StartsWith("@"))
                                    return match.Value;

                                return $".{prefix} {selector}{{";
                            });

                        // Each scoped block is written out again in its own style tag, ahead of
                        // the body content.
                        styles.AppendLine(
                            $"<style>{css}</style>");
                    }

                    // extract body only
                    var bodyMatch = Regex.Match(
                        html,
                        @"<body[^>]*>(.*?)</body>",
                        RegexOptions.IgnoreCase |
                        RegexOptions.Singleline);

                    // If the export has no body element, the whole document is used as the
                    // fragment.
                    string bodyContent =
                        bodyMatch.Success
                        ? bodyMatch.Groups[1].Value
                        : html;

                    // remove scripts
                    bodyContent = Regex.Replace(
                        bodyContent,
                        @"<script[\s\S]*?</script>",
                        "",
                        RegexOptions.IgnoreCase);

                    // allow native overflow
                    bodyContent = bodyContent.Replace(
                        "overflow:hidden;",
                        "overflow:auto;");

                    // The result is the scoped styles followed by the body inside the prefixed
                    // div, with scripts removed and each "overflow:hidden;" turned into
                    // "overflow:auto;" so wide sheets can scroll inside their panel.
                    return styles +
                           $"<div class='{prefix}'>{bodyContent}</div>";
                }
            }
        }
    }
    catch (Exception ex)
    {
        // The exception text is HTML-encoded so it cannot break the markup of the page it is
        // injected into.
        return
            "<p style='color:red;padding:20px'>Sheet load failed: "
            + System.Net.WebUtility.HtmlEncode(ex.Message)
            + "</p>";
    }
}

        /// <summary>
        /// Renders one sheet of the active workbook and hands it to the Excel shell's
        /// injectSheetHtml function. Requests are ignored when no workbook is loaded, when the
        /// index is out of range, or when the sheet is already recorded in _renderedSheets. Errors
        /// and cancellation are swallowed.
        /// </summary>
        public async Task LoadExcelSheetOnDemandAsync(int sheetIndex)
    {
        if (_isClosing)
                    return;

        if (_activeWorkbook == null)
                    return;

        if (_renderedSheets.Contains(sheetIndex))
                    return;

        // Valid indexes run from 0 to Count - 1; a workbook with 3 sheets accepts 0, 1 and 2.
        if (sheetIndex < 0 ||
                    sheetIndex >= _activeWorkbook.Worksheets.Count)
                            return;

        var token = _previewCts.Token;

        try
        {
            string sheetName =
                _activeWorkbook.Worksheets[sheetIndex].Name;

            // Rendering runs on a worker thread. The token only prevents the task from starting if
            // it is already cancelled, so the check below throws away a result that arrived after
            // cancellation.
            string sheetHtml =
                await Task.Run(() =>
                    RenderSingleSheetHtml(
                        sheetIndex,
                        sheetName),
                    token);

            if (token.IsCancellationRequested)
                        return;

            // Recorded only after a render that was not cancelled, so a cancelled attempt can be
            // made again later. An error paragraph returned by the renderer still counts as
            // rendered.
            _renderedSheets.Add(sheetIndex);

            string b64 =
                Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(sheetHtml));

            try
            {
                // The shell function takes the index and the Base64 text, decodes it with atob,
                // escape and decodeURIComponent to restore the UTF-8 text, sets the panel's
                // content and marks the panel data-loaded=1.
                PreviewBrowser.InvokeScript(
                    "injectSheetHtml",
                    sheetIndex,
                    b64);
            }
            catch (Exception)
            {
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }
/// <summary>
/// Exports a rectangular block of a sheet as a complete HTML document. The block is clamped to the
/// sheet's data area, each existing cell's value and style are copied into a new one-sheet workbook
/// starting at 0,0, and that workbook is saved as HTML. Returns null when there is no workbook, the
/// sheet has no data, or the start lies beyond the data; errors come back as a small error page.
/// </summary>
private string RenderSheetRangeHtml(
    int sheetIndex,
    int startRow,
    int rowCount,
    int startColumn,
    int columnCount)
{
    try
    {
        if (_activeWorkbook == null)
                        return null;

        Worksheet sourceSheet =
            _activeWorkbook.Worksheets[sheetIndex];

        // MaxDataRow and MaxDataColumn are zero-based indexes of the last cell with data; a
        // negative value is treated as an empty sheet.
        int maxRow =
            sourceSheet.Cells.MaxDataRow;

        int maxCol =
            sourceSheet.Cells.MaxDataColumn;

        if (maxRow < 0 || maxCol < 0)
                        return null;

        if (startRow > maxRow ||
            startColumn > maxCol)
            return null;

        // The end is inclusive and clamped to the data. With start 500, count 500 and last data
        // row 730, the end is min(999, 730) = 730, so 231 rows are copied.
        int endRow =
            Math.Min(
                startRow + rowCount - 1,
                maxRow);

        int endColumn =
            Math.Min(
                startColumn + columnCount - 1,
                maxCol);

        // Create detached workbook
        using Workbook tempBook =
            new Workbook();

        // Clearing the default sheet leaves "Preview" as the only sheet, which is therefore the
        // one exported.
        tempBook.Worksheets.Clear();

        Worksheet tempSheet =
            tempBook.Worksheets.Add("Preview");

        // Copy cell values + styles manually
        for (int r = startRow; r <= endRow; r++)
        {
         for (int c = startColumn; c <= endColumn; c++)
            {
                // CheckCell gives null for cells that were never created. These are skipped, so
                // blank cells are not allocated in either workbook.
                Cell src =
                    sourceSheet.Cells.CheckCell(r, c);

                if (src == null)
                    continue;

                // Cells are placed relative to the block, so source cell (500, 3) with startRow
                // 500 and startColumn 0 lands at (0, 3).
                Cell dst =
                    tempSheet.Cells[
                        r - startRow,
                        c - startColumn];

                // Copy values
                if (src.Value != null)
                    dst.PutValue(src.Value);

                // Copy style safely
                try
                {
                    // A style that fails to apply is skipped, and the cell keeps its value with
                    // default formatting.
                    dst.SetStyle(src.GetStyle());
                }
                catch
                {
                    // ignore unsupported style objects
                }
            }
            }
        

        // Memory preference favours lower memory use while the copy is built and saved.
        tempBook.Settings.MemorySetting =
            MemorySetting.MemoryPreference;

        // Only the requested range is part of this workbook

        var opts = new Aspose.Cells.HtmlSaveOptions
        {
            ExportImagesAsBase64 = true,
            ExportGridLines = true,
            ExportActiveWorksheetOnly = true,
            ExportHiddenWorksheet = false,

            ExportWorksheetCSSSeparately = false,

            PresentationPreference = true
        };

        using MemoryStream ms =
            new MemoryStream();

        tempBook.Save(ms, opts);

        // Rewound after Save so the reader starts at the beginning of the HTML.
        ms.Position = 0;

        using StreamReader reader =
            new StreamReader(
                ms,
                Encoding.UTF8);

        // Unlike RenderSingleSheetHtml, the full document is returned, without CSS scoping, body
        // extraction or script removal.
        return reader.ReadToEnd();
    }
    catch (Exception ex)
    {
        // The message is HTML-encoded before it is placed into the error page.
        return @"<html>
            <body>
            <p style='color:red;padding:20px'>
            Preview generation failed:
            " + System.Net.WebUtility.HtmlEncode(ex.Message) + @"
            </p>
            </body>
           </html>";
    }
}

/// <summary>
/// Runs after every navigation of the preview browser. It applies the script-error suppression
/// again, forces a redraw, hides the loader and completes _navTcs so anything awaiting the
/// navigation can continue.
/// </summary>
private void PreviewBrowser_LoadCompleted(
    object sender,
    System.Windows.Navigation.NavigationEventArgs e)
            {
                        // Re-apply script error suppression after each navigation.
                                                                        SuppressScriptErrors(PreviewBrowser);

                                                                                    // Defensive UI safety
  try
    {
                // Layout refresh errors are ignored; the loader is still hidden afterwards.
                PreviewBrowser.InvalidateVisual();
            PreviewBrowser.UpdateLayout();
    }
    catch (Exception)
    {
    }

    HideLoader();
    // TrySetResult does nothing if the source is already complete, so repeated LoadCompleted
    // events do not throw.
    _navTcs?.TrySetResult(true);
}

    /// <summary>
    /// Encodes HTML as Base64 of its UTF-8 bytes, which the shells decode with
    /// decodeURIComponent(escape(atob(...))). For example, "é" is the bytes C3 A9, which become
    /// "w6k=".
    /// </summary>
    private static string ToBase64Utf8(string html)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(html));

    
         /// <summary>
         /// Builds the tabbed Excel preview page, with one tab and one panel per sheet. Only the
         /// active sheet gets real HTML; the other panels hold a loading note and data-loaded='0'.
         /// The page script calls RequestSheet on window.external when an unloaded tab is shown,
         /// and RequestRows when the visible panel nears its bottom. The host answers through
         /// injectSheetHtml, appendRows and loadFinished.
         /// </summary>
         private string BuildExcelShell(
         List<(int index, string name)> sheets,
                     int activeIndex,
     string activeSheetHtml)
{
    try
    {
        var tabsSb = new StringBuilder();
            var contentsSb = new StringBuilder();

            // Tabs and panels are matched by sheet index through data-index and id='sheet{idx}',
            // so showSheet can find both from the index alone.
            foreach (var s in sheets)
                    {
                        int idx = s.index;
                                    string name = s.name;

                                                bool isActive =
                                                                idx == activeIndex;

                                                            string activeClass =
                                                                            isActive ? "active" : "";

                                                                        // Sheet names are HTML-encoded because they are user
                                                                        // text placed into markup.
                                                                        tabsSb.AppendLine(
                                                                                        $"<div class='tab {activeClass}' data-index='{idx}' onclick='showSheet({idx})'>{WebUtility.HtmlEncode(name)}</div>");

                    string content =
                                    isActive
                                                    ? activeSheetHtml
                                                                    : "<div class='sheet-loading'>Loading sheet…</div>";

                                                                                    // data-loaded='1' on the active panel stops
                                                                                    // showSheet from requesting a sheet that is already
                                                                                    // present.
                                                                                    contentsSb.AppendLine(
                                                                                                    $"<div class='sheet-content {activeClass}' id='sheet{idx}' data-loaded='{(isActive ? "1" : "0")}'>{content}</div>");
        }

        // Inside this interpolated string, braces are doubled, so CSS and script blocks must use
        // {{ and }}, and single braces are C# holes. The script tracks currentSheet, currentRow
        // (the next row to request, starting at 500 and raised by 500 for each appended block) and
        // isLoading. isLoading blocks further requests until appendRows or loadFinished clears it;
        // showSheet also resets it when the sheet changes.
        return $@"<!DOCTYPE html>
         <html><head>
                <meta charset='utf-8'>
                <meta http-equiv='X-UA-Compatible' content='IE=edge'>
                <style>
                * {{ box-sizing:border-box; margin:0; padding:0; }}
                body {{ font-family:Calibri,Arial,sans-serif; font-size:13px; background:#fff; }}
                .tab-bar {{ display:flex; flex-wrap:wrap; background:#e8e8e8; border-bottom:2px solid #217346; padding:6px 8px 0; position:sticky; top:0; z-index:999; }}
                .tab {{ padding:6px 18px; cursor:pointer; border:1px solid #bbb; border-bottom:none; background:#d0d0d0; margin-right:3px; border-radius:4px 4px 0 0; font-size:12px; color:#333; user-select:none; transition: background 0.15s; }}
                .tab:hover {{ background:#c0c0c0; }}
                .tab.active {{ background:white; font-weight:bold; color:#217346; border-bottom:2px solid white; margin-bottom:-2px; }}
                .sheet-content{{display:none;
                    height:calc(100vh - 45px);
                    overflow:auto;
                }}

                .sheet-content.active{{display:block;
                }}
                .sheet-loading {{ padding:40px; color:#888; font-style:italic; }}
                table {{ border-collapse:collapse !important; width:auto !important; }}
                td, th {{ border:1px solid #d0d0d0 !important; padding:4px 8px !important; min-width:60px; white-space:nowrap; vertical-align:middle; }}
                th {{ background-color:#f2f2f2 !important; font-weight:bold; }}
                tr:hover td {{ background-color:#f5f9ff !important; }}
                </style>
                </head><body>
                <div class='tab-bar'>
                {tabsSb}
                </div>
                {contentsSb}
<script>

let currentSheet = 0;
let currentRow = 500;
let isLoading = false;

function attachScroll(panel)
{{
    if (!panel) return;

    if (panel._scrollAttached)
        return;

    panel._scrollAttached = true;

    panel.addEventListener(""scroll"", function ()
    {{
        if (isLoading)
            return;

        let bottom = panel.scrollTop + panel.clientHeight;

        if (bottom >= panel.scrollHeight - 200)
        {{
            isLoading = true;

            try
            {{
                window.external.RequestRows(currentSheet, currentRow);
            }}
            catch (e)
            {{
                isLoading = false;
            }}
        }}
    }});
}}

function showSheet(index)
{{
    var contents = document.querySelectorAll("".sheet-content"");
    var tabs = document.querySelectorAll("".tab"");

    for (var i = 0; i < contents.length; i++)
    {{
        contents[i].classList.remove(""active"");
        tabs[i].classList.remove(""active"");
    }}

    var panel = document.getElementById(""sheet"" + index);

    panel.classList.add(""active"");

    document
        .querySelector("".tab[data-index='"" + index + ""']"")
        .classList.add(""active"");

    currentSheet = index;
    currentRow = 500;
    isLoading = false;

    attachScroll(panel);

    if (panel.getAttribute(""data-loaded"") !== ""1"")
    {{
        try
        {{
            window.external.RequestSheet(index);
        }}
        catch (e)
        {{
        }}
    }}
}}

function injectSheetHtml(index, base64Html)
{{
    var panel = document.getElementById(""sheet"" + index);

    if (!panel)
        return;

    var html =
        decodeURIComponent(
            escape(window.atob(base64Html)));

    panel.innerHTML = html;

    panel.setAttribute(""data-loaded"", ""1"");

    attachScroll(panel);
}}

function appendRows(base64, index)
{{
    if (index != currentSheet)
        return;

    var panel =
        document.querySelector("".sheet-content.active"");

    if (!panel)
        return;

    var html =
        decodeURIComponent(
            escape(window.atob(base64)));

    panel.insertAdjacentHTML(
        ""beforeend"",
        html);

    currentRow += 500;

    isLoading = false;
}}

function loadFinished()
{{
    isLoading = false;
}}

document.addEventListener(""DOMContentLoaded"", function ()
{{
    currentSheet = 0;
    currentRow = 500;

    var panel =
        document.querySelector("".sheet-content.active"");

    attachScroll(panel);
}});

</script>
</body></html>";
    }
    catch
    {
        // Fallback page used if building the shell throws.
        return @"<html><body><p style='color:red;padding:20px'>" +
               "Failed to build Excel preview shell." +
               "</p></body></html>";
    }
}

    /// <summary>
    /// Fetches the next block of rows for a sheet and appends it to the active panel. Once a
    /// workbook is loaded, each outcome ends in a script call: appendRows when HTML was produced,
    /// otherwise loadFinished. The page's isLoading flag is then cleared and scrolling can request
    /// again.
    /// </summary>
    public async Task LoadExcelRowsOnDemandAsync(int sheetIndex, int startRow)
    {
        if (_activeWorkbook == null)
            return;

        // Local helper that goes through the dispatcher, so loadFinished is called on the
        // browser's thread whatever thread the method continues on.
        async Task SignalLoadFinishedAsync()
        {
            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    PreviewBrowser.InvokeScript("loadFinished");
                }
                catch
                {
                }
            });
        }

        try
        {
            Worksheet sheet = _activeWorkbook.Worksheets[sheetIndex];

            // A start beyond the last data row means everything has been sent. With MaxDataRow
            // 730, a request at row 1000 only signals finished.
            if (startRow > sheet.Cells.MaxDataRow)
            {
                await SignalLoadFinishedAsync();
                return;
            }

            // Copies up to 500 rows from startRow and the first 500 columns, indexes 0 to 499;
            // columns past that are not included in these blocks.
            string rowsHtml =
                await Task.Run(() =>
                    RenderSheetRangeHtml(sheetIndex, startRow, 500, 0, 500));

            // Null comes back when the range holds no data, and that also ends the loading.
            if (string.IsNullOrWhiteSpace(rowsHtml))
            {
                await SignalLoadFinishedAsync();
                return;
            }

            string b64 =
                Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(rowsHtml));

            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // appendRows ignores blocks for a sheet other than the page's currentSheet. It
                    // inserts the text at the end of the active panel and adds 500 to currentRow.
                    PreviewBrowser.InvokeScript("appendRows", b64, sheetIndex);
                }
                catch
                {
                    // If appendRows cannot be called, loadFinished is tried so the page does not
                    // stay in its loading state.
                    try
                    {
                        PreviewBrowser.InvokeScript("loadFinished");
                    }
                    catch
                    {
                    }
                }
            });
        }
        catch (Exception)
        {
            await SignalLoadFinishedAsync();
        }
    }

    /// <summary>
    /// Turns off script error dialogs by setting Silent on the ActiveX browser object that the WPF
    /// WebBrowser keeps in the non-public field _axIWebBrowser2, reached through reflection. A
    /// missing field, a null object or a failed call leaves the browser unchanged.
    /// </summary>
    private static void SuppressScriptErrors(System.Windows.Controls.WebBrowser browser)
    {
        try
        {
            FieldInfo fi = typeof(System.Windows.Controls.WebBrowser).GetField(
                "_axIWebBrowser2",
                BindingFlags.Instance | BindingFlags.NonPublic);

            if (fi == null)
                return;

            object obj = fi.GetValue(browser);
            if (obj == null)
                return;

            obj.GetType().InvokeMember(
                "Silent",
                BindingFlags.SetProperty,
                null,
                obj,
                new object[] { true });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Renders the pages after _lazyPageCursor, up to batchSize of them, to PNG files in
    /// _lazyTempDir and returns their card HTML, with each image referenced by file URI. The lock
    /// keeps reading and updating the cursor in one critical section. The cursor moves only after
    /// the whole batch succeeds, so a cancelled batch is rendered again next time.
    /// </summary>
    private async Task<string> RenderNextPdfPageBatchAsync(int batchSize, CancellationToken token)
    {
        await _lazyPageLock.WaitAsync(token);
        try
        {
                    if (_activePdfDoc == null || _lazyTempDir == null)
                        return "";
            // Pages are numbered from 1, so a cursor of 0 starts at page 1.
            int pageStart = _lazyPageCursor + 1;

            // With the cursor at 9, a batch size of 2 and 10 pages, pageEnd is 10, so only page 10
            // is rendered.
            int pageEnd = Math.Min(_lazyTotalPages, _lazyPageCursor + batchSize);

                        // Start beyond end happens when the cursor already equals the total, as in
                        // 11 > 10, and the batch is empty.
                        if (pageStart > pageEnd)
                        return "";

                        var sb = new StringBuilder();

await Task.Run(() =>
{
    // One device is created per batch and reused for every page in it.
    var device = new Aspose.Pdf.Devices.PngDevice(
        new Aspose.Pdf.Devices.Resolution(PdfPreviewDpi));



    for (int i = pageStart; i <= pageEnd; i++)
    {
        // Checked before each page, so cancellation stops the batch between pages and the cursor
        // stays unchanged.
        token.ThrowIfCancellationRequested();

        // Skips numbers outside the document's real page range, so a _lazyTotalPages larger than
        // Pages.Count gives fewer pages instead of an error.
        if (i < 1 ||
            i > _activePdfDoc.Pages.Count)
            continue;

        // Files are named by page number; rendering the same page again overwrites its file
        // because of FileMode.Create.
        string tempPng = Path.Combine(
            _lazyTempDir,
            $"page_{i}.png");

        using (FileStream output =
            new FileStream(
                tempPng,
                FileMode.Create,
                FileAccess.Write))
        {
            // The stream is closed before the existence check and the URI are made, so the image
            // is complete on disk before the page refers to it.
            device.Process(
                _activePdfDoc.Pages[i],
                output);
        }

                        if (File.Exists(tempPng))
                        {
                            string uri =
                                        new Uri(tempPng).AbsoluteUri;

                                sb.Append(
                                        AddPage(
                                                        $"<div class='image-page'><img loading='lazy' src='{uri}' /></div>",
                                                        i, _lazyTotalPages));
                                                    }
    }
            } , token);

            // Advanced only after the whole task has finished, inside the lock.
            _lazyPageCursor = pageEnd;

            return sb.ToString();
        }
        finally { _lazyPageLock.Release(); }
    }

/// <summary>
/// Shows a complete HTML string and hides the placeholder. Blank input throws inside the try and is
/// swallowed, so the pane stays as it was.
/// </summary>
private void RenderHtmlInBrowser(string html)
{
    try
    {
        if (string.IsNullOrWhiteSpace(html))
            throw new InvalidOperationException("Document produced no preview content.");

        PreviewBrowser.NavigateToString(html);
        PreviewPlaceholder.Visibility = Visibility.Hidden;
    }
    catch (System.Exception)
    {
        // Hide console error message 
    }
}

    /// <summary>
    /// Dispatcher.Invoke lets background callers use this method; on the UI thread it runs the
    /// action directly.
    /// </summary>
    private void HideLoader()
    {
        Dispatcher.Invoke(() =>
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
            PreviewBrowser.Visibility = Visibility.Visible;
        });
    }


    /// <summary>
    /// Reads one record on a worker thread and returns null at end of data or when no parser is
    /// open. The parser is checked again inside the task because it may have been cleared in the
    /// meantime. Errors, cancellation included, are passed on to the caller unchanged.
    /// </summary>
    private async Task<string[]> ReadCsvRecordAsync(CancellationToken token)
    {
        try
        {
            if (_csvParser == null)
                return null;

            token.ThrowIfCancellationRequested();

            return await Task.Run(() =>
            {
                try
                {
                    if (_csvParser == null || _csvParser.EndOfData)
                        return null;

                    // ReadFields splits on the delimiters set in LoadCsvPreviewAsync and honours
                    // quotes, so a quoted field may span several lines and one record is not
                    // always one line.
                    return _csvParser.ReadFields();
                }
                catch
                {
                    throw;
                }
            }, token);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            throw;
        }
    }

     /// <summary>
     /// Applies _previewScale as a CSS zoom. If there is a body tag, a style attribute is added to
     /// it. Otherwise, if there is a head tag, a style block is inserted after it. Otherwise the
     /// text is wrapped in a minimal document. A scale of 1.25 gives zoom:125%.
     /// </summary>
     private string InjectZoomIntoHtml(string html)
    {
        try
                {
                    // The cast truncates, so a scale of 0.333 gives 33, not 33.3.
                    int zoomPercent =
                                    (int)(_previewScale * 100);

                        string zoomStyle =
                                $"zoom:{zoomPercent}%;-ms-zoom:{zoomPercent}%;transform-origin:0 0;";

                            // Tags are found in a lower-cased copy so <BODY> matches too; the
                            // regexes themselves use (?i) on the original text.
                            string lower = html.ToLowerInvariant();

                                if (lower.Contains("<body"))
                                {
                                            return Regex.Replace(
                                                html,
                                                        @"(?i)<body([^>]*)>",
                                                        m => $"<body{m.Groups[1].Value} style=\"{zoomStyle}\">",
                                                        RegexOptions.Singleline);
                                                }

                                                    if (lower.Contains("<head"))
                                                    {
                                                                return Regex.Replace(
                                                                    html,
                                                                                    @"(?i)<head[^>]*>",
                                                                                    m => m.Value +
                                                                                         "<style>html,body{height:100%;margin:0;padding:0;}body{" +
                                                                                         zoomStyle +
                                                                                         "}</style>",
                                                                                    RegexOptions.Singleline);
                                                                    }

                                                                        return $@"<html><head><meta charset='utf-8'/><style>html,body{{height:100%;margin:0;padding:0;}}body{{{zoomStyle}}}</style></head><body>{html}</body></html>";
                                                                            }
                                                                                catch
                                                                                {
                                                                                            // On any error the HTML is returned unchanged, so
                                                                                            // the preview still shows, only without zoom.
                                                                                            return html;
                                                                                                }
                                                                            }

                                                                                                                /// <summary>
                                                                                                                /// Shows a file as plain text. Each line is
                                                                                                                /// HTML-encoded and placed in a pre block, and the
                                                                                                                /// page then gets the current zoom. The whole file is
                                                                                                                /// read into memory first. Cancellation stops reading
                                                                                                                /// and skips navigation, while read errors only show
                                                                                                                /// the placeholder again.
                                                                                                                /// </summary>
                                                                                                                private async Task LoadPlainFallbackPreviewAsync(
    string path,
    CancellationToken token)
            {
                        try
                                    {
                                                    var sb = new StringBuilder();
                                                                sb.Append("<html><body><pre>");

                                                                            using (var stream =
                                                                                File.OpenRead(path))
                                                                                    using (var reader =
                                                                                        new StreamReader(stream))
                                                        {
                                                                            string line;

                                                                                                    // The token is checked before each line, so a
                                                                                                    // cancelled load stops after at most one more line
                                                                                                    // read.
                                                                                                    while (!token.IsCancellationRequested &&
                                                                                                           (line = await reader.ReadLineAsync()) != null)
                                                                                                                       {
                                                                                                                                            sb.Append(
                                                                                                                                                System.Net.WebUtility.HtmlEncode(line));

                                                                                                                                                                        // The newline is added back because ReadLineAsync
                                                                                                                                                                        // removes line endings.
                                                                                                                                                                        sb.Append('\n');
                                                                                                                                                                                                }
                                                                                                                                                                                                        }

                                                                                                                                                                                                                    sb.Append("</pre></body></html>");

                                                                                                                                                                                                                                if (token.IsCancellationRequested)
                                        return;

                                            PreviewBrowser.NavigateToString(
                        InjectZoomIntoHtml(sb.ToString()));

                                                                PreviewPlaceholder.Visibility =
                                Visibility.Hidden;
        }
                catch (Exception)
                {
                            // Hide corrupt/error message

    PreviewPlaceholder.Visibility =
                        Visibility.Visible;
                                }
                                            }

                                                                /// <summary>
                                                                /// Opens the CSV and shows its first batch. The
                                                                /// parser is created and kept in _csvParser, and up
                                                                /// to 200 records are read. The first record becomes
                                                                /// the table header and the rest the first rows of a
                                                                /// page whose script asks for more as the user
                                                                /// scrolls. The lock is held for the whole setup, so
                                                                /// a batch request cannot read from a half-set-up
                                                                /// parser.
                                                                /// </summary>
                                                                private async Task LoadCsvPreviewAsync(
    string path,
    CancellationToken token)
            {
                        // The wait honours the token and sits outside the try, so a superseded
                        // selection leaves with OperationCanceledException, which the selection
                        // handler treats as cancellation.
                        await _csvPreviewLock.WaitAsync(token);

                                    try
                                                {
                                                                // Drops any parser from the previous file before the
                                                                // new one is opened.
                                                                DisposeCsvPreview();

                                                                                _csvPath = path;

                                                                                                // UTF-8 is the default, but detectEncoding lets a
                                                                                                // byte order mark select another encoding.
                                                                                                _csvParser =
                                                                                                                    new Microsoft.VisualBasic.FileIO.TextFieldParser(
                                                                                                                                            path,
                                                                                                                                                                        Encoding.UTF8,
                                                                                                                                                                                                detectEncoding: true);

                                                                                                                                                                                                                _csvParser.TextFieldType =
                                                                                                                                                                                                                                    Microsoft.VisualBasic.FileIO.FieldType.Delimited;

                                                                                                                                                                                                                                                // Only commas split fields; a line using another
                                                                                                                                                                                                                                                // separator comes out as a single field.
                                                                                                                                                                                                                                                _csvParser.SetDelimiters(new[] { "," });

                                                                                                                                                                                                                                                            // Quoted fields may contain commas and line breaks,
                                                                                                                                                                                                                                                            // and TrimWhiteSpace false keeps leading and
                                                                                                                                                                                                                                                            // trailing spaces as typed.
                                                                                                                                                                                                                                                            _csvParser.HasFieldsEnclosedInQuotes = true;
                                                                                                                                                                                                                                                                        _csvParser.TrimWhiteSpace = false;

                                                                                                                                                                                                                                                                                    _csvLoadedRowCount = 0;
                                                                                                                                                                                                                                                                                                _csvPreviewFinished = false;
                                                                                                                                                                                                                                                                                                            _csvHeaderLoaded = false;

                                                                                                                                                                                                                                                                                                                        var firstBatch = new List<string[]>();

                                                                                                                                                                                                                                                                                                                                    // First 200 records only, header included
                                                                                                                                                                                                                                                                                                                                                            while (firstBatch.Count < CsvPreviewRows)
                                                                                                                                                                                                                                                                                                                                                                        {
                                                                                                                                                                                                                                                                                                                                                                                        token.ThrowIfCancellationRequested();

                                                                                                                                                                                                                                                                                                                                                                                                        var record = await ReadCsvRecordAsync(token);

                                                                                                                                                                                                                                                                                                                                                                                                                        // A null record means the file ended before 200
                                                                                                                                                                                                                                                                                                                                                                                                                        // records. The finished flag then makes later batch
                                                                                                                                                                                                                                                                                                                                                                                                                        // requests report the end at once.
                                                                                                                                                                                                                                                                                                                                                                                                                        if (record == null)
                                                                                                                                                                                                                                                                                                                                                                                                                                        {
                                                                                                                                                                                                                                                                                                                                                                                                                                                            _csvPreviewFinished = true;
                                                                                                                                                                                                                                                                                                                                                                                                                                                                                break;
                                                                                                                                                                                                                                                                                                                                                                                                                                                                                }

                                                                                                                                                                                                                                                                                                                                                                                                                                                                                                firstBatch.Add(record);
                                    }

                                                // An empty file gets the shell with a message
                                                // instead of a table, and _csvHeaderLoaded stays
                                                // false.
                                                if (firstBatch.Count == 0)
                                                {
                                                                    PreviewBrowser.NavigateToString(BuildCsvPreviewShell("<div class='empty'>No CSV data found.</div>"));
                                                                                        PreviewPlaceholder.Visibility = Visibility.Hidden;
                                                                                                            return;
                                                                                                            }

                                                                                                                        // The count includes the header record, so it is 200
                                                                                                                        // after a full first batch.
                                                                                                                        _csvLoadedRowCount = firstBatch.Count;
                                                                                                                                    _csvHeaderLoaded = true;

                                                                                                                                                // First row = Header
                                                                                                                                                            string[] header = firstBatch[0];

                                                                                                                                                                        // Rows after the header; a file that holds only a
                                                                                                                                                                        // header gives an empty body.
                                                                                                                                                                        List<string[]> rows = firstBatch.Skip(1).ToList();

                                                                                                                                                                                    var html =
                                                        BuildInitialCsvHtml(
                                                                            header,
                                                                                                        rows);


            // The shell wraps the table and adds the loading and end markers together with the
            // scroll script.
            string finalHtml =
                BuildCsvPreviewShell(html);

            PreviewBrowser.NavigateToString(finalHtml);

                        PreviewPlaceholder.Visibility =
                                    Visibility.Hidden;
                                                }
                                                            catch (OperationCanceledException)
                                                                        {
                                                                                        // Ignore OperationCanceledException
                                                                                                }
                                                                                                            catch (Exception ex)
                                                                                                                        {
                                    // Errors other than cancellation, such as a malformed line
                                    // raised by ReadFields, are shown here and not passed on.
                                    MessageBox.Show(
                                                    "CSV preview failed.\n\n" + ex.Message,
                                                                    "CSV Preview Error",
                                                                                    MessageBoxButton.OK,
                                                                                                    MessageBoxImage.Error);
                                                                                                                }
                                                                                                                            finally
                                                                                                                                        {
            // Released on every path, including cancellation, so the next batch or preview can
            // take the lock.
            _csvPreviewLock.Release();
        }
    }

    /// <summary>
    /// Builds table markup from records, with all text HTML-encoded and null fields shown as empty.
    /// With includeHeader true and a header, it produces a complete table with a thead; with
    /// includeHeader false, it produces only a tbody fragment.
    /// </summary>
    private string BuildCsvBatchHtml(
        string[] header,
        IReadOnlyList<string[]> rows,
        bool includeHeader)
            {
                        try
                                    {
                                                    var sb = new StringBuilder();

                                                                if (includeHeader &&
                                                                                header != null)
                                                                            {
                                                                                            sb.Append("<table class='csv-table'>");

                                                                                                        sb.Append("<thead>");
                                                                                                                    sb.Append("<tr>");

                                                                                                                                for (int i = 0; i < header.Length; i++)
                                                                                                                                            {
                                                                                                                                                                    sb.Append("<th>");

                                                                                                                                                                                    sb.Append(
                                                                                                                                                                                                            System.Net.WebUtility.HtmlEncode(
                                                                                                                                                                                                                                            header[i] ?? string.Empty));

                                                                                                                                                                                                                                                                sb.Append("</th>");
                                                                                                                                                                                                                                                                        }

                                                                                                                                                                                                                                                                                    sb.Append("</tr>");

                                                                                                                                                                                                                                                                                                sb.Append("</thead>");

                                                                                                                                                                                                                                                                                                            sb.Append("<tbody>");
                                                                                                                                                                                                                                                                                                                    }
                                                                                                                                                                                                                                                                                                                                else
                                                                                                                                                                                                                                                                                                                                        {
                                                                                                                                                                                                                                                                                                                                                            sb.Append("<tbody>");
                                                                                                                                                                                                                                                                                                                                                                }

                                                                                                                                                                                                                                                                                                                                                                            foreach (var row in rows)
                                                                                                                                                                                                                                                                                                                                                                                        {
                                                                                                                                                                                                                                                                                                                                                                                                        sb.Append("<tr>");

                                                                                                                                                                                                                                                                                                                                                                                                                        // Rows may have different lengths; each row gets one
                                                                                                                                                                                                                                                                                                                                                                                                                        // cell per field it actually has.
                                                                                                                                                                                                                                                                                                                                                                                                                        for (int j = 0; j < row.Length; j++)
                                                                                                                                                                                                                                                                                                                                                                                                                                        {
                                                                                                                                                                                                                                                                                                                                                                                                                                                            sb.Append("<td>");

                                                sb.Append(
                                                                            System.Net.WebUtility.HtmlEncode(
                                                                                                            row[j] ?? string.Empty));

                                                                                                                                    sb.Append("</td>");

                                                                                                                                                    }

                                                                                                                                                                    sb.Append("</tr>");

                                                                                                                                                                                }

                                                                                                                                                                                            sb.Append("</tbody>");

                                                                                                                                                                                                        if (includeHeader)
                                                                                                                                                                                                                        {
                                                                                                                                                                                                                                            sb.Append("</table>");
                                                                                                                                                                                                                                                        }

                                                                                                                                                                                                                                                                    return sb.ToString();

                       }
            catch (Exception)
            {
                        return string.Empty;
                                    }
                                            }

                                                        /// <summary>
                                                        /// Builds the first CSV table. Its tbody carries the
                                                        /// id csvBody, which the shell's appendCsvRows looks
                                                        /// up to add later batches; without that id, later
                                                        /// batches are dropped. A null header throws inside
                                                        /// the try and returns an empty string, which leaves
                                                        /// the shell without a table.
                                                        /// </summary>
                                                        private string BuildInitialCsvHtml(
    string[] header,
    IReadOnlyList<string[]> rows)
            {
                        // Build initial preview table including table header
                                    try
                                                {
                                                                var sb = new StringBuilder();

                                                                            sb.Append("<table class='csv-table'>");
                                                                                        sb.Append("<thead>");
                                                                                                    sb.Append("<tr>");

                                                                                                                for (int i = 0; i < header.Length; i++)
                                                                                                                            {
                                                                                                                                            sb.Append("<th>");

                                                sb.Append(
                                                                System.Net.WebUtility.HtmlEncode(header[i] ?? string.Empty));

                                                                                    sb.Append("</th>");
                                                                                            }

                                                                                                        sb.Append("</tr>");
                                                                                                                    sb.Append("</thead>");

                                                                                                                                sb.Append("<tbody id='csvBody'>");

                                                                                                                                            AppendCsvRows(sb, rows);

                                                                                                                                                        sb.Append("</tbody>");
                                                                                                                                                                    sb.Append("</table>");

                                                                                                                                                                                return sb.ToString();
                                                                                                                                                                                            }
                                                                                                                                                                                                        catch (Exception)
                                                                                                                                                                                                                    {
                                                            return string.Empty;
                                                                        }
                                                                                }

                                                                /// <summary>
                                                                /// Returns only tr elements, because appendCsvRows
                                                                /// parses the text inside a temporary tbody and moves
                                                                /// the resulting rows into csvBody.
                                                                /// </summary>
                                                                private string BuildCsvRowsHtml(
    IReadOnlyList<string[]> rows)
            {
                        try
                                    {
                                                    var sb = new StringBuilder();
                                                                AppendCsvRows(sb, rows);
                                                                            return sb.ToString();
                                                                                    }
                                                                                            catch (Exception)
                                                                                                        {
                                                                                                                        return string.Empty;
                                                                                                                                }
                                                                                                                                        }

                                                                                                                                        /// <summary>
                                                                                                                                        /// Writes one tr per record with one encoded td per
                                                                                                                                        /// field. An exception stops the loop without a
                                                                                                                                        /// report, leaving whatever was already written in
                                                                                                                                        /// sb.
                                                                                                                                        /// </summary>
                                                                                                                                        private void AppendCsvRows(
                                                                            StringBuilder sb,
                                                                                    IReadOnlyList<string[]> rows)
                                                                                    {
                                                                                                try
                                                                                                            {
                                                                                                                            foreach (var row in rows)
                                                                                                                                            {
                                                                                                                                                                sb.Append("<tr>");

                                                                                                                                                                                for (int i = 0; i < row.Length; i++)
                                                                                                                                                                                                {
                                                                                                                                                                                                                    sb.Append("<td>");

                                                                                                                                                                                                                                        sb.Append(
                                                                                                                                                                                                                                                                System.Net.WebUtility.HtmlEncode(
                                                                                                                                                                                                                                                                                                row[i] ?? string.Empty));

                                                                                                                                                                                                                                                                                                                    sb.Append("</td>");
                                                                                                                                                                                                                                                                                                                                    }

                                                                                                                                                                                                                                                                                                                                                    sb.Append("</tr>");
                                                                                                                                                                                                                                                                                                                                                                }
                                                                                                                                                                                                                                                                                                                                                                        }
                                                                                                                                                                                                                                                                                                                                                                                    catch (Exception)
                                                                                                                                                                                                                                                                                                                                                                                                {
}
                                                                                                                                                                                                                                                                                                                                                                                                        }

                                                                                                                                                                                                                                                                                                                                                                                                        /// <summary>
                                                                                                                                                                                                                                                                                                                                                                                                        /// Appends the next batch of CSV rows to the open
                                                                                                                                                                                                                                                                                                                                                                                                        /// preview. It reads up to 200 more records under the
                                                                                                                                                                                                                                                                                                                                                                                                        /// CSV lock and sends them with appendCsvRows. It
                                                                                                                                                                                                                                                                                                                                                                                                        /// then signals either __onCsvBatchAppended, which
                                                                                                                                                                                                                                                                                                                                                                                                        /// lets the page request again, or __onCsvFinished,
                                                                                                                                                                                                                                                                                                                                                                                                        /// which shows the end marker and stops further
                                                                                                                                                                                                                                                                                                                                                                                                        /// requests.
                                                                                                                                                                                                                                                                                                                                                                                                        /// </summary>
                                                                                                                                                                                                                                                                                                                                                                                                        public async Task LoadNextCsvBatchAsync()
{
    try
    {
        // A quick check without the lock for the finished case; it is repeated inside the lock
        // because the preview may have been replaced or finished while waiting.
        if (_csvParser == null || _csvPreviewFinished)
        {
            NotifyCsvFinished();
            return;
        }

        // Token of the current selection, so switching files cancels a pending wait for the lock.
        var token = _previewCts.Token;

        await _csvPreviewLock.WaitAsync(token);

        try
        {
            if (_csvParser == null || _csvPreviewFinished)
            {
                NotifyCsvFinished();
                return;
            }

            string html =
                await ReadNextCsvRowsHtmlAsync(
                    CsvPreviewRows,
                    token);

            // A cancelled batch sends nothing, not even a finish signal, because the pane is about
            // to show a different preview.
            if (token.IsCancellationRequested)
                return;

            // Empty HTML means no records were read, for example when the file ended exactly at
            // the end of the previous batch.
            if (string.IsNullOrWhiteSpace(html))
            {
                NotifyCsvFinished();
                return;
            }

            string b64 =
                Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(html));

            // InvokeAsync runs the script call on the browser's thread.
            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    PreviewBrowser.InvokeScript(
                        "appendCsvRows",
                        b64);
                }
                catch (Exception)
                {
                }
            });

            // A short last batch sets _csvPreviewFinished while reading, so its rows are appended
            // first and the end is signalled right after.
            if (_csvPreviewFinished)
            {
                NotifyCsvFinished();
                return;
            }

            // Lets the page clear its loading state and, 50 ms later, check again whether it is
            // still near the bottom.
            NotifyCsvBatchAppended();
        }
        finally
        {
            _csvPreviewLock.Release();
        }
    }
    catch (OperationCanceledException)
    {
    }
    catch (Exception)
    {
        // Any other error ends the preview on the page, so the page does not keep waiting for
        // rows.
        NotifyCsvFinished();
    }
}

/// <summary>
/// Reads up to batchSize records, counts them in _csvLoadedRowCount and returns them as tr markup.
/// End of data sets _csvPreviewFinished and returns what was read. A read error also sets the flag,
/// shows a message box and still returns the rows read before it. Cancellation is passed on.
/// </summary>
private async Task<string> ReadNextCsvRowsHtmlAsync(
    int batchSize,
    CancellationToken token)
{
    var rows = new List<string[]>();

    try
    {
        if (_csvParser == null)
            return string.Empty;

        while (rows.Count < batchSize)
        {
            token.ThrowIfCancellationRequested();

            var record = await ReadCsvRecordAsync(token);

            if (record == null)
            {
                _csvPreviewFinished = true;
                break;
            }

            rows.Add(record);

            // After a full first batch of 200 and one full later batch, the count is 400.
            _csvLoadedRowCount++;
        }

        // A batch that read nothing gives an empty string, which LoadNextCsvBatchAsync takes as
        // the end of the file.
        return BuildCsvRowsHtml(rows);
    }
    catch (OperationCanceledException)
    {
        throw;
    }
    catch (Exception ex)
    {
        // Set before the message box, so later requests stop reading from this parser.
        _csvPreviewFinished = true;
        MessageBox.Show(
            "CSV preview failed.\n\n" + ex.Message,
            "CSV Preview Error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        return BuildCsvRowsHtml(rows);
    }
}

/// <summary>
/// Calls the shell's __onCsvBatchAppended, ignoring any error from the script call.
/// </summary>
private void NotifyCsvBatchAppended()
{
    try
    {
        PreviewBrowser.InvokeScript(
            "__onCsvBatchAppended");
    }
    catch (Exception)
    {
    }
}

/// <summary>
/// Calls the shell's __onCsvFinished, which shows the end marker and blocks further requests;
/// errors from the call are ignored.
/// </summary>
private void NotifyCsvFinished()
{
    try
    {
        PreviewBrowser.InvokeScript(
            "__onCsvFinished");
    }
    catch (Exception)
    {
    }
}

        /// <summary>
        /// Wraps the CSV table HTML in a full page with sticky green header cells and a scrolling
        /// #container. Its script keeps loading and finished flags. When the container is within
        /// 800 pixels of its bottom and nothing is pending, it shows the loading note and calls
        /// window.external.RequestNextCsvBatch. A first check runs 300 ms after load, so a table
        /// shorter than the pane keeps filling without any scrolling.
        /// </summary>
        private string BuildCsvPreviewShell(string html)
        {
            try
            {
                return @"
                <!DOCTYPE html>
                <html>

                <head>

                <meta charset='utf-8' />

                <meta http-equiv='X-UA-Compatible'
                      content='IE=edge' />

                <style>

                * {
                    box-sizing: border-box;
                }

                html,
                body {
                    margin: 0;
                    padding: 0;

                    width: 100%;
                    height: 100%;

                    font-family:
                        Segoe UI,
                        Arial,
                        sans-serif;

                    background: #f5f6f8;

                    overflow: hidden;
                }

                #container {
                    width: 100%;
                    height: 100%;

                    overflow: auto;

                    padding: 15px;
                }

                table {
                    border-collapse: collapse;

                    width: max-content;

                    min-width: 100%;

                    background: white;
                }

                th {
                    position: sticky;

                    top: 0;

                    z-index: 10;

                    background: #217346;

                    color: white;

                    border: 1px solid #d0d0d0;

                    padding: 7px 10px;

                    text-align: left;

                    white-space: nowrap;
                }

                td {
                    border: 1px solid #d8d8d8;

                    padding: 6px 10px;

                    white-space: nowrap;

                    vertical-align: top;

                    text-align: left;
                }

                tr:nth-child(even) td {
                    background: #fafafa;
                }

                tr:hover td {
                    background: #eef6ff;
                }

                .empty {
                    padding: 40px;

                    text-align: center;

                    color: #777;
                }

                #loading {
                    display: none;

                    padding: 15px;

                    text-align: center;

                    color: #777;

                    font-size: 13px;
                }

                #endOfFile {
                    display: none;

                    padding: 20px;

                    text-align: center;

                    color: #888;
                }

                </style>

                </head>

                <body>

                <div id='container'>

    " + html + @"

    <div id='loading'>
        Loading more rows...
    </div>

    <div id='endOfFile'>
        End of CSV
    </div>

            </div>

            <script>

            (function() {

                var loading = false;
                var finished = false;

                var THRESHOLD = 800;

                function getContainer() {

                    return document.getElementById(
                        'container'
                    );

                }

                function nearBottom() {

                    var container =
                        getContainer();

                    if (!container)
                        return false;

                    return (
                        container.scrollTop +
                        container.clientHeight
                    ) >= (
                        container.scrollHeight -
                        THRESHOLD
                    );

                }

                function requestMore() {

                    if (loading || finished)
                        return;

                    if (!nearBottom())
                        return;

                    loading = true;

                    var loadingElement =
                        document.getElementById(
                            'loading'
                        );

                    if (loadingElement)
                        loadingElement.style.display =
                            'block';

                    try {

                        window.external.RequestNextCsvBatch();

                    }
                    catch (e) {

                        loading = false;

                        if (loadingElement)
                            loadingElement.style.display =
                                'none';

                    }

                }

                window.appendCsvRows =
                    function(base64Html) {

                        try {

                            var html =
                                decodeURIComponent(
                                    escape(
                                        window.atob(
                                            base64Html
                                        )
                                    )
                                );

                            var body =
                                document.getElementById(
                                    'csvBody'
                                );

                            if (!body) {

                                loading = false;
                                return;

                            }

                            var temp =
                                document.createElement(
                                    'tbody'
                                );

                            temp.innerHTML = html;

                            while (temp.firstChild) {

                                body.appendChild(
                                    temp.firstChild
                                );

                            }

                            loading = false;

                        }
                        catch (e) {

                            console.log(
                                'appendCsvRows error: ' +
                                e
                            );

                            loading = false;

                        }

                    };

                window.__onCsvBatchAppended =
                    function() {

                        loading = false;

                        var loadingElement =
                            document.getElementById(
                                'loading'
                            );

                        if (loadingElement)
                            loadingElement.style.display =
                                'none';

                        setTimeout(
                            requestMore,
                            50
                        );

                    };

                window.__onCsvFinished =
                    function() {

                        loading = false;
                        finished = true;

                        var loadingElement =
                            document.getElementById(
                                'loading'
                            );

                        if (loadingElement)
                            loadingElement.style.display =
                                'none';

                        var end =
                            document.getElementById(
                                'endOfFile'
                            );

                        if (end)
                            end.style.display =
                                'block';

                    };

                var container =
                    document.getElementById(
                        'container'
                    );

                if (container) {

                    container.onscroll =
                        function() {

                            requestMore();

                        };

                }

                setTimeout(
                    requestMore,
                    300
                );

            })();

            </script>

            </body>

            </html>";
}
catch (Exception)
{
    // Fallback page used if building the shell throws.
    return @"
                <html>
                <body>
                <div style='padding:40px;color:red;'>
                CSV preview could not be generated.
                </div>
                </body>
                </html>";
}
}

/// <summary>
/// Light-cells handler that collects at most maxRows by maxColumns cell strings while a workbook is
/// read. Rows are returned through Rows, where _rows[n] is sheet row n, and cells that were never
/// visited are left null. Each callback first checks the token, so cancellation stops the read with
/// OperationCanceledException.
/// </summary>
private sealed class CsvPreviewLightCellsHandler :
    LightCellsDataHandler
{
    private readonly int _maxRows;
    private readonly int _maxColumns;
    private readonly CancellationToken _token;

    private readonly List<string[]> _rows =
        new List<string[]>();

    /// <summary>
    /// Stays -1 until the first StartRow, so ProcessCell ignores any cell that arrives before a
    /// row.
    /// </summary>
    private int _currentRow = -1;

    public CsvPreviewLightCellsHandler(
        int maxRows,
        int maxColumns,
        CancellationToken token)
    {
        _maxRows = maxRows;
        _maxColumns = maxColumns;
        _token = token;
    }

    public IReadOnlyList<string[]> Rows =>
        _rows;

    /// <summary>
    /// True once a row at or past the limit has been seen, telling the caller the preview is cut
    /// short.
    /// </summary>
    public bool HasReachedLimit { get; private set; }

    /// <summary>
    /// Accepts every sheet; only the token is checked.
    /// </summary>
    public bool StartSheet(Worksheet sheet)
    {
        _token.ThrowIfCancellationRequested();
        return true;
    }

    /// <summary>
    /// With maxRows 200, rows 0 to 199 are accepted. Row 200 sets HasReachedLimit and returns
    /// false, so that row is not processed.
    /// </summary>
    public bool StartRow(int rowIndex)
    {
        _token.ThrowIfCancellationRequested();

        _currentRow = rowIndex;

        // Stop before processing rows beyond the preview limit
        if (rowIndex >= _maxRows)
        {
            HasReachedLimit = true;

            // false tells parser to stop
            // immediately
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every row is accepted; the cells themselves are filtered in StartCell and ProcessCell.
    /// </summary>
    public bool ProcessRow(Row row)
    {
        _token.ThrowIfCancellationRequested();
        return true;
    }

    /// <summary>
    /// Columns at or past the limit are rejected, so each stored row never needs more than
    /// maxColumns slots.
    /// </summary>
    public bool StartCell(int columnIndex)
    {
        _token.ThrowIfCancellationRequested();

        // Stop reading columns outside preview
        if (columnIndex >= _maxColumns)
            return false;

        return true;
    }

    public bool ProcessCell(Cell cell)
    {
        _token.ThrowIfCancellationRequested();

        // Safety:
        // never allocate beyond limits
        if (_currentRow < 0 ||
            _currentRow >= _maxRows)
            return false;

        // Ensure row exists
        while (_rows.Count <= _currentRow)
        {
            // Rows are added as needed, including empty ones for skipped row numbers, so the list
            // index matches the sheet row.
            _rows.Add(
                new string[_maxColumns]);
        }

        // The cell's own column decides the slot, and it is checked again against the array
        // bounds.
        int col = cell.Column;

        if (col >= 0 && col < _maxColumns)
        {
            _rows[_currentRow][col] =
                cell.StringValue ?? string.Empty;
        }

        // Returns false after the text is copied, asking the reader not to keep the cell in the
        // workbook's cell model; only the strings in _rows remain.
        return false;
    }
}

    }

}

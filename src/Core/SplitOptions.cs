using PDF_Split_and_Merge.Models;

namespace PstSplit.Core
{
    /// <summary>
    /// Central configuration model that stores all user-selected
    /// splitting and output preferences within the application.
    /// </summary>
    public class SplitOptions
    {
        // ---------------------------
        // SPLIT TYPE & THRESHOLDS
        // ---------------------------

        /// <summary>
        /// Determines the criteria used to split CSV file.
        /// </summary>
        public SplitType SplitType { get; set; }

        /// <summary>
        /// Used when SplitType = Size.
        /// Represents maximum CSV file size in MB.
        /// </summary>
        public long SizeMB { get; set; }

        /// <summary>
        /// Stores size in bytes.
        /// </summary>
        public long SizeBytes { get; set; }
        /// <summary>
        /// SizeBytes and SizeMB are both kept here and nothing in this class derives one from the
        /// other, so whoever sets a size limit must keep the two consistent.
        /// </summary>
        public bool HasHeaderRow { get; set; }

        /// <summary>
        /// Used when SplitType = Record.
        /// Defines maximum records allowed per CSV.
        /// </summary>
        public int RecordCount { get; set; }

        /// <summary>
        /// SplitEveryRow and RecordCount are separate settings, and both stay 0 until assigned.
        /// </summary>
        public int SplitEveryRow { get; set; }
        public bool CreateFolder { get; set; }

        // ---------------------------
        // OUTPUT CONFIGURATION
        // ---------------------------


        /// <summary>
        /// Output file type.
        /// </summary>
        public string OutputType { get; set; } = "CSV";


        public bool AllSheets { get; set; }

        /// <summary>
        /// FromSheet and ToSheet default to 0 and are not checked here, so their order and bounds
        /// are left to the code that reads them.
        /// </summary>
        public int FromSheet { get; set; }
        public int ToSheet { get; set; }
        public int KeepFirstRows { get; set; }
        public bool KeepHeaderRows { get; set; }

    }
}

/*
 * Settings bag for merging. The size unit defaults to MB and the primary file to an empty string,
 * and no property raises change notifications.
 */
namespace PDF_Split_and_Merge.Models
{
    public class MergeOptions
    {
        public bool IsMergeBySize { get; set; }
        public long SplitSize { get; set; }
        public string SplitSizeUnit { get; set; } = "MB";
        public bool UsePrimaryFile { get; set; }
        public string PrimaryFile { get; set; } = "";
        public bool IsSingleWorksheet { get; set; }
        public bool IsIndividualWorksheet { get; set; }
        public bool HasHeaderRow { get; set; }
    }
}

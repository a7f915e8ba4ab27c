/*
 * Lists the split modes; None is the first value and therefore the default.
 */
namespace PDF_Split_and_Merge.Models
{
    public enum SplitType
    {
        None,
        Record,
        Size,
        Row
    }
}

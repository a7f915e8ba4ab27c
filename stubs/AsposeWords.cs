// Stand-in for Aspose.Words (paid, not used): Document only types a field.
namespace Aspose.Words
{
    /// <summary>
    /// Empty, unlike Aspose.Words, whose Document loads and saves files.
    /// </summary>
    public class Document
    {
    }
}

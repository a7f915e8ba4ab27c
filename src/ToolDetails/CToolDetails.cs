/*
 * Holds static product identity values, such as the title shown in message boxes, numeric
 * identifiers, and contact and purchase details used elsewhere in the program.
 */
namespace PstSplit.ToolDetails
{
    public class CToolDetails
    {
        public CToolDetails() { }
        /// <summary>
        /// ToolTile is get-only, while the other members are public static fields that can be
        /// reassigned at run time.
        /// </summary>
        public static string ToolTile { get; } = $"Solrevo CSV Split and Merge";
        public static int ToolId = 47;
        public static string ToolName = "Solrevo CSV Split and Merge";
        public static int ModuleId = 51;
        public static string ModuleName = "Solrevo CSV Split and Merge";
        public static string Copyright = "Copyright © 2026 Solrevo Private Limited.";
        public static string HomeLink = "https://www.vendor.example";
        public static string SalesLink = "sales@vendor.example";
        public static string SupportLink = "support@vendor.example";
        public static string BuyNowLink = "https://www.vendor.example/products/csv-split/buy-online";
        public static string HomeMainLink = "https://www.vendor.example/products/csv-split";
        public static string ContactLink = "https://www.vendor.example/contactUs";
    }
}

// Stand-in for Lib.AsposeLicense, the vendor's holder of its Aspose licence text.
// It has no key to give, so the licences set from it are refused.
namespace Lib
{
    public static class AsposeLicense
    {
        public static string Get() => string.Empty;
    }
}

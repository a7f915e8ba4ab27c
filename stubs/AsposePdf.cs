// Stand-in for Aspose.Pdf (paid, not used): only the members the project names.
// The licence is always refused, and no renderer is rebuilt: PngDevice.Process refuses.
using System;
using System.Collections.Generic;
using System.IO;

namespace Aspose.Pdf
{
    public class License
    {
        public void SetLicense(Stream stream) => throw new InvalidOperationException("Aspose.Pdf licence refused: the stand-in has no licence.");
    }

    public class Page
    {
    }

    public class PageCollection
    {
        private readonly List<Page> _pages = new List<Page>();

        public int Count => _pages.Count;

        public Page this[int number] => _pages[number - 1];
    }

    public class Document
    {
        public PageCollection Pages { get; } = new PageCollection();
    }
}

namespace Aspose.Pdf.Devices
{
    public class Resolution
    {
        public Resolution(int value)
        {
        }
    }

    public class PngDevice
    {
        public PngDevice(Resolution resolution)
        {
        }

        public void Process(Page page, Stream output) => throw new NotSupportedException("PDF pages are not rendered by the stand-in.");
    }
}

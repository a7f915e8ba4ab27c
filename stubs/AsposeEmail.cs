// Stand-in for Aspose.Email (paid, not used): only the types the project names.
// The licence is always refused; FolderInfo only types a property and a private counter.
using System;
using System.Collections.Generic;
using System.IO;

namespace Aspose.Email
{
    public class License
    {
        public void SetLicense(Stream stream) => throw new InvalidOperationException("Aspose.Email licence refused: the stand-in has no licence.");
    }
}

namespace Aspose.Email.Storage.Pst
{
    public class FolderInfo
    {
        public int ContentCount { get; }

        public List<FolderInfo> GetSubFolders() => new List<FolderInfo>();
    }
}

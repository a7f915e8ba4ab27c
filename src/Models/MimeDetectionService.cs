/*
 * Identifies PDF files by comparing their first bytes with a fixed signature. Anything else is
 * reported as the generic binary MIME type or an empty extension.
 */
using System;
using System.IO;
using System.Linq;

namespace PDF_Split_and_Merge.Models;

public static class MimeDetectionService
{
    public static string DetectMimeType(string filePath)
    {
        if (IsPdf(filePath))
            return "application/pdf";
        return "application/octet-stream";
    }

    public static string DetectFileExtension(string filePath)
    {
        if (IsPdf(filePath))
            return "pdf";
        return string.Empty;
    }

    private static bool IsPdf(string filePath)
    {
        // A missing file, a file shorter than the signature, or any I/O error counts as not PDF
        // instead of throwing.
        if (!File.Exists(filePath)) return false;
        try
        {
            using var fileStream = File.OpenRead(filePath);
            if (fileStream.Length < PdfSignature.Length) return false;
            var header = new byte[PdfSignature.Length];
            fileStream.Read(header, 0, header.Length);
            return header.SequenceEqual(PdfSignature);
        }
        catch { return false; }
    }

    private static readonly byte[] PdfSignature = { 0x25, 0x50, 0x44, 0x46 }; // "%PDF"
    
}

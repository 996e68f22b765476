// Stand-in for EO.Pdf, an HTML-to-PDF renderer that can't be had here. Its licence check always
// refuses, since no key exists; the other members do nothing.
using System;
using System.Drawing;
using System.IO;

namespace EO.Pdf
{
    public static class Runtime
    {
        public static void AddLicense(string license)
        {
            throw new InvalidOperationException("EO.Pdf: the license key is not valid.");
        }
    }

    public class PdfDocument
    {
        public void Save(Stream stream)
        {
        }
    }

    public static class PdfPageSizes
    {
        public static readonly SizeF A4 = new SizeF(595.2f, 841.8f);
    }

    public class HtmlToPdfOptions
    {
        public RectangleF OutputArea { get; set; }
        public SizeF PageSize { get; set; }
        public bool NoCache { get; set; }
        public bool NoLink { get; set; }
    }

    public static class HtmlToPdf
    {
        public static readonly HtmlToPdfOptions Options = new HtmlToPdfOptions();

        public static void ConvertUrl(string url, PdfDocument doc)
        {
        }

        public static void ConvertHtml(string html, PdfDocument doc)
        {
        }
    }
}

// Stand-in for GemBox.Document's document side (ComponentInfo, DocumentModel, load and save options): only
// what FenraTor calls, written from its callers. Loading and saving .docx are real work on
// DocumentFormat.OpenXml (the package is kept in memory; complex MERGEFIELD fields become simple fields on
// load); mail merge is in MailMerge.cs.
// PDF and XPS output need a document renderer, which no served package has, so they are plain stand-ins:
// PdfSaveOptions writes a one-page PDF saying that PDF output is not available (save as DOCX instead), and
// ConvertToXpsDocument returns an XPS document with one blank page, so the print preview shows an empty page.
// SetLicense does nothing: no licence check is involved.
using System.IO.Packaging;
using System.Text;
using System.Windows.Xps.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using System.IO;
using GemBox.Document.MailMerging;

namespace GemBox.Document
{
    public static class ComponentInfo
    {
        public static void SetLicense(string serialKey) { }
    }

    public class LoadOptions
    {
        public static LoadOptions DocxDefault { get; } = new();
    }

    public abstract class SaveOptions { }

    public sealed class DocxSaveOptions : SaveOptions { }

    public sealed class PdfSaveOptions : SaveOptions { }

    public sealed class XpsSaveOptions : SaveOptions { }

    public sealed class DocumentModel
    {
        internal readonly WordprocessingDocument Package;

        private DocumentModel(Stream source)
        {
            var memory = new MemoryStream();
            source.CopyTo(memory);
            memory.Position = 0;
            Package = WordprocessingDocument.Open(memory, true);
            MailMerge = new MailMerge(this);
            foreach (var root in Roots) MailMerge.SimplifyFields(root);
        }

        public MailMerge MailMerge { get; }

        /// <summary>The document body and every header and footer.</summary>
        internal IEnumerable<OpenXmlPartRootElement> Roots
        {
            get
            {
                var main = Package.MainDocumentPart!;
                return new OpenXmlPartRootElement[] { main.Document }
                    .Concat(main.HeaderParts.Select(x => x.Header))
                    .Concat(main.FooterParts.Select(x => x.Footer));
            }
        }

        public static DocumentModel Load(string path, LoadOptions options = null)
        {
            using var stream = File.OpenRead(path);
            return new DocumentModel(stream);
        }

        public static DocumentModel Load(Stream stream, LoadOptions options = null) => new(stream);

        public void Save(Stream stream, SaveOptions options)
        {
            if (options is PdfSaveOptions)
            {
                WritePlaceholderPdf(stream);
                return;
            }

            MailMerge.ClearLeftovers();
            var copy = new MemoryStream();
            using (Package.Clone(copy)) { }
            copy.Position = 0;
            copy.CopyTo(stream);
            stream.Flush();
        }

        /// <summary>Stand-in: an XPS document with one blank page (no renderer is available).</summary>
        public XpsDocument ConvertToXpsDocument(XpsSaveOptions options)
        {
            var uri = new Uri($"memorystream://fenrator-preview-{Guid.NewGuid():N}.xps");
            var package = System.IO.Packaging.Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);
            PackageStore.AddPackage(uri, package);
            var xps = new XpsDocument(package, CompressionOption.NotCompressed, uri.AbsoluteUri);
            var sequence = xps.AddFixedDocumentSequence();
            var document = sequence.AddFixedDocument();
            var page = document.AddFixedPage();
            var writer = page.XmlWriter;
            writer.WriteStartElement("FixedPage", "http://schemas.microsoft.com/xps/2005/06");
            writer.WriteAttributeString("Width", "794");
            writer.WriteAttributeString("Height", "1123");
            writer.WriteAttributeString("xml", "lang", null, "en-US");
            writer.WriteEndElement();
            page.Commit();
            document.Commit();
            sequence.Commit();
            return xps;
        }

        private static void WritePlaceholderPdf(Stream stream)
        {
            const string text = "PDF output is not available in this build. Save the document as DOCX instead.";
            var content = $"BT /F1 12 Tf 56 780 Td ({text}) Tj ET";
            string[] objects =
            [
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"
            ];
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }

            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            var bytes = Encoding.ASCII.GetBytes(pdf.ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}

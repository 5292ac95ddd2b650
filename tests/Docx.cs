/*
 * Helpers for the converter tests. Write wraps a body fragment in a w:document carrying every
 * namespace prefix the tests use, saves it as a new .docx in a shared temp folder and lets a
 * callback add parts. ConvertToPdf turns that file into a sibling .pdf, and Pages, Words and Text
 * read the PDF back with PdfPig. Drawing converts points to EMUs at 12700 per point, so 80 pt
 * becomes 1016000.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HelloWorldLibrary;
using PdfPig = UglyToad.PdfPig;

namespace Tests
{
    /// <summary>
    /// Builds .docx inputs from WordprocessingML written in the test, converts them and reads the
    /// PDF back.
    /// </summary>
    internal static class Docx
    {
        /// <summary>
        /// Declared on each root element built here, so fragments may use these prefixes without
        /// declaring them.
        /// </summary>
        internal const string Namespaces =
            "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
            "xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" " +
            "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
            "xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\" " +
            "xmlns:wps=\"http://schemas.microsoft.com/office/word/2010/wordprocessingShape\" " +
            "xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\" " +
            "xmlns:v=\"urn:schemas-microsoft-com:vml\"";

        /// <summary>
        /// Created once per process; CreateDirectory also succeeds when the folder already exists.
        /// </summary>
        internal static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "docx-tests")).FullName;

        internal static string Write(string bodyXml, Action<MainDocumentPart> addParts = null)
        {
            // A new GUID name per call keeps tests from overwriting each other's inputs and
            // outputs.
            string path = Path.Combine(Folder, Guid.NewGuid() + ".docx");
            using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                var main = doc.AddMainDocumentPart();
                main.Document = new Document($"<w:document {Namespaces}><w:body>{bodyXml}</w:body></w:document>");
                // The callback runs before the package is disposed, so the parts it adds are saved
                // with the document.
                addParts?.Invoke(main);
            }
            return path;
        }

        internal static string Paragraph(string text) => $"<w:p><w:r><w:t xml:space=\"preserve\">{text}</w:t></w:r></w:p>";

        /// <summary>
        /// A paragraph whose one run holds an inline drawing of the given size in points.
        /// </summary>
        internal static string Drawing(double widthPt, double heightPt, string graphicData) =>
            $"<w:p><w:r><w:drawing><wp:inline><wp:extent cx=\"{(long)(widthPt * 12700)}\" cy=\"{(long)(heightPt * 12700)}\"/>" +
            $"<wp:docPr id=\"1\" name=\"d\"/><a:graphic>{graphicData}</a:graphic></wp:inline></w:drawing></w:r></w:p>";

        /// <summary>
        /// A wordprocessing shape: spPr supplies geometry and fill, and textBox an optional
        /// wps:txbx placed before bodyPr.
        /// </summary>
        internal static string Shape(string spPr, string textBox = "") =>
            "<a:graphicData uri=\"http://schemas.microsoft.com/office/word/2010/wordprocessingShape\">" +
            $"<wps:wsp><wps:cNvSpPr/><wps:spPr>{spPr}</wps:spPr>{textBox}<wps:bodyPr/></wps:wsp></a:graphicData>";

        internal static string ConvertToPdf(string docxPath)
        {
            // The PDF goes next to the .docx with only the extension changed, so each input gets
            // its own output.
            string pdfPath = Path.ChangeExtension(docxPath, ".pdf");
            new WordToPdfConverter().ConvertToPdf(docxPath, pdfPath);
            return pdfPath;
        }

        internal static List<PdfPig.Content.Page> Pages(string pdfPath)
        {
            // Reading the bytes first leaves the file unlocked for later reads.
            using (var pdf = PdfPig.PdfDocument.Open(File.ReadAllBytes(pdfPath)))
            {
                return pdf.GetPages().ToList();
            }
        }

        internal static List<PdfPig.Content.Word> Words(string pdfPath) =>
            Pages(pdfPath).SelectMany(p => p.GetWords()).ToList();

        /// <summary>
        /// Words from all pages in page order, joined by single spaces, so line, paragraph and page
        /// breaks all become one space.
        /// </summary>
        internal static string Text(string pdfPath) => string.Join(" ", Words(pdfPath).Select(w => w.Text));
    }
}

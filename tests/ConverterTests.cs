/*
 * End-to-end tests of WordToPdfConverter. Each one builds a .docx from a WordprocessingML fragment
 * through Docx, converts it to a file and inspects the result with PdfPig words and operators or
 * with PDFsharp annotations. They cover run formatting and page breaks, alignment and borders,
 * list numbering, tables, hyperlinks, comments, images, the in-memory and async entry points, and
 * the errors for bad input. Positions are PDF points with y growing upward, so a larger Bottom
 * means higher on the page.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Color = System.Drawing.Color;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HelloWorldLibrary;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Tests
{
    public class ConverterTests
    {
        [Fact]
        public void Text_KeepsStylesAndReadingOrderAcrossPages()
        {
            // w:sz is in half-points, so 40 gives the 20 pt checked for "Big"; the 60 plain
            // paragraphs push the text onto a second page.
            string body = "<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>Title</w:t></w:r></w:p>" +
                "<w:p><w:r><w:rPr><w:b/></w:rPr><w:t xml:space=\"preserve\">Bold </w:t></w:r>" +
                "<w:r><w:rPr><w:i/></w:rPr><w:t xml:space=\"preserve\">Italic </w:t></w:r>" +
                "<w:r><w:rPr><w:color w:val=\"FF0000\"/></w:rPr><w:t xml:space=\"preserve\">Red </w:t></w:r>" +
                "<w:r><w:rPr><w:sz w:val=\"40\"/></w:rPr><w:t>Big</w:t></w:r></w:p>" +
                string.Concat(Enumerable.Range(1, 60).Select(i => Docx.Paragraph("Para " + i)));

            string pdf = Docx.ConvertToPdf(Docx.Write(body));

            Assert.True(Docx.Pages(pdf).Count >= 2);
            // Docx.Text joins words with single spaces, so paragraph and page breaks both read as
            // one space.
            Assert.Equal("Title Bold Italic Red Big " + string.Join(" ", Enumerable.Range(1, 60).Select(i => "Para " + i)),
                         Docx.Text(pdf));
            var words = Docx.Words(pdf);
            // Bold and italic runs are expected to use font names containing the style word.
            Assert.Contains("Bold", words.Single(w => w.Text == "Bold").FontName);
            Assert.Contains("Italic", words.Single(w => w.Text == "Italic").FontName);
            Assert.Equal((1.0, 0.0, 0.0), words.Single(w => w.Text == "Red").Letters[0].Color.ToRGBValues());
            Assert.Equal(20.0, words.Single(w => w.Text == "Big").Letters[0].PointSize, 1);
            // "Red" sets no size, so 12 pt is the expected default.
            Assert.Equal(12.0, words.Single(w => w.Text == "Red").Letters[0].PointSize, 1);
        }

        [Fact]
        public void Paragraphs_CentredRunsFollowEachOtherAndBordersAreDrawn()
        {
            // Two runs in one centred paragraph, then a paragraph with a red top border whose w:sz
            // of 16 is in eighths of a point.
            string body = "<w:p><w:pPr><w:jc w:val=\"center\"/></w:pPr><w:r><w:t xml:space=\"preserve\">Centred </w:t></w:r>" +
                          "<w:r><w:rPr><w:b/></w:rPr><w:t>line</w:t></w:r></w:p>" +
                          "<w:p><w:pPr><w:pBdr><w:top w:val=\"single\" w:sz=\"16\" w:color=\"FF0000\"/></w:pBdr></w:pPr>" +
                          "<w:r><w:t>Bordered</w:t></w:r></w:p>";

            string pdf = Docx.ConvertToPdf(Docx.Write(body));

            var words = Docx.Words(pdf);
            Assert.Equal("Centred line Bordered", string.Join(" ", words.Select(w => w.Text)));
            // The second run must start at or after the first one's right edge, so the runs sit in
            // sequence on one line.
            Assert.True(words[1].BoundingBox.Left >= words[0].BoundingBox.Right);
            // The border is expected as a red stroke colour (RG), at most one other operator, a
            // move to x 50, a line to x 545 and a stroke (S).
            Assert.Matches("1 0 0 RG\n(.*\n)?50 \\S+ m\n545 \\S+ l\nS", string.Join("\n", Docx.Pages(pdf)[0].Operations));
        }

        /// <summary>
        /// One numbering level starting at 1; in lvlText, %1 and %2 stand for the current counters
        /// of levels 0 and 1.
        /// </summary>
        private static string Level(int index, string format, string text) =>
            $"<w:lvl w:ilvl=\"{index}\"><w:start w:val=\"1\"/><w:numFmt w:val=\"{format}\"/><w:lvlText w:val=\"{text}\"/></w:lvl>";

        private static string ListItem(int numId, int level, string text) =>
            $"<w:p><w:pPr><w:numPr><w:ilvl w:val=\"{level}\"/><w:numId w:val=\"{numId}\"/></w:numPr></w:pPr><w:r><w:t>{text}</w:t></w:r></w:p>";

        [Fact]
        public void Lists_LabelsFollowTheirLevelsAndCountAcrossPlainParagraphs()
        {
            // numId 1 points at a two-level decimal list, 2 at lower letters, 3 at upper Roman
            // numerals.
            string numbering = $"<w:numbering {Docx.Namespaces}>" +
                "<w:abstractNum w:abstractNumId=\"0\">" + Level(0, "decimal", "%1.") + Level(1, "decimal", "%1.%2.") + "</w:abstractNum>" +
                "<w:abstractNum w:abstractNumId=\"1\">" + Level(0, "lowerLetter", "%1)") + "</w:abstractNum>" +
                "<w:abstractNum w:abstractNumId=\"2\">" + Level(0, "upperRoman", "%1.") + "</w:abstractNum>" +
                "<w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num>" +
                "<w:num w:numId=\"2\"><w:abstractNumId w:val=\"1\"/></w:num>" +
                "<w:num w:numId=\"3\"><w:abstractNumId w:val=\"2\"/></w:num></w:numbering>";
            // Traced: one gives 1., two gives 2., sub gives 2.1.; plain has no label and keeps the
            // count, so three gives 3.; x and y give a) and b); p and q give I. and II.
            string body = ListItem(1, 0, "one") + ListItem(1, 0, "two") + ListItem(1, 1, "sub") + Docx.Paragraph("plain") +
                ListItem(1, 0, "three") + ListItem(2, 0, "x") + ListItem(2, 0, "y") + ListItem(3, 0, "p") + ListItem(3, 0, "q");

            string pdf = Docx.ConvertToPdf(Docx.Write(body,
                main => main.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering(numbering)));

            Assert.Equal("1. one 2. two 2.1. sub plain 3. three a) x b) y I. p II. q", Docx.Text(pdf));
        }

        [Fact]
        public void Tables_EveryCellComesOutRowByRow()
        {
            string Cell(string text) => $"<w:tc><w:p><w:r><w:t>{text}</w:t></w:r></w:p></w:tc>";
            // The third row's first cell splits into "above" and "below" with a break; its second
            // cell starts with a tab.
            string body = "<w:tbl><w:tr>" + Cell("a1") + Cell("b1") + Cell("c1") + "</w:tr><w:tr>" +
                          Cell("a2") + Cell("b2") + Cell("c2") + "</w:tr><w:tr>" +
                          "<w:tc><w:p><w:r><w:t>above</w:t></w:r><w:r><w:br/><w:t>below</w:t></w:r></w:p></w:tc>" +
                          "<w:tc><w:p><w:r><w:tab/><w:t>tabbed</w:t></w:r></w:p></w:tc>" + Cell("c3") + "</w:tr></w:tbl>";

            var words = Docx.Words(Docx.ConvertToPdf(Docx.Write(body)));
            // "below" comes last because the break puts it on a line under the rest of the row.
            Assert.Equal("a1 b1 c1 a2 b2 c2 above tabbed c3 below", string.Join(" ", words.Select(w => w.Text)));
            var box = words.ToDictionary(w => w.Text, w => w.BoundingBox);
            // "below" must lie wholly under "above", and the tab must move "tabbed" more than 5 pt
            // right of where "b1" starts in the same column.
            Assert.True(box["above"].Bottom > box["below"].Top);
            Assert.True(box["tabbed"].Left > box["b1"].Left + 5);
        }

        [Fact]
        public void Hyperlinks_BecomeUriLinkAnnotations()
        {
            // The hyperlink's r:id is resolved through the external relationship added below.
            string body = "<w:p><w:hyperlink r:id=\"rIdLink\"><w:r><w:t>Example site</w:t></w:r></w:hyperlink></w:p>";
            string pdf = Docx.ConvertToPdf(Docx.Write(body,
                main => main.AddHyperlinkRelationship(new Uri("https://example.com/page"), true, "rIdLink")));

            // The link is expected as page one's first annotation, with its address under /URI in
            // the /A action.
            var link = PdfReader.Open(pdf, PdfDocumentOpenMode.Import).Pages[0].Annotations[0];
            Assert.Equal("/Link", link.Elements.GetName("/Subtype"));
            Assert.Equal("https://example.com/page", link.Elements.GetDictionary("/A").Elements.GetString("/URI"));
            // The link text still appears as ordinary page text.
            Assert.Equal("Example site", Docx.Text(pdf));
        }

        [Fact]
        public void Comments_BecomeTextAnnotations()
        {
            // The commentReference id 7 must match the w:id of the comment in the comments part.
            string body = "<w:p><w:r><w:t>Reviewed</w:t></w:r><w:r><w:commentReference w:id=\"7\"/></w:r></w:p>";
            string comments = $"<w:comments {Docx.Namespaces}><w:comment w:id=\"7\" w:author=\"A\"><w:p><w:r><w:t>Check this</w:t></w:r></w:p></w:comment></w:comments>";
            string pdf = Docx.ConvertToPdf(Docx.Write(body,
                main => main.AddNewPart<WordprocessingCommentsPart>().Comments = new Comments(comments)));

            var note = PdfReader.Open(pdf, PdfDocumentOpenMode.Import).Pages[0].Annotations[0];
            // A comment becomes a /Text note annotation whose /Contents is the comment's text.
            Assert.Equal("/Text", note.Elements.GetName("/Subtype"));
            Assert.Equal("Check this", note.Elements.GetString("/Contents"));
        }

        [Fact]
        public void Images_DrawingAndVmlPicturesArePlaced()
        {
            // A DrawingML picture embedding image part rIdPng, placed 80 by 40 pt; the VML picture
            // refers to rIdVml and takes its size from its style.
            string picture = "<a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic>" +
                "<pic:nvPicPr><pic:cNvPr id=\"1\" name=\"p\"/><pic:cNvPicPr/></pic:nvPicPr>" +
                "<pic:blipFill><a:blip r:embed=\"rIdPng\"/></pic:blipFill><pic:spPr/></pic:pic></a:graphicData>";
            string vml = "<w:p><w:r><w:pict><v:shape style=\"width:60pt;height:30pt\"><v:imagedata r:id=\"rIdVml\"/></v:shape></w:pict></w:r></w:p>";
            string pdf = Docx.ConvertToPdf(Docx.Write(Docx.Drawing(80, 40, picture) + vml, main =>
            {
                main.AddImagePart(ImagePartType.Png, "rIdPng").FeedData(new MemoryStream(Png(Color.Red)));
                main.AddImagePart(ImagePartType.Png, "rIdVml").FeedData(new MemoryStream(Png(Color.Blue)));
            }));

            // Both picture kinds must land on page one as separate images.
            Assert.Equal(2, Docx.Pages(pdf)[0].GetImages().Count());
        }

        /// <summary>
        /// An 8 by 4 PNG filled with one colour, used as image part data.
        /// </summary>
        private static byte[] Png(Color color)
        {
            using (var bitmap = new Bitmap(8, 4))
            using (var stream = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        [Fact]
        public void ConvertToPdfBytes_ReturnsThePdf()
        {
            string docx = Docx.Write(Docx.Paragraph("In memory"));
            // Only top-level temp files are listed; Folder is a subfolder, so the .docx written
            // there is not counted.
            var tempFiles = Directory.GetFiles(Path.GetTempPath());
            byte[] bytes = new WordToPdfConverter().ConvertToPdfBytes(docx);

            // No new file may appear in the temp folder, so the bytes must come out without a
            // temporary file there.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath()).Except(tempFiles));

            // A PDF file starts with the %PDF header.
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
            string copy = Path.ChangeExtension(docx, ".copy.pdf");
            File.WriteAllBytes(copy, bytes);
            Assert.Equal("In memory", Docx.Text(copy));
        }

        [Fact]
        public async Task ConvertToPdfAsync_WritesThePdf()
        {
            string docx = Docx.Write(Docx.Paragraph("Later"));
            string pdf = Path.ChangeExtension(docx, ".pdf");

            await new WordToPdfConverter().ConvertToPdfAsync(docx, pdf);

            Assert.Equal("Later", Docx.Text(pdf));
        }

        [Fact]
        public async Task Errors_MissingFileAndMissingBody()
        {
            var converter = new WordToPdfConverter();
            // Never created, since Folder only holds files named by new GUIDs.
            string missing = Path.Combine(Docx.Folder, "missing.docx");
            Assert.Throws<FileNotFoundException>(() => converter.ConvertToPdf(missing, missing + ".pdf"));
            await Assert.ThrowsAsync<FileNotFoundException>(() => converter.ConvertToPdfAsync(missing, missing + ".pdf"));

            string noBody = Path.Combine(Docx.Folder, Guid.NewGuid() + ".docx");
            using (var doc = WordprocessingDocument.Create(noBody, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                // The main part's Document has no Body.
                doc.AddMainDocumentPart().Document = new Document();
            }
            // A document without a body must be rejected with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => converter.ConvertToPdf(noBody, noBody + ".pdf"));
        }
    }
}

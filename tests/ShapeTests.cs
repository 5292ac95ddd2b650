/*
 * Tests how shapes reach the PDF: VML WordArt text fitted to its shape, DrawingML text boxes with
 * and without a VML fallback, shapes placed in the text flow, and a shape moved to the next page
 * when it does not fit. They inspect PdfPig words and the page's content-stream operators. The
 * operators are joined one per line so regular expressions can match runs of them.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class ShapeTests
    {
        /// <summary>
        /// Preset rectangle geometry with a solid red fill.
        /// </summary>
        private const string RedRectangle = "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom><a:solidFill><a:srgbClr val=\"FF0000\"/></a:solidFill>";

        private static string Operations(UglyToad.PdfPig.Content.Page page) => string.Join("\n", page.Operations);

        [Fact]
        public void VmlWordArt_TextIsFittedToTheShapeAboveBodySize()
        {
            // Word writes the shape type, with a textpath of its own, before the first WordArt.
            string body = "<w:p><w:r><w:pict><v:shapetype id=\"t136\" coordsize=\"21600,21600\"><v:textpath on=\"t\" fitshape=\"t\"/></v:shapetype>" +
                          "<v:shape type=\"#t136\" style=\"width:300pt;height:60pt\" fillcolor=\"blue\">" +
                          "<v:textpath style=\"font-family:&quot;DejaVu Sans&quot;\" string=\"Big Words\"/></v:shape></w:pict></w:r></w:p>";

            var words = Docx.Words(Docx.ConvertToPdf(Docx.Write(body)));

            Assert.Equal(new[] { "Big", "Words" }, words.Select(w => w.Text));
            // Every letter must be larger than the 12 pt body size, since the text is fitted to a
            // 300 by 60 pt shape.
            Assert.All(words.SelectMany(w => w.Letters), l => Assert.True(l.PointSize > 12));
            // The text takes the shape's blue fill colour.
            Assert.Equal((0.0, 0.0, 1.0), words[0].Letters[0].Color.ToRGBValues());
            // The shape starts at x 50, so its 300 pt width ends at 350 and both words must lie in
            // that span.
            Assert.True(words[0].BoundingBox.Left >= 50 && words[1].BoundingBox.Right <= 350);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TextBox_EachParagraphIsOneLineDrawnOnce(bool withVmlFallback)
        {
            string textBox = "<wps:txbx><w:txbxContent><w:p><w:r><w:t>First line</w:t></w:r></w:p>" +
                             "<w:p><w:r><w:t>Second line</w:t></w:r></w:p></w:txbxContent></wps:txbx>";
            // A 200 by 80 pt rectangle holding a two-paragraph text box.
            string body = Docx.Drawing(200, 80, Docx.Shape("<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom>", textBox));
            if (withVmlFallback)
            {
                // Wraps the drawing in mc:AlternateContent with a VML fallback that repeats "First
                // line"; the text check then shows only one branch is drawn.
                body = body.Replace("<w:r><w:drawing>", "<w:r><mc:AlternateContent><mc:Choice Requires=\"wps\"><w:drawing>")
                           .Replace("</w:drawing></w:r>", "</w:drawing></mc:Choice><mc:Fallback><w:pict><v:shape style=\"width:200pt;height:80pt\">" +
                                    "<v:textpath string=\"First line\"/></v:shape></w:pict></mc:Fallback></mc:AlternateContent></w:r>");
            }

            var lines = Docx.Words(Docx.ConvertToPdf(Docx.Write(body)));

            Assert.Equal("First line Second line", string.Join(" ", lines.Select(w => w.Text)));
            // lines[0] is "First" and lines[2] is "Second", so the second paragraph must sit on a
            // lower line.
            Assert.True(lines[0].BoundingBox.Bottom > lines[2].BoundingBox.Top);
        }

        [Fact]
        public void Shapes_AreDrawnInTheFlowWithTextBelowThem()
        {
            string body = Docx.Paragraph("Before") + Docx.Drawing(200, 100, Docx.Shape(RedRectangle)) + Docx.Paragraph("Middle") +
                          "<w:p><w:r><w:pict><v:oval style=\"width:120pt;height:60pt\" fillcolor=\"#00ff00\"/></w:pict></w:r></w:p>" +
                          Docx.Paragraph("After");

            string pdf = Docx.ConvertToPdf(Docx.Write(body));

            string operations = Operations(Docx.Pages(pdf)[0]);
            // The red rectangle: fill colour rg, a 200 by 100 re at x 50, then B to fill and
            // stroke.
            Assert.Matches(new Regex("1 0 0 rg\n50 \\S+ 200 100 re\nB"), operations);
            // The green VML oval: a move, four Bézier curves, a close (h) and B.
            Assert.Matches(new Regex("0 1 0 rg\n.* m\n(.* c\n){4}h\nB"), operations);
            var baseline = Docx.Words(pdf).ToDictionary(w => w.Text, w => w.BoundingBox.Bottom);
            // Each baseline gap must exceed the shape's height plus 12, so the text sits below the
            // shapes, not over them.
            Assert.True(baseline["Before"] - baseline["Middle"] > 100 + 12);
            Assert.True(baseline["Middle"] - baseline["After"] > 60 + 12);
        }

        [Fact]
        public void Shapes_TooTallForThePageStartANewOne()
        {
            // Twenty lines leave too little room on page one for a 400 pt tall shape.
            string body = string.Concat(Enumerable.Range(1, 20).Select(i => Docx.Paragraph("Line " + i))) +
                          Docx.Drawing(200, 400, Docx.Shape(RedRectangle));

            var pages = Docx.Pages(Docx.ConvertToPdf(Docx.Write(body)));

            Assert.Equal(2, pages.Count);
            // Page one has no rectangle; the whole shape is drawn on page two at x 50.
            Assert.DoesNotContain(" re", Operations(pages[0]));
            Assert.Matches(new Regex("50 \\S+ 200 400 re"), Operations(pages[1]));
        }
    }
}

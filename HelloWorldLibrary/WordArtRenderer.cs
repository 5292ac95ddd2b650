using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;
using Wps = DocumentFormat.OpenXml.Office2010.Word.DrawingShape;
using Vml = DocumentFormat.OpenXml.Vml;

namespace HelloWorldLibrary
{
    /// <summary>
    /// Draws shapes whose content is text: legacy VML WordArt (v:textpath) and DrawingML text
    /// boxes. The text is fitted to the shape's box, as WordArt is.
    /// </summary>
    public static class WordArtRenderer
    {
        // Text is measured at this size and scaled, since widths and heights grow linearly.
        private const double MeasureSize = 100.0;

        public static bool TryRenderShape(Wordprocessing.Run run, WordprocessingDocument wordDoc, ref PdfPage page, ref XGraphics gfx, ref double yPosition, double margin)
        {
            List<string> lines;
            string family;
            XFontStyleEx style = XFontStyleEx.Regular;
            XColor? color;
            double width, height;

            var wsp = run.Descendants<Wps.WordprocessingShape>().FirstOrDefault();
            if (wsp != null)
            {
                var content = wsp.Descendants<Wordprocessing.TextBoxContent>().FirstOrDefault();
                if (content == null || !ShapeRenderer.DrawingSize(run, out width, out height)) return false;

                lines = content.Elements<Wordprocessing.Paragraph>()
                    .Select(p => string.Concat(p.Descendants<Wordprocessing.Text>().Select(t => t.Text)))
                    .ToList();
                var rp = content.Descendants<Wordprocessing.Run>().FirstOrDefault()?.RunProperties;
                family = rp?.RunFonts?.Ascii?.Value ?? rp?.RunFonts?.HighAnsi?.Value ?? "Arial";
                color = ShapeRenderer.ColorFromHex(rp?.Color?.Val?.Value);
                if (rp?.Bold != null || rp?.BoldComplexScript != null) style |= XFontStyleEx.Bold;
                if (rp?.Italic != null || rp?.ItalicComplexScript != null) style |= XFontStyleEx.Italic;
            }
            else
            {
                // The DrawingML copy wins where a run holds both, so VML is read only without one.
                // A shape's own textpath, not that of a v:shapetype standing before it in the run.
                var textPath = run.Descendants<Vml.TextPath>().FirstOrDefault(t => t.Parent is Vml.Shape);
                var shape = textPath?.Parent as Vml.Shape;
                if (shape == null || !ShapeRenderer.VmlSize(shape.Style?.Value, out width, out height)) return false;

                lines = new List<string> { textPath.String?.Value ?? string.Empty };
                family = ShapeRenderer.StyleValue(textPath.Style?.Value, "font-family")?.Trim('"', '\'') ?? "Arial";
                color = ShapeRenderer.ColorFromHex(shape.FillColor?.Value);
            }

            if (lines.All(string.IsNullOrWhiteSpace)) return false;

            ShapeRenderer.TakeRoom(ref page, ref gfx, ref yPosition, margin, height);

            // The largest size at which every line fits the width and all lines fit the height.
            var measureFont = new XFont(family, MeasureSize, style);
            var graphics = gfx;
            double widest = lines.Max(l => graphics.MeasureString(l, measureFont).Width);
            double fitToWidth = width / widest;
            double fitToHeight = height / (lines.Count * measureFont.Height);
            var font = new XFont(family, MeasureSize * Math.Min(fitToWidth, fitToHeight), style);

            // Each line is centred across the box, the block centred in it.
            var brush = new XSolidBrush(color ?? XColors.Black);
            double top = yPosition + (height - lines.Count * font.Height) / 2.0;
            for (int i = 0; i < lines.Count; i++)
            {
                gfx.DrawString(lines[i], font, brush, new XRect(margin, top + i * font.Height, width, font.Height), XStringFormats.Center);
            }

            yPosition += height + ShapeRenderer.GapAfterShape;
            return true;
        }
    }
}

using System;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Wps = DocumentFormat.OpenXml.Office2010.Word.DrawingShape;
using Vml = DocumentFormat.OpenXml.Vml;

namespace HelloWorldLibrary
{
    /// <summary>
    /// Draws shapes without text (rectangles, rounded rectangles, ellipses and lines) from
    /// DrawingML or VML. Also holds the placement rules that WordArtRenderer shares.
    /// </summary>
    public static class ShapeRenderer
    {
        private const double EmuPerPoint = 12700.0;
        internal const double GapAfterShape = 10.0;
        // VML's default stroke, also used for a DrawingML outline without a width.
        private const double DefaultStrokeWidth = 0.75;

        public static bool TryRenderShape(Wordprocessing.Run run, WordprocessingDocument wordDoc, ref PdfPage page, ref XGraphics gfx, ref double yPosition, double margin)
        {
            XPen pen;
            XBrush brush;
            string kind;
            double width, height;
            // A line's ends, from the top left of its box.
            XPoint lineFrom = default, lineTo = default;

            var wsp = run.Descendants<Wps.WordprocessingShape>().FirstOrDefault();
            if (wsp != null)
            {
                // A shape holding a text box is WordArtRenderer's.
                if (wsp.Descendants<Wordprocessing.TextBoxContent>().Any()) return false;
                var spPr = wsp.GetFirstChild<Wps.ShapeProperties>();
                var preset = spPr?.GetFirstChild<Drawing.PresetGeometry>()?.Preset;
                if (preset == null || !DrawingSize(run, out width, out height)) return false;
                // DrawingML lines run across their extent, top left to bottom right.
                lineTo = new XPoint(width, height);
                switch (preset.Value)
                {
                    case Drawing.ShapeTypeValues.Rectangle: kind = "rect"; break;
                    case Drawing.ShapeTypeValues.RoundRectangle: kind = "roundrect"; break;
                    case Drawing.ShapeTypeValues.Ellipse: kind = "oval"; break;
                    case Drawing.ShapeTypeValues.Line:
                    case Drawing.ShapeTypeValues.StraightConnector1: kind = "line"; break;
                    default: return false;
                }

                brush = spPr.GetFirstChild<Drawing.NoFill>() != null ? null
                      : BrushFromHex(spPr.GetFirstChild<Drawing.SolidFill>()?.RgbColorModelHex?.Val);
                var outline = spPr.GetFirstChild<Drawing.Outline>();
                pen = null;
                if (outline?.GetFirstChild<Drawing.NoFill>() == null)
                {
                    double penWidth = outline?.Width != null ? outline.Width.Value / EmuPerPoint : DefaultStrokeWidth;
                    pen = new XPen(ColorFromHex(outline?.GetFirstChild<Drawing.SolidFill>()?.RgbColorModelHex?.Val) ?? XColors.Black, penWidth);
                }
            }
            else
            {
                // The DrawingML copy wins where a run holds both, so VML is read only without one.
                var shape = run.Descendants().FirstOrDefault(e => e is Vml.Rectangle || e is Vml.RoundRectangle || e is Vml.Oval || e is Vml.Line);
                if (shape == null) return false;
                kind = shape.LocalName;

                if (shape is Vml.Line)
                {
                    XPoint from = VmlPoint(VmlAttribute(shape, "from")), to = VmlPoint(VmlAttribute(shape, "to"));
                    var topLeft = new XVector(Math.Min(from.X, to.X), Math.Min(from.Y, to.Y));
                    lineFrom = from - topLeft;
                    lineTo = to - topLeft;
                    width = Math.Abs(to.X - from.X);
                    height = Math.Abs(to.Y - from.Y);
                }
                else if (!VmlSize(VmlAttribute(shape, "style"), out width, out height)) return false;

                string filled = VmlAttribute(shape, "filled");
                brush = filled == "f" || filled == "false" ? null : BrushFromHex(VmlAttribute(shape, "fillcolor"));
                string weight = VmlAttribute(shape, "strokeweight");
                pen = new XPen(ColorFromHex(VmlAttribute(shape, "strokecolor")) ?? XColors.Black,
                               weight != null ? Length(weight) : DefaultStrokeWidth);
            }

            // A line has only its pen; nothing is drawn without one.
            if (pen == null && (brush == null || kind == "line")) return false;

            TakeRoom(ref page, ref gfx, ref yPosition, margin, height);
            var box = new XRect(margin, yPosition, width, height);
            switch (kind)
            {
                case "rect":
                    gfx.DrawRectangle(pen, brush, box);
                    break;
                case "roundrect":
                    // The corner radius is a sixth of the shorter side; the ellipse size is its
                    // diameter.
                    double diameter = Math.Min(width, height) / 3.0;
                    gfx.DrawRoundedRectangle(pen, brush, box, new XSize(diameter, diameter));
                    break;
                case "oval":
                    gfx.DrawEllipse(pen, brush, box);
                    break;
                default:
                    gfx.DrawLine(pen, margin + lineFrom.X, yPosition + lineFrom.Y, margin + lineTo.X, yPosition + lineTo.Y);
                    break;
            }
            yPosition += height + GapAfterShape;
            return true;
        }

        /// <summary>
        /// Size in points from the run's wp:inline or wp:anchor extent, given in EMU.
        /// </summary>
        internal static bool DrawingSize(Wordprocessing.Run run, out double width, out double height)
        {
            var extent = run.Descendants<Drawing.Wordprocessing.Extent>().FirstOrDefault();
            width = (extent?.Cx?.Value ?? 0) / EmuPerPoint;
            height = (extent?.Cy?.Value ?? 0) / EmuPerPoint;
            return width > 0 || height > 0;
        }

        /// <summary>
        /// Size in points from a VML style's width and height, in pt or px as ProcessImage reads
        /// them.
        /// </summary>
        internal static bool VmlSize(string style, out double width, out double height)
        {
            width = Length(StyleValue(style, "width"));
            height = Length(StyleValue(style, "height"));
            return width > 0 && height > 0;
        }

        internal static string StyleValue(string style, string name)
        {
            return (style ?? string.Empty).Split(';')
                .Select(part => part.Split(new[] { ':' }, 2))
                .Where(kv => kv.Length == 2 && kv[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv[1].Trim())
                .FirstOrDefault();
        }

        internal static string VmlAttribute(OpenXmlElement element, string name)
        {
            return element.GetAttributes().FirstOrDefault(a => a.LocalName == name && string.IsNullOrEmpty(a.NamespaceUri)).Value;
        }

        /// <summary>
        /// Moves to a new page when a shape of this height and the gap after it would cross the
        /// bottom margin. The page comes from its owner, as in ProcessImage.
        /// </summary>
        internal static void TakeRoom(ref PdfPage page, ref XGraphics gfx, ref double yPosition, double margin, double height)
        {
            if (yPosition + height + GapAfterShape > page.Height.Point - margin)
            {
                page = page.Owner.AddPage();
                gfx = XGraphics.FromPdfPage(page);
                yPosition = margin;
            }
        }

        /// <summary>
        /// Reads a hex colour as the converter does, with a leading '#' added, or a named VML colour
        /// ("silver"). VML may follow it with a palette index ("#ff0000 [3204]"), which is dropped.
        /// Null when unreadable.
        /// </summary>
        internal static XColor? ColorFromHex(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string hex = value.Trim().Split(' ')[0];
            if (hex.All(Uri.IsHexDigit)) hex = "#" + hex;
            try
            {
                var c = System.Drawing.ColorTranslator.FromHtml(hex);
                return XColor.FromArgb(c.A, c.R, c.G, c.B);
            }
            catch
            {
                return null;
            }
        }

        internal static XBrush BrushFromHex(string value)
        {
            var color = ColorFromHex(value);
            return color.HasValue ? new XSolidBrush(color.Value) : null;
        }

        // pt as they are, px at 96 per inch; a bare number counts as px, as in CSS.
        private static double Length(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            value = value.Trim();
            double factor = 72.0 / 96.0;
            if (value.EndsWith("pt")) factor = 1.0;
            double.TryParse(value.Replace("pt", "").Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double number);
            return number * factor;
        }

        private static XPoint VmlPoint(string value)
        {
            var parts = (value ?? "0,0").Split(',');
            return new XPoint(Length(parts[0]), parts.Length > 1 ? Length(parts[1]) : 0);
        }
    }
}

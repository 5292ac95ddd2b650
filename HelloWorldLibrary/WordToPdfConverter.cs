/*
 * Converts a Word package into a PDF by reading the body's top-level paragraphs and tables with
 * the Open XML SDK and drawing them with PDFsharp. ConvertToPdf owns the PDF document, the current
 * page, its graphics and a running y position in points; RenderParagraph and ProcessTable receive
 * the page, graphics and formatter by ref so either can start a new page and hand it back, and
 * each returns the y where the next element should begin. Formatting is resolved by walking direct
 * properties, then a style and its BasedOn chain, with per-instance caches for fonts and style
 * values. Numbering definitions are read once per document, and one counters dictionary lives
 * across all paragraphs so list numbers continue from item to item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf.IO;
using System.Drawing;
using Color = System.Drawing.Color;
using ThemeColorValues = DocumentFormat.OpenXml.Wordprocessing.ThemeColorValues;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using Drawing = DocumentFormat.OpenXml.Drawing;

namespace HelloWorldLibrary
{
    /// <summary>
    /// Converter with per-instance caches. ConvertToPdf clears the two style caches at its start,
    /// while the font cache is kept across conversions because its keys hold no document-specific
    /// ids.
    /// </summary>
    public class WordToPdfConverter
    {
        // Defaults extracted from the physical Word layout
        private const double DefaultMargin = 50.0;
        /// <summary>
        /// Multiplies XFont.Height to get the advance between lines; a font whose Height is 14
        /// gives an advance of 18.2 points. Table cell lines use the same factor.
        /// </summary>
        private const double DefaultLineSpacingFactor = 1.3;
        /// <summary>
        /// Points added above a paragraph when it has no w:spacing before value.
        /// </summary>
        private const double DefaultParaSpacingBefore = 4.0;
        /// <summary>
        /// Points added below a non-list paragraph when it has no w:spacing after value; list items
        /// never receive spacing after.
        /// </summary>
        private const double DefaultParaSpacingAfter = 6.0;

        // Layout constants for list tabbing
        private const double BulletBoxWidth = 18.0;
        /// <summary>
        /// Serves two roles: the per-level step added to list indents, and the extra slack in
        /// ConvertToPdf's bottom-of-page test before each body element.
        /// </summary>
        private const double LevelExtraIndent = 20.0; // extra indent per nesting level (adjust as needed)

        // layout constants
        private const double CellPadding = 6.0;

        /// <summary>
        /// Keys are "family|size|style", compared case-insensitively, so "arial" and "Arial" at the
        /// same size and style share one XFont instance.
        /// </summary>
        private readonly Dictionary<string, XFont> _fontCache = new Dictionary<string, XFont>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a paragraph style id to its direct colour value; a null result is stored too, so a
        /// style without a colour is looked up only once per document.
        /// </summary>
        private readonly Dictionary<string, string> _styleColorCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a paragraph style id to its font size in points, or null when the style has none.
        /// The default comparer here is case-sensitive, unlike the other two caches.
        /// </summary>
        private readonly Dictionary<string, double?> _styleFontSizeCache = new Dictionary<string, double?>();


        // Register SimpleFontResolver once for the type
        static WordToPdfConverter()
        {
            // The static constructor runs once before first use of the type, and
            // GlobalFontSettings is process-wide, so a resolver installed elsewhere beforehand is
            // left in place and this one is never set.
            if (PdfSharp.Fonts.GlobalFontSettings.FontResolver == null)
            {
                PdfSharp.Fonts.GlobalFontSettings.FontResolver = new SimpleFontResolver();
            }
        }

        /// <summary>
        /// Twips are twentieths of a point, and integer division drops the remainder: "250" gives
        /// 12, "-360" gives -18, and null or non-numeric text gives 0.
        /// </summary>
        private int ParseTwipsToPoints(string twipsString)
        {
            if (int.TryParse(twipsString, out int twips))
                return twips / 20;
            return 0;
        }

        /// <summary>
        /// Opens the Word file read-only, then draws each body child in document order onto
        /// A-series pages added as needed, and finally saves the PDF. Throws FileNotFoundException
        /// before any PDF work when the input is missing, and InvalidOperationException when the
        /// package has no body.
        /// </summary>
        public void ConvertToPdf(string wordFilePath, string pdfFilePath)
        {
            if (!File.Exists(wordFilePath))
                throw new FileNotFoundException($"Word file not found: {wordFilePath}");
            // Style ids belong to one document, so the style caches start empty for each one.
            _styleColorCache.Clear();
            _styleFontSizeCache.Clear();

            PdfDocument pdf = new PdfDocument();
            // The title is the file name without extension, so "report.docx" gives "report".
            pdf.Info.Title = Path.GetFileNameWithoutExtension(wordFilePath);
            PdfPage page = pdf.AddPage();
            // XGraphics and XTextFormatter are bound to one page, so every place in this class
            // that adds a page also creates fresh ones and passes them back by ref.
            XGraphics gfx = XGraphics.FromPdfPage(page);
            XTextFormatter textFormatter = new XTextFormatter(gfx);

            // Base fonts
            XFont regularFont = new XFont("Arial", 12);
            // These base fonts are built directly rather than through GetFont. The regular and
            // heading fonts set paragraph line heights, the regular font draws hyperlink text, and
            // table cells use the regular font for tab segments and empty cells.
            XFont boldFont = new XFont("Arial", 12, XFontStyleEx.Bold);
            XFont italicFont = new XFont("Arial", 12, XFontStyleEx.Italic);
            XFont boldItalicFont = new XFont("Arial", 12, XFontStyleEx.BoldItalic);
            XFont headingFont = new XFont("Arial", 16, XFontStyleEx.Bold);

            // y grows downward from the top margin; all values are points.
            double yPosition = DefaultMargin;

            // The package is opened read-only and disposed when the loop finishes, before the PDF
            // is saved.
            using (WordprocessingDocument wordDoc = WordprocessingDocument.Open(wordFilePath, false))
            {
                Wordprocessing.Body body = wordDoc.MainDocumentPart?.Document?.Body;
                if (body == null) throw new InvalidOperationException("Document body not found");

                // Numbering definitions
                var numberingDefinitions = GetNumberingDefinitions(wordDoc);
                // Keyed numId, then level, then the last number handed out. It lives for the whole
                // body, so a numbered list continues across intervening ordinary paragraphs and
                // tables.
                var currentListCounters = new Dictionary<int, Dictionary<int, int>>();

                // Only direct children of the body are visited; any element that is neither a
                // Paragraph nor a Table is passed over without drawing.
                foreach (var element in body.Elements())
                {
                    // Starts a new page before an element once y is within margin plus
                    // LevelExtraIndent of the bottom; on an 842-point page that is any y above
                    // 772. Paragraphs and tables also break pages internally.
                    if (yPosition > page.Height.Point - DefaultMargin - LevelExtraIndent)
                    {
                        page = pdf.AddPage();
                        gfx = XGraphics.FromPdfPage(page);
                        textFormatter = new XTextFormatter(gfx);
                        yPosition = DefaultMargin;
                    }

                    // RenderParagraph returns the y after the paragraph, including its spacing
                    // after when it is not a list item.
                    if (element is Wordprocessing.Paragraph paragraph)
                    {
                        // paragraph spacing handled inside RenderParagraph
                        yPosition = RenderParagraph(
                            paragraph,
                            numberingDefinitions,
                            currentListCounters,
                            wordDoc,
                            pdf,
                            ref page,
                            ref gfx,
                            ref textFormatter,
                            yPosition,
                            regularFont,
                            boldFont,
                            italicFont,
                            boldItalicFont,
                            headingFont
                        );
                    }
                    else if (element is Wordprocessing.Table table)
                    {
                        // ProcessTable returns the y below the last row plus a fixed 10-point gap.
                        yPosition = ProcessTable(
                            table,
                            pdf,
                            ref page,
                            ref gfx,
                            ref textFormatter,
                            yPosition,
                            regularFont,
                            boldFont,
                            italicFont,
                            boldItalicFont
                        );
                    }
                }
            }
            // Saved only after the Word package has been closed; any exception above leaves no
            // file written.
            pdf.Save(pdfFilePath);
        }


        public byte[] ConvertToPdfBytes(string wordFilePath)
        {
            // The PDF is written beside the empty file that GetTempFileName reserves, read back,
            // and both are removed in finally even when conversion throws.
            string tempPath = Path.GetTempFileName();
            // For a reserved path such as "tmpA1.tmp" the PDF goes to "tmpA1.tmp.pdf", a separate
            // file from the reserved one.
            string tempPdfPath = tempPath + ".pdf";
            try
            {
                ConvertToPdf(wordFilePath, tempPdfPath);
                return File.ReadAllBytes(tempPdfPath);
            }
            finally
            {
                if (File.Exists(tempPdfPath)) File.Delete(tempPdfPath);
                // GetTempFileName created this file, so it is removed unconditionally; File.Delete
                // does not throw when a path is already absent.
                File.Delete(tempPath);
            }
        }

        public async Task ConvertToPdfAsync(string wordFilePath, string pdfFilePath)
        {
            // Runs the synchronous conversion on a thread-pool thread; there is no cancellation,
            // and exceptions surface when the returned task is awaited.
            await Task.Run(() => ConvertToPdf(wordFilePath, pdfFilePath));
        }

        // --------------- rendering paragraphs including lists ---------------
        private double RenderParagraph(Wordprocessing.Paragraph paragraph,
                                       Dictionary<int, Dictionary<int, NumberingLevelInfo>> numberingDefinitions,
                                       Dictionary<int, Dictionary<int, int>> currentListCounters,
                                       WordprocessingDocument wordDoc,
                                       PdfDocument pdfDocument,
                                       ref PdfPage page,
                                       ref XGraphics gfx,
                                       ref XTextFormatter textFormatter,
                                       double yPosition,
                                       XFont regularFont,
                                       XFont boldFont,
                                       XFont italicFont,
                                       XFont boldItalicFont,
                                       XFont headingFont)
        {
            // determine heading status
            bool isHeading = IsHeading(paragraph);

            // Paragraph spacing
            Wordprocessing.ParagraphProperties props = paragraph.ParagraphProperties;
            // Lays out one paragraph: spacing before, optional list symbol, top border,
            // hyperlinks, then each run's text with greedy word wrapping, comments, images and
            // shapes, and finally bottom border and spacing after. The heading or regular base
            // font only sets the line advance; run text is drawn with fonts resolved per run. List
            // items add no spacing after, so consecutive items sit one line advance apart.
            double spacingBefore = DefaultParaSpacingBefore;
            double spacingAfter = DefaultParaSpacingAfter;

            // A w:spacing element overrides each default separately; before="240" gives 12 points,
            // and after="0" gives 0.
            if (props?.SpacingBetweenLines is Wordprocessing.SpacingBetweenLines spacing)
            {
                if (spacing.Before != null) spacingBefore = ParseTwipsToPoints(spacing.Before.Value);
                if (spacing.After != null) spacingAfter = ParseTwipsToPoints(spacing.After.Value);
            }

            // Spacing before is applied to every paragraph, list items included, before anything
            // is drawn.
            yPosition += spacingBefore;

            // List handling & bullet collection
            string listSymbol = "";
            double paraIndent = 0.0;
            NumberingLevelInfo levelInfo = null;

            // IsListItem requires both a resolved numId and level and a matching entry in the
            // numbering definitions; otherwise the paragraph is laid out as plain text.
            if (IsListItem(paragraph, numberingDefinitions, wordDoc))
            {
                // GetListSymbol advances the list counter, so it must run exactly once per list
                // paragraph or the numbers skip.
                listSymbol = GetListSymbol(paragraph, numberingDefinitions,
                                           currentListCounters, wordDoc);

                // Numbering is resolved a second time here to get at the level's indent and symbol
                // styling.
                var (numId, levelId) = ResolveNumbering(paragraph, wordDoc);
                if (numId.HasValue && levelId.HasValue &&
                    numberingDefinitions.TryGetValue(numId.Value, out var m) &&
                    m.TryGetValue(levelId.Value, out var lvl))
                {
                    levelInfo = lvl;
                    // Indent is the level's left indent plus a step: level 0 adds 20, level n adds
                    // (n+1)*20. Level 0 with 360 twips gives 18 + 20 = 38; level 1 with 720 twips
                    // gives 36 + 40 = 76. A negative indent counts as 0.
                    paraIndent = Math.Max(0, lvl.Indent);
                    if (levelId.Value == 0) paraIndent += LevelExtraIndent;
                    else paraIndent += (levelId.Value + 1) * LevelExtraIndent;
                }
            }

            // fonts & geometry
            XFont currentFont = isHeading ? headingFont : regularFont;
            // The advance comes from the paragraph's base font, not from the runs, so a large run
            // does not push the next line further down.
            double lineHeight = currentFont.Height * DefaultLineSpacingFactor;

            // pageLeft is where a list symbol is drawn; contentLeft reserves a bullet box after
            // it, later widened if the symbol is wider.
            double pageLeft = DefaultMargin + paraIndent;
            double contentLeft = pageLeft + (string.IsNullOrEmpty(listSymbol) ? 0 : BulletBoxWidth);

            // effective indentation and justification
            var (paraIndLeft, paraIndRight, firstLine, hanging) = GetEffectiveIndentation(paragraph, wordDoc);
            // For list paragraphs only the right indent from the paragraph or its style is used;
            // the left, first-line and hanging values apply only to non-list paragraphs below.
            double rightIndent = paraIndRight;
            // The right edge is the page width less the margin and right indent.
            double contentRight = page.Width.Point - DefaultMargin - rightIndent;

            // wrapLeftX is where the first line starts; for list paragraphs it stays at the text
            // column after the symbol for every line.
            double wrapLeftX = contentLeft;
            double firstLineX = DefaultMargin;

            // Non-list case: firstLineX = margin + left indent, and the first line starts at
            // firstLineX plus the first-line indent, or minus the hanging indent, but never left
            // of the margin. With left 36 and hanging 18 the first line begins at 68 and, after
            // wrapping, continuation lines begin at 86.
            if (string.IsNullOrEmpty(listSymbol))
            {
                double firstLineInd = 0;
                // A first-line value wins over hanging when both are present.
                if (firstLine.HasValue) firstLineInd = firstLine.Value;
                else if (hanging.HasValue) firstLineInd = -hanging.Value;

                firstLineX = DefaultMargin + paraIndLeft;
                wrapLeftX = Math.Max(DefaultMargin, firstLineX + firstLineInd);
            }

            double xCursor = wrapLeftX;

            // The first line's text is drawn on this y, and later wraps, breaks and images move it
            // down.
            double baselineY = yPosition;

            // Centre and Right set the start of each fresh line; every other value, including none
            // found, is laid out left-aligned.
            Wordprocessing.JustificationValues? inheritedJc =
                GetEffectiveJustification(paragraph, wordDoc);
            // Both-justified text is laid out like left-aligned text. This flag also decides
            // whether hyperlinks get their own pass and whether nested runs are collected.
            bool isCenteredOrRight = (inheritedJc == Wordprocessing.JustificationValues.Center
                           || inheritedJc == Wordprocessing.JustificationValues.Right);

            // Draw bullet/number
            if (!string.IsNullOrEmpty(listSymbol))
            {
                // Symbol colour precedence: numbering-level hex, numbering-level theme colour, the
                // first direct run's colour, then the paragraph style's own colour, else black.
                XBrush symbolColor = XBrushes.Black;
                // The first direct run supplies the fallbacks for the symbol's colour, font,
                // weight and size.
                var r0 = paragraph.Elements<Wordprocessing.Run>().FirstOrDefault();
                var rPr0 = r0?.RunProperties;

                if (!string.IsNullOrEmpty(levelInfo?.SymbolColorHex))
                {
                    try
                    {
                        string hex = levelInfo.SymbolColorHex;
                        // A bare value such as "1F3864" is prefixed to "#1F3864" for FromHtml; a
                        // value FromHtml rejects throws and is caught, leaving black.
                        if (!hex.StartsWith("#")) hex = "#" + hex;
                        var c = System.Drawing.ColorTranslator.FromHtml(hex);
                        symbolColor = new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B));
                    }
                    catch { /* keep default */ }
                }
                else if (levelInfo?.SymbolThemeColor is Wordprocessing.ThemeColorValues tcv)
                {
                    // Theme colours map to fixed PDFsharp colours rather than the document's
                    // theme; theme values not listed keep black.
                    switch (tcv)
                    {
                        case Wordprocessing.ThemeColorValues.Accent1: symbolColor = XBrushes.DarkBlue; break;
                        case Wordprocessing.ThemeColorValues.Accent2: symbolColor = XBrushes.DarkGreen; break;
                        case Wordprocessing.ThemeColorValues.Accent3: symbolColor = XBrushes.DarkRed; break;
                        case Wordprocessing.ThemeColorValues.Accent4: symbolColor = XBrushes.DarkOrange; break;
                        case Wordprocessing.ThemeColorValues.Accent5: symbolColor = XBrushes.DarkViolet; break;
                        case Wordprocessing.ThemeColorValues.Accent6: symbolColor = XBrushes.DarkCyan; break;
                        case Wordprocessing.ThemeColorValues.Text1: symbolColor = XBrushes.Black; break;
                        case Wordprocessing.ThemeColorValues.Text2: symbolColor = XBrushes.Gray; break;
                        case Wordprocessing.ThemeColorValues.Background1: symbolColor = XBrushes.White; break;
                        case Wordprocessing.ThemeColorValues.Background2: symbolColor = XBrushes.LightGray; break;
                    }
                }
                else if (rPr0?.Color != null)
                {
                    // BrushFromWordColor returns null when the colour has neither a usable hex nor
                    // a listed theme value, so black stays.
                    var br = BrushFromWordColor(rPr0.Color);
                    if (br != null) symbolColor = br;
                }
                else
                {
                    // Only the paragraph's own style is searched here, by exact id; its BasedOn
                    // parents are not consulted for the symbol colour.
                    var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
                    var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
                    var pStyle = (styleId != null && stylesPart != null)
                        ? stylesPart.Styles?.Elements<Wordprocessing.Style>().FirstOrDefault(s => s.StyleId == styleId)
                        : null;

                    var br = BrushFromWordColor(pStyle?.StyleRunProperties?.Color);
                    if (br != null) symbolColor = br;
                }

                // Family order: numbering symbol font, first run's ASCII font, first run's
                // high-ANSI font, then Arial.
                string symbolFamily = levelInfo?.SymbolFontFamily
                                     ?? rPr0?.RunFonts?.Ascii?.Value
                                     ?? rPr0?.RunFonts?.HighAnsi?.Value
                                     ?? "Arial";
                // Size starts from the numbering level's symbol size, defaulting to 12.
                double symbolSize = levelInfo?.SymbolFontSizePt ?? 12;
                // SymbolBold and SymbolItalic are plain bools, so whenever level info exists its
                // values are used and the first run's bold and italic are consulted only when
                // level info is missing.
                bool symBold = levelInfo?.SymbolBold ?? (rPr0?.Bold != null || rPr0?.BoldComplexScript != null);
                bool symItalic = levelInfo?.SymbolItalic ?? (rPr0?.Italic != null || rPr0?.ItalicComplexScript != null);

                if (levelInfo == null || levelInfo.SymbolFontSizePt == null)
                {
                    // Without a numbering size, the first run's half-point size is used: sz="28"
                    // gives 14 points.
                    if (rPr0?.FontSize != null && double.TryParse(rPr0.FontSize.Val, out double szHalfPt))
                        symbolSize = szHalfPt / 2.0;
                }

                if (levelInfo == null || levelInfo.SymbolFontSizePt == null)
                {
                    // The paragraph style's size is tried only when the first run has no size
                    // element at all; a present but unparsable size keeps 12.
                    if (rPr0?.FontSize == null)
                    {
                        var bulSz = GetParagraphStyleFontSizePt(paragraph, wordDoc);
                        if (bulSz != null) symbolSize = bulSz.Value;
                    }
                }

                // Fonts come through GetFont, so repeated symbols of the same family, size and
                // style reuse one XFont.
                XFont symbolFont =
                    (symBold && symItalic) ? GetFont(symbolFamily, symbolSize, XFontStyleEx.BoldItalic) :
                    symBold ? GetFont(symbolFamily, symbolSize, XFontStyleEx.Bold) :
                    symItalic ? GetFont(symbolFamily, symbolSize, XFontStyleEx.Italic) :
                    GetFont(symbolFamily, symbolSize, XFontStyleEx.Regular);

                // The text column begins after the wider of the bullet box and the symbol plus 4:
                // a bullet 8 wide gives pageLeft + 18, "10. " 22 wide gives pageLeft + 26.
                var symSize = gfx.MeasureString(listSymbol, symbolFont);
                gfx.DrawString(listSymbol, symbolFont, symbolColor, new XPoint(pageLeft, baselineY));

                wrapLeftX = pageLeft + Math.Max(BulletBoxWidth, symSize.Width + 4);
                contentLeft = wrapLeftX;
            }

            // All text, including hyperlinks, starts at the text column computed above.
            xCursor = wrapLeftX;

            // top border of paragraph (if any)
            var (topBorder, bottomBorder) = GetEffectiveParagraphBorders(paragraph, wordDoc);

            // A border is drawn when colour and size are present. PenFromBorder falls back to the
            // theme colour, then black, for an "auto" colour.
            if (topBorder != null && topBorder.Color != null && topBorder.Size != null)
            {
                // The border element's Color is its hex value; a size in eighths of a point
                // becomes the pen width inside PenFromBorder.
                var top = PenFromBorder(topBorder.Color, topBorder.Size, topBorder.ThemeColor?.Value);
                if (top != null)
                {
                    double x1 = DefaultMargin;
                    double x2 = page.Width.Point - DefaultMargin;
                    // The line sits above the first line's glyphs: 0.8 of a line advance plus half
                    // the pen width above the baseline. With an 18-point advance and a 0.5 pen it
                    // is 14.65 above the baseline.
                    double y = baselineY - (lineHeight * 0.8) - (top.Width * 0.5);
                    gfx.DrawLine(top, x1, y, x2, y);
                }
            }

            // hyperlinks (if any, on first line)
            if (!isCenteredOrRight)
            {
                // Hyperlink children are drawn first, one after another on the first line's
                // baseline, so they appear before the paragraph's direct runs whatever their
                // position in the document. For Centre and Right paragraphs this pass is skipped
                // and their runs are reached through Descendants below instead, drawn as ordinary
                // text without a link.
                foreach (var hyperlink in paragraph.Elements<Wordprocessing.Hyperlink>())
                {
                    string linkUrl = null;
                    if (hyperlink.Id != null)
                    {
                        // An r:id is looked up among the main part's hyperlink relationships; when
                        // none matches, no link is drawn.
                        var rel = wordDoc.MainDocumentPart.HyperlinkRelationships.FirstOrDefault(r => r.Id == (string)hyperlink.Id);
                        if (rel != null) linkUrl = rel.Uri.ToString();
                    }
                    else if (hyperlink.Anchor != null)
                    {
                        // An internal bookmark is turned into "#name" and stored in a URI action
                        // like an external link.
                        linkUrl = "#" + hyperlink.Anchor.Value;
                    }

                    // All text nodes inside the hyperlink are joined and drawn as one unwrapped
                    // string in the regular font, ignoring the runs' own formatting.
                    string linkText = string.Concat(hyperlink.Descendants<Wordprocessing.Text>().Select(t => t.Text));
                    if (!string.IsNullOrEmpty(linkText) && !string.IsNullOrEmpty(linkUrl))
                    {
                        XFont linkFont = regularFont;
                        XSize size = gfx.MeasureString(linkText, linkFont);
                        gfx.DrawString(linkText, linkFont, XBrushes.Blue, new XPoint(xCursor, baselineY));
                        gfx.DrawLine(XPens.Blue, xCursor, baselineY + 1, xCursor + size.Width, baselineY + 1);

                        // PDF annotation rectangles use a bottom-up y axis, while XGraphics draws
                        // top-down. The baseline is flipped against the page height, and the box
                        // spans one font height up from the descent below the flipped value.
                        double pdfY = page.Height.Point - baselineY;
                        // Annotation rectangles use a bottom-up y axis. With an 842-point page and
                        // baseline 100, pdfY is 742; a 12-point font has an approximate descent of
                        // 2.4, so the box spans from 739.6 up by the font height.
                        var linkRect = new XRect(xCursor, pdfY - ApproxDescent(linkFont), size.Width, linkFont.Height);
                        var rect = new PdfRectangle(linkRect);
                        var linkAnnotation = new PdfLinkAnnotation
                        {
                            Rectangle = rect,
                            Color = PdfSharp.Drawing.XColors.Blue
                        };
                        // A Border array of three zeros hides the annotation frame, and the action
                        // dictionary makes the link open its URI.
                        linkAnnotation.Elements["/Subtype"] = new PdfName("/Link");
                        var borderArr = new PdfArray();
                        borderArr.Elements.Add(new PdfInteger(0));
                        borderArr.Elements.Add(new PdfInteger(0));
                        borderArr.Elements.Add(new PdfInteger(0));
                        linkAnnotation.Elements["/Border"] = borderArr;
                        var actionDict = new PdfDictionary();
                        actionDict.Elements["/S"] = new PdfName("/URI");
                        actionDict.Elements["/URI"] = new PdfString(linkUrl);
                        linkAnnotation.Elements["/A"] = actionDict;
                        page.Annotations.Add(linkAnnotation);

                        // Runs after the hyperlinks continue from here on the first line.
                        xCursor += size.Width; // advance for runs after the hyperlink on first line
                    }
                }
            }

            // Runs (comments, breaks, images, inline formatted text)
            var runs = isCenteredOrRight
                ? paragraph.Descendants<Wordprocessing.Run>()   // scoop runs inside smart tags/inline content
                : paragraph.Elements<Wordprocessing.Run>();   // direct runs only

            // Non-centred paragraphs take only direct runs, so text in hyperlinks, smart tags or
            // other wrappers is not drawn by this loop.
            foreach (var run in runs)
            {
                // Any Break element in the run, whatever its type or position, starts a new line
                // before the run's text is drawn.
                if (run.Elements<Wordprocessing.Break>().Any())
                {
                    xCursor = wrapLeftX;
                    baselineY += lineHeight;
                }

                // Non-centred paragraphs advance 30 points per run that has tabs; the tab segments
                // measured below add a four-space width per tab on top of that.
                if (run.Elements<Wordprocessing.TabChar>().Any() && !isCenteredOrRight)
                {
                    xCursor += 30;
                }

                // Only the run's first Text child is drawn; other Text children in the same run
                // are not read.
                var runText = run.GetFirstChild<Wordprocessing.Text>()?.Text;
                if (!string.IsNullOrEmpty(runText))
                {
                    // ---- READ RUN PROPERTIES ----
                    var rp = run.RunProperties;
                    // Presence of a Bold or Italic element sets the flag; the element's value
                    // attribute is not read.
                    bool isBold = rp?.Bold != null || rp?.BoldComplexScript != null;
                    bool isItalic = rp?.Italic != null || rp?.ItalicComplexScript != null;


                    // size (half-points -> points)
                    double size = 12.0;
                    // Half-points become points: sz="22" gives 11. Otherwise the size comes from
                    // the first style in the paragraph style chain that has run properties, so a
                    // size defined further up BasedOn is not reached once a nearer style has any
                    // run properties.
                    if (rp?.FontSize != null && double.TryParse(rp.FontSize.Val, out double sz))
                        size = sz / 2.0;
                    else
                    {
                        // try style-level size
                        var styleSzStr = GetParagraphStyleRunProperties(paragraph, wordDoc)?.FontSize?.Val;
                        if (styleSzStr != null && double.TryParse(styleSzStr, out double styleSz)) size = styleSz / 2.0;
                    }

                    // pick FAMILY first (run, then character style, then paragraph style)
                    string family = rp?.RunFonts?.Ascii?.Value ?? rp?.RunFonts?.HighAnsi?.Value;
                    // Family order: run fonts, character style, paragraph style chain, Arial. Bold
                    // and italic are inherited from a style only when that style is consulted for
                    // the family, so a run naming its own font never inherits style bold or
                    // italic.
                    if (string.IsNullOrEmpty(family))
                    {
                        var charStyleRp = GetRunStyleRunProperties(run, wordDoc);
                        family = charStyleRp?.RunFonts?.Ascii?.Value ?? charStyleRp?.RunFonts?.HighAnsi?.Value ?? family;
                        // inherit bold/italic from character style if direct run props didn't set them
                        if (!isBold) isBold = charStyleRp?.Bold != null || charStyleRp?.BoldComplexScript != null;
                        if (!isItalic) isItalic = charStyleRp?.Italic != null || charStyleRp?.ItalicComplexScript != null;
                    }
                    if (string.IsNullOrEmpty(family))
                    {
                        var paraStyleRp = GetParagraphStyleRunProperties(paragraph, wordDoc);
                        family = paraStyleRp?.RunFonts?.Ascii?.Value ?? paraStyleRp?.RunFonts?.HighAnsi?.Value ?? "Arial";
                        // inherit bold/italic from paragraph style as a last resort
                        if (!isBold) isBold = paraStyleRp?.Bold != null || paraStyleRp?.BoldComplexScript != null;
                        if (!isItalic) isItalic = paraStyleRp?.Italic != null || paraStyleRp?.ItalicComplexScript != null;
                    }

                    // pick STYLE with bold+italic intact
                    XFont runFont = GetFont(family, size, XFontStyleEx.Regular);
                    // Bold and italic together select BoldItalic; otherwise whichever one is set,
                    // else Regular.
                    if (isBold && isItalic) runFont = GetFont(family, size, XFontStyleEx.BoldItalic);
                    else if (isBold) runFont = GetFont(family, size, XFontStyleEx.Bold);
                    else if (isItalic) runFont = GetFont(family, size, XFontStyleEx.Italic);

                    // superscript / subscript handling (baseline shifts and smaller size)
                    double yShift = 0.0;
                    // Superscript and subscript shrink the size to 70% and redraw in Arial: 12
                    // becomes 8.4, shifted up 2.52 for superscript or down 1.68 for subscript.
                    // Only the text moves; underline, strike and shading stay at the unshifted
                    // baseline.
                    if (rp?.VerticalTextAlignment != null)
                    {
                        if (rp.VerticalTextAlignment.Val == Wordprocessing.VerticalPositionValues.Superscript)
                        {
                            size = size * 0.7;
                            // recreate font at the reduced size (preserve style)
                            runFont = new XFont("Arial", size, runFont.Style);
                            yShift = -(size * 0.3); // shift up for superscript
                        }
                        else if (rp.VerticalTextAlignment.Val == Wordprocessing.VerticalPositionValues.Subscript)
                        {
                            size = size * 0.7;
                            runFont = new XFont("Arial", size, runFont.Style);
                            yShift = (size * 0.2); // shift down for subscript
                        }
                    }

                    // measure segments
                    var segments = new List<(string text, XSize size, XBrush brush, XSolidBrush shading)>();

                    // Each tab becomes a transparent four-space segment, placed ahead of all words
                    // whatever the tab's position in the run.
                    int tabCount = run.Elements<Wordprocessing.TabChar>().Count();
                    for (int t = 0; t < tabCount; t++)
                    {
                        var m = gfx.MeasureString("    ", runFont);
                        segments.Add(("    ", m, XBrushes.Transparent, null));
                    }

                    // Splitting on single spaces keeps every space but the last: "a  b" yields "a
                    // ", " " and "b", so doubled spaces survive as their own segment.
                    var words = runText.Split(' ');
                    for (int i = 0; i < words.Length; i++)
                    {
                        string w = i < words.Length - 1 ? words[i] + " " : words[i];
                        // Colour order per word: run colour, character style colour, paragraph
                        // style chain colour, else black. The result is the same for every word of
                        // a run.
                        XBrush brush = XBrushes.Black;
                        var brRun = BrushFromWordColor(rp?.Color);
                        if (brRun != null) brush = brRun;
                        else
                        {
                            var charStyleRp = GetRunStyleRunProperties(run, wordDoc);
                            var brCh = BrushFromWordColor(charStyleRp?.Color);
                            if (brCh != null) brush = brCh;
                            else
                            {
                                var paraStyleRp = GetParagraphStyleRunProperties(paragraph, wordDoc);
                                var brPar = BrushFromWordColor(paraStyleRp?.Color);
                                if (brPar != null) brush = brPar;
                            }
                        }

                        // Shading fill takes precedence over highlight, and both are read only
                        // from the run's direct properties.
                        XSolidBrush shading = null;
                        if (rp != null)
                        {
                            var fill = rp?.Shading?.Fill?.Value; if (!string.IsNullOrWhiteSpace(fill)) shading = BrushFromWordHex(fill);
                            else if (rp?.Highlight != null) shading = BrushFromHighlight(rp.Highlight.Val);
                        }

                        var m1 = gfx.MeasureString(w, runFont);
                        segments.Add((w, m1, brush, shading));
                    }

                    // ---------- line wrapping ----------
                    int startIdx = 0;
                    // Greedy wrap: each pass draws as many segments as fit from the cursor to the
                    // right edge, then moves down a line if segments remain.
                    while (startIdx < segments.Count)
                    {
                        // 1) Measure how many tokens fit on this line
                        double lineW = 0;
                        int endExclusive = startIdx;

                        // The bound simplifies to contentRight. With xCursor 100, contentRight 545
                        // and segments 200, 200 and 100 wide, two fit (500 in all) and the third
                        // would reach 600, so it goes to the next line.
                        while (endExclusive < segments.Count &&
                               xCursor + lineW + segments[endExclusive].size.Width <= wrapLeftX + (contentRight - wrapLeftX))
                        {
                            lineW += segments[endExclusive].size.Width;
                            endExclusive++;
                        }

                        // a token wider than a whole line still gets a line of its own
                        if (endExclusive == startIdx && xCursor <= wrapLeftX)
                        {
                            lineW += segments[endExclusive].size.Width;
                            endExclusive++;
                        }

                        // --- Recompute line extents just for THIS line ---
                        double totalW = 0;
                        // totalW is the drawn width of just this line, used to centre or
                        // right-align it.
                        for (int k = startIdx; k < endExclusive; k++) totalW += segments[k].size.Width;

                        // A line that continues after earlier runs starts at the cursor. Center
                        // and Right recompute the start from wrapLeftX only on an empty line.
                        double lineStartX = xCursor;                                 // left edge for this line
                        // Centre and Right only apply when the line starts fresh at the left
                        // column. With wrapLeftX 50, contentRight 545 and totalW 295, a centred
                        // line starts at 150 and a right-aligned one at 250.
                        double lineLimitW = Math.Max(0, contentRight - wrapLeftX);   // available width for this line

                        // Use the *effective* justification (paragraph -> ... -> style chain)
                        if (xCursor <= wrapLeftX && inheritedJc == Wordprocessing.JustificationValues.Center)
                            lineStartX = wrapLeftX + Math.Max(0, (lineLimitW - totalW) / 2.0);
                        else if (xCursor <= wrapLeftX && inheritedJc == Wordprocessing.JustificationValues.Right)
                            lineStartX = wrapLeftX + Math.Max(0, lineLimitW - totalW);
                        // otherwise the line starts at the cursor

                        // --- Draw the segments for this line ---
                        for (int k = startIdx; k < endExclusive; k++)
                        {
                            // Each segment is drawn at the running x, shading first so the text
                            // sits on top of it.
                            var (segText, segSize, segBrush, segShading) = segments[k];

                            if (segShading != null)
                            {
                                // The shading box's top is 0.8 of the font height above the
                                // baseline and its height is the segment's measured height.
                                gfx.DrawRectangle(segShading,
                                    new XRect(lineStartX, baselineY - runFont.Height * 0.8, segSize.Width, segSize.Height));
                            }

                            gfx.DrawString(segText, runFont, segBrush, new XPoint(lineStartX, baselineY + yShift));

                            // Underline and strike are drawn in black whatever the text colour:
                            // underline 1 point below the baseline, strike a quarter font height
                            // above it.
                            if (rp?.Underline != null)
                            {
                                double underlineY = baselineY + 1;
                                gfx.DrawLine(XPens.Black, lineStartX, underlineY, lineStartX + segSize.Width, underlineY);
                            }
                            if (rp?.Strike != null)
                            {
                                double strikeY = baselineY - runFont.Height * 0.25;
                                gfx.DrawLine(XPens.Black, lineStartX, strikeY, lineStartX + segSize.Width, strikeY);
                            }

                            lineStartX += segSize.Width; // advance within the line
                        }

                        // 2) Move to next visual line
                        if (endExclusive < segments.Count)
                        {
                            // Continuation lines restart at the left column and move down one
                            // base-font advance.
                            xCursor = wrapLeftX;
                            baselineY += lineHeight;
                            // A page break occurs mid-paragraph when the next line would pass the
                            // bottom margin; text resumes at the top margin of the new page.
                            if (baselineY + lineHeight > page.Height.Point - DefaultMargin)
                            {
                                page = pdfDocument.AddPage();
                                gfx = XGraphics.FromPdfPage(page);
                                textFormatter = new XTextFormatter(gfx);
                                baselineY = DefaultMargin;
                            }
                            if (string.IsNullOrEmpty(listSymbol))
                            {
                                // For non-list paragraphs, lines after the first use the left
                                // indent, so a first-line or hanging offset affects only the first
                                // line.
                                wrapLeftX = firstLineX;
                            }
                        }
                        else
                        {
                            // leave the cursor exactly where the text stopped
                            xCursor = lineStartX;
                        }

                        startIdx = endExclusive;
                    } // end while(startIdx < segments.Count)
                }

                // comments via CommentReference
                var commentRef = run.GetFirstChild<Wordprocessing.CommentReference>();
                // A comment reference becomes a closed sticky-note annotation 12 points square at
                // the cursor, holding the comment's joined text, and the cursor moves past the
                // icon.
                if (commentRef != null)
                {
                    var commentsPart = wordDoc.MainDocumentPart.WordprocessingCommentsPart;
                    if (commentsPart != null)
                    {
                        var comment = commentsPart.Comments.Elements<Wordprocessing.Comment>()
                                     .FirstOrDefault(c => c.Id == commentRef.Id);
                        if (comment != null)
                        {
                            string commentText = string.Concat(
                                comment.Descendants<Wordprocessing.Text>().Select(t => t.Text));

                            double iconSize = 12.0;
                            // Flipped to the PDF bottom-up axis: the icon spans from pdfY - 12 up
                            // to pdfY.
                            double pdfY = page.Height.Point - baselineY;
                            var commentRect = new XRect(xCursor, pdfY - iconSize, iconSize, iconSize);
                            var rect = new PdfRectangle(commentRect);
                            var ann = new PdfTextAnnotation
                            {
                                Rectangle = rect
                            };
                            ann.Elements["/Subtype"] = new PdfName("/Text");
                            ann.Elements["/T"] = new PdfString("Comment");
                            ann.Elements["/Contents"] = new PdfString(commentText);
                            ann.Elements["/Open"] = new PdfBoolean(false);
                            ann.Elements["/Name"] = new PdfName("/Note");
                            // The /C entry is the icon's colour as three components.
                            var colorArr = new PdfArray();
                            colorArr.Elements.Add(new PdfReal(1));
                            colorArr.Elements.Add(new PdfReal(1));
                            colorArr.Elements.Add(new PdfReal(0));
                            ann.Elements["/C"] = colorArr;
                            page.Annotations.Add(ann);
                            xCursor += iconSize;
                        }
                    }
                }


                // image processing
                var blip = run.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().FirstOrDefault();
                // ProcessImage draws the first picture in the run on its own band, at full content
                // width or at its stored size, and returns the y below it plus a 10-point gap;
                // following text resumes at the text column.
                if (blip != null)
                {
                    baselineY = ProcessImage(blip, wordDoc, ref page, ref gfx, ref baselineY);
                    xCursor = contentLeft;
                }
                // WordArtRenderer is tried first and ShapeRenderer only when it returns false;
                // either may replace the page and graphics and move the baseline through the refs.
                if (WordArtRenderer.TryRenderShape(run, wordDoc, ref page, ref gfx, ref baselineY, DefaultMargin))
                {
                    // continue on current page after shape
                    xCursor = wrapLeftX;
                }
                else if (ShapeRenderer.TryRenderShape(run, wordDoc, ref page, ref gfx, ref baselineY, DefaultMargin))
                {
                    // continue on current page after shape
                    xCursor = wrapLeftX;
                }

                // Legacy VML image data is drawn at full content width with its own aspect ratio,
                // on a new page when it would not fit above the bottom margin.
                var vmlImageData = run.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().FirstOrDefault();
                if (vmlImageData != null && vmlImageData.RelationshipId != null)
                {
                    var imagePart = wordDoc.MainDocumentPart.GetPartById(vmlImageData.RelationshipId.Value)
                                    as ImagePart;
                    if (imagePart != null)
                    {
                        using (var imageStream = imagePart.GetStream())
                        using (var image = System.Drawing.Image.FromStream(imageStream))
                        using (var ms = new MemoryStream())
                        {
                            // The image is re-encoded in its own format into memory, so XImage
                            // reads it from a stream positioned at 0.
                            image.Save(ms, image.RawFormat);
                            ms.Position = 0;
                            var pdfImage = XImage.FromStream(ms);
                            // Height follows the aspect ratio: 800 by 400 pixels gives 2, so a
                            // 495-point width is drawn 247.5 points tall.
                            double imgAspect = (double)pdfImage.PixelWidth / pdfImage.PixelHeight;
                            double imgDrawWidth = page.Width.Point - (2 * DefaultMargin);
                            double imgDrawHeight = imgDrawWidth / imgAspect;
                            if (baselineY + imgDrawHeight + 10 > page.Height.Point - DefaultMargin)
                            {
                                page = pdfDocument.AddPage();
                                gfx = XGraphics.FromPdfPage(page);
                                baselineY = DefaultMargin;
                            }
                            gfx.DrawImage(pdfImage, DefaultMargin, baselineY, imgDrawWidth, imgDrawHeight);
                            baselineY += imgDrawHeight + 10;
                            xCursor = contentLeft;
                        }
                    }
                }
            }

            // finalize line
            if (IsListItem(paragraph, numberingDefinitions, wordDoc))
                yPosition = baselineY + currentFont.Height * DefaultLineSpacingFactor;
            else
                yPosition = baselineY + currentFont.Height * DefaultLineSpacingFactor + spacingAfter;

            // bottom border of paragraph (if any)
            if (bottomBorder != null && bottomBorder.Color != null && bottomBorder.Size != null)
            {
                // Bottom border placement: yPosition minus one advance is the last baseline plus
                // spacing after, so the line sits just below the last line. With baseline 200,
                // spacing after 6 and a 0.5 pen it lands at 206.25; for a list item at 200.25.
                var pen = PenFromBorder(bottomBorder.Color, bottomBorder.Size, bottomBorder.ThemeColor?.Value);
                if (pen != null)
                {
                    double x1 = DefaultMargin;
                    double x2 = page.Width.Point - DefaultMargin;
                    double y = yPosition - (currentFont.Height * DefaultLineSpacingFactor) + (pen.Width * 0.5);
                    gfx.DrawLine(pen, x1, y, x2, y);
                }
            }

            // The returned y is the last baseline plus one advance plus spacing after for non-list
            // paragraphs.
            return yPosition;
        }

        // ---------- helpers ----------
        private string GetParagraphStyleColor(Wordprocessing.Paragraph paragraph, WordprocessingDocument wordDoc)
        {
            // Returns the colour value of the paragraph's own style, without walking BasedOn, or
            // null when there is no style id, styles part or colour.
            var paraStyleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
            if (paraStyleId == null) return null;
            var stylesPart = wordDoc.MainDocumentPart.StyleDefinitionsPart;
            if (stylesPart == null) return null;
            // A cached null counts as a hit, so a style without colour returns null immediately
            // afterwards.
            if (_styleColorCache.TryGetValue(paraStyleId.ToString(), out var cached)) return cached;

            var style = stylesPart.Styles.Elements<Wordprocessing.Style>().FirstOrDefault(s => s.StyleId == paraStyleId);

            var color = style?.StyleRunProperties?.Color?.Val;
            _styleColorCache[paraStyleId.ToString()] = color?.ToString();
            return color?.ToString();
        }

        /// <summary>
        /// Returns a brush for a Word colour element, or null when none can be made. A hex value
        /// takes precedence over a theme colour, and a hex that FromHtml rejects makes the catch
        /// return null.
        /// </summary>
        private XBrush BrushFromWordColor(Wordprocessing.Color color)
        {
            try
            {
                if (color == null) return null;

                // Direct hex
                if (color.Val != null && !string.IsNullOrEmpty(color.Val.Value))
                {
                    string hex = color.Val.Value;
                    if (!hex.StartsWith("#")) hex = "#" + hex;
                        System.Drawing.Color c = System.Drawing.ColorTranslator.FromHtml(hex);
                    return new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B));
                }

                // Theme-based mapping
                if (color.ThemeColor != null)
                {
                    // Each listed theme value maps to a fixed approximate colour; unlisted values
                    // fall through to null.
                    var theme = color.ThemeColor.Value;
                    // Map Word theme colors to PDF colors
                    if (theme == Wordprocessing.ThemeColorValues.Accent1) return XBrushes.DarkBlue;
                    if (theme == Wordprocessing.ThemeColorValues.Accent2) return XBrushes.DarkGreen;
                    if (theme == Wordprocessing.ThemeColorValues.Accent3) return XBrushes.DarkRed;
                    if (theme == Wordprocessing.ThemeColorValues.Accent4) return XBrushes.DarkOrange;
                    if (theme == Wordprocessing.ThemeColorValues.Accent5) return XBrushes.DarkViolet;
                    if (theme == Wordprocessing.ThemeColorValues.Accent6) return XBrushes.DarkCyan;
                    if (theme == Wordprocessing.ThemeColorValues.Text1) return XBrushes.Black;
                    if (theme == Wordprocessing.ThemeColorValues.Text2) return XBrushes.Gray;
                    if (theme == Wordprocessing.ThemeColorValues.Background1) return XBrushes.White;
                    if (theme == Wordprocessing.ThemeColorValues.Background2) return XBrushes.LightGray;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads the size of the paragraph's own style only, without BasedOn, converting
        /// half-points to points: sz="32" gives 16. Null results are cached as well.
        /// </summary>
        private double? GetParagraphStyleFontSizePt(Wordprocessing.Paragraph paragraph, WordprocessingDocument wordDoc)
        {
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
            if (styleId == null) return null;
            var stylesPart = wordDoc.MainDocumentPart.StyleDefinitionsPart;
            if (stylesPart == null) return null;
            if (_styleFontSizeCache.TryGetValue(styleId, out var cached)) return cached;
            var style = stylesPart.Styles.Elements<Wordprocessing.Style>().FirstOrDefault(s => s.StyleId == styleId);
            var sz = style?.StyleRunProperties?.FontSize?.Val;
            double? result = null;
            if (sz != null && double.TryParse(sz.Value, out double szVal)) result = szVal / 2.0;
            _styleFontSizeCache[styleId] = result;
            return result;
        }

        private XFont GetFont(string family, double size, XFontStyleEx style)
        {
            // Size is formatted to three decimals, so 10.5 and 10.5004 share the key "10.5" and
            // therefore the same XFont.
            string key = $"{family}|{size:0.###}|{(int)style}";
            if (_fontCache.TryGetValue(key, out var f)) return f;
            f = new XFont(family, size, style);
            _fontCache[key] = f;
            return f;
        }

        private bool IsHeading(Wordprocessing.Paragraph paragraph)
        {
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
            // Any style id containing "heading" in any case matches: "Heading1" and
            // "MyHeadingStyle" both count. This only switches the base font used for line height.
            return styleId != null && styleId.ToString().ToLower().Contains("heading");
        }

        /// <summary>
        /// Returns (indLeft, indRight, firstLine, hanging) in POINTS with effective cascade:
        /// paragraph direct -> paragraph style chain (BasedOn)
        /// </summary>
        private (double indLeft, double indRight, double? firstLine, double? hanging)
            GetEffectiveIndentation(Wordprocessing.Paragraph paragraph, WordprocessingDocument wordDoc)
        {
            // 1) paragraph direct
            double left = 0, right = 0;
            // All four values start unset; left and right use 0 as their unset marker.
            double? firstLine = null, hanging = null;

            var ind = paragraph.ParagraphProperties?.Indentation;
            if (ind != null)
            {
                // Direct values are converted from twips: left="720" gives 36 points.
                if (!string.IsNullOrEmpty(ind.Left?.Value)) left = ParseTwipsToPoints(ind.Left.Value);
                if (!string.IsNullOrEmpty(ind.Right?.Value)) right = ParseTwipsToPoints(ind.Right.Value);
                if (!string.IsNullOrEmpty(ind.FirstLine?.Value)) firstLine = ParseTwipsToPoints(ind.FirstLine.Value);
                if (!string.IsNullOrEmpty(ind.Hanging?.Value))   hanging   = ParseTwipsToPoints(ind.Hanging.Value);
            }

            // If nothing is set directly, walk paragraph style chain (BasedOn) and fill only the missing items.
            if (ind == null || (string.IsNullOrEmpty(ind.Left?.Value) && string.IsNullOrEmpty(ind.Right?.Value) &&
                string.IsNullOrEmpty(ind.FirstLine?.Value) && string.IsNullOrEmpty(ind.Hanging?.Value)))
            {
                var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
                var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;

                if (stylesPart != null && styleId != null)
                {
                    var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    string currentId = styleId;

                    while (!string.IsNullOrEmpty(currentId))
                    {
                        // Ids are compared case-insensitively here, so a chain revisiting an id in
                        // another case also stops.
                        if (!visited.Add(currentId)) break; // cycle guard

                        var style = stylesPart.Styles.Elements<Wordprocessing.Style>()
                                   .FirstOrDefault(s => (string)s.StyleId == currentId);
                        var spPr  = style?.StyleParagraphProperties;
                        var sind  = spPr?.Indentation;

                        if (sind != null)
                        {
                            if (left == 0 && !string.IsNullOrEmpty(sind.Left?.Value))
                                left = ParseTwipsToPoints(sind.Left.Value);
                            if (right == 0 && !string.IsNullOrEmpty(sind.Right?.Value))
                                right = ParseTwipsToPoints(sind.Right.Value);
                            if (firstLine == null && !string.IsNullOrEmpty(sind.FirstLine?.Value))
                                firstLine = ParseTwipsToPoints(sind.FirstLine.Value);
                            if (hanging == null && !string.IsNullOrEmpty(sind.Hanging?.Value))
                                hanging = ParseTwipsToPoints(sind.Hanging.Value);
                        }

                        // An id with no matching style gives a null style, and the loop ends after
                        // it.
                        currentId = style?.BasedOn?.Val;
                    }
                }
            }

            return (left, right, firstLine, hanging);
        }

        /// <summary>
        /// Returns effective justification with cascade:
        /// paragraph direct -> paragraph style chain (BasedOn) -> null (parent)
        /// </summary>
        private Wordprocessing.JustificationValues? GetEffectiveJustification(Wordprocessing.Paragraph paragraph, WordprocessingDocument wordDoc)
        {
            // 1) Direct paragraph
            var direct = paragraph.ParagraphProperties?.Justification?.Val?.Value;
            // A direct justification wins over anything in the styles.
            if (direct.HasValue) return direct.Value;

            // 2) Paragraph style chain
            var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
            if (stylesPart == null || styleId == null) return null;

            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string currentId = styleId;
            while (!string.IsNullOrEmpty(currentId))
            {
                if (!visited.Add(currentId)) break; // cycle guard
                var style = stylesPart.Styles.Elements<Wordprocessing.Style>()
                             .FirstOrDefault(s => (string)s.StyleId == currentId);
                var val = style?.StyleParagraphProperties?.Justification?.Val?.Value;
                // The nearest style in the BasedOn chain that has a justification decides.
                if (val.HasValue) return val.Value;
                currentId = style?.BasedOn?.Val;
            }

            // Null means no justification anywhere, which the renderer treats as left.
            return null; // nothing found up the chain
        }

        /// <summary>
        /// Effective TOP/BOTTOM borders:
        /// paragraph direct -> paragraph style.
        /// </summary>
        private (Wordprocessing.TopBorder top, Wordprocessing.BottomBorder bottom)
            GetEffectiveParagraphBorders(Wordprocessing.Paragraph paragraph, WordprocessingDocument wordDoc)
        {
            // direct borders (top/bottom can come from different places)
            var top    = paragraph.ParagraphProperties?.ParagraphBorders?.TopBorder;
            // Top and bottom are resolved separately; a side counts as present only with a value
            // other than None.
            var bottom = paragraph.ParagraphProperties?.ParagraphBorders?.BottomBorder;

            // If either is missing, try the paragraph style
            if ((top    != null && top.Val    != null && top.Val.Value    != Wordprocessing.BorderValues.None) &&
                (bottom != null && bottom.Val != null && bottom.Val.Value != Wordprocessing.BorderValues.None))
            {
                // Both directly present and not "None" -> nothing else to resolve
            }
            else
            {
                var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
                var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
                if (stylesPart != null && styleId != null)
                {
                    Wordprocessing.Style style = stylesPart.Styles.Elements<Wordprocessing.Style>()
                        .FirstOrDefault(s => s.StyleId == styleId);
                    var spPr  = style?.StyleParagraphProperties;
                    var pbord = spPr?.ParagraphBorders;

                    // Pick up missing border pieces from the style (top and/or bottom)
                    if (top == null || top.Val == null || top.Val.Value == Wordprocessing.BorderValues.None)
                        top = pbord?.TopBorder;

                    // A side that is missing or None is replaced by the style's side, which may
                    // itself be null or None; only the paragraph's own style is read, not its
                    // BasedOn parents.
                    if (bottom == null || bottom.Val == null || bottom.Val.Value == Wordprocessing.BorderValues.None)
                        bottom = pbord?.BottomBorder;
                }
            }

            // A returned None border is still drawn by RenderParagraph when it carries a colour
            // and size.
            return (top, bottom);
        }


        /// <summary>
        /// Resolve the paragraph-level run properties (mark) from the paragraph's style chain.
        /// This grabs styleRPr such as size/bold for the mark, used as a fallback.
        /// </summary>
        private Wordprocessing.StyleRunProperties GetParagraphStyleRunProperties(Wordprocessing.Paragraph paragraph,
                                                                          WordprocessingDocument wordDoc)
        {
            // Returns the whole run-properties element of the nearest style in the paragraph's
            // BasedOn chain that has one; properties are not merged across styles.
            var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
            if (stylesPart == null) return null;

            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
            if (styleId == null) return null;

            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string currentId = styleId;

            while (!string.IsNullOrEmpty(currentId))
            {
                // The cycle guard stops a chain that loops back on itself.
                if (!visited.Add(currentId)) break; // cycle guard

                var style = stylesPart.Styles.Elements<Wordprocessing.Style>()
                             .FirstOrDefault(s => (string)s.StyleId == currentId);

                // NOTE: this is styles.xml -> styleRPr (character-style proxy for the default run/paragraph mark)
                if (style?.StyleRunProperties != null)
                    return style.StyleRunProperties;

                currentId = style?.BasedOn?.Val;
            }
            return null;
        }


        /// <summary>
        /// Same walk as the paragraph version but starting from the run's character style id; null
        /// when the run names no character style.
        /// </summary>
        private Wordprocessing.StyleRunProperties GetRunStyleRunProperties(Wordprocessing.Run run,
                                                        WordprocessingDocument wordDoc)
        {
            var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
            if (stylesPart == null) return null;

            var rs = run.RunProperties?.RunStyle?.Val;
            if (rs == null) return null;

            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string currentId = rs;  // <- char style's own styleId

            while (!string.IsNullOrEmpty(currentId))
            {
                if (!visited.Add(currentId)) break; // cycle guard

                var style = stylesPart.Styles.Elements<Wordprocessing.Style>()
                             .FirstOrDefault(s => (string)s.StyleId == currentId);

                // NOTE: this is a Character Style with its own run props: rStyle.rPr
                if (style?.StyleRunProperties != null)
                    return style.StyleRunProperties;

                currentId = style?.BasedOn?.Val; // keep climbing while character-levels can also be based on other char styles
            }
            return null;
        }


        private bool IsListItem(Wordprocessing.Paragraph paragraph,
                                Dictionary<int, Dictionary<int, NumberingLevelInfo>> numberingDefinitions,
                                WordprocessingDocument wordDoc)
        {
            // Resolution follows ResolveNumbering, so numbering inherited from the paragraph style
            // also makes a list item.
            var (numId, levelId) = ResolveNumbering(paragraph, wordDoc);

            return numId.HasValue && levelId.HasValue
                   && numberingDefinitions.ContainsKey(numId.Value)
                   && numberingDefinitions[numId.Value].ContainsKey(levelId.Value);
        }

        private string GetListSymbol(Wordprocessing.Paragraph paragraph,
                                     Dictionary<int, Dictionary<int, NumberingLevelInfo>> numberingDefinitions,
                                     Dictionary<int, Dictionary<int, int>> currentListCounters,
                                     WordprocessingDocument wordDoc)
        {
            // Returns the formatted list label plus a trailing space, or "" when the paragraph's
            // numbering has no definition; each call advances that list's counter at the
            // paragraph's level.
            var (numId, levelId) = ResolveNumbering(paragraph, wordDoc);

            if (numId.HasValue && levelId.HasValue)
            {
                int numberingId = numId.Value;
                int levelIndex = levelId.Value;

                if (numberingDefinitions.TryGetValue(numberingId, out var levels)
                    && levels.TryGetValue(levelIndex, out var levelInfo))
                {
                    // Counters are created lazily per numId and per level; each level up to this
                    // one starts at its StartNumber minus 1. Every level from 0 to this one must
                    // have a definition, since the levels indexer reads them directly.
                    if (!currentListCounters.ContainsKey(numberingId))
                        currentListCounters[numberingId] = new Dictionary<int, int>();

                    for (int level = 0; level <= levelIndex; level++)
                    {
                        if (!currentListCounters[numberingId].ContainsKey(level))
                            currentListCounters[numberingId][level] = levels[level].StartNumber - 1;
                    }

                    // With lvlText "%1." and start 1, the first level-0 item shows "1. ". A
                    // level-1 item with "%1.%2." then shows "1.1. ", and the next level-0 item
                    // shows "2. ".
                    currentListCounters[numberingId][levelIndex]++;

                    // Deeper levels reset to 0 when a shallower item appears, so the next deeper
                    // item shows 1.
                    foreach (var deeperLevel in currentListCounters[numberingId].Keys.Where(k => k > levelIndex).ToList())
                        currentListCounters[numberingId][deeperLevel] = 0;

                    // Each "%n" placeholder is replaced by level n-1's current number in that
                    // level's format; a bullet's level text has no placeholder and is returned as
                    // is.
                    string listText = levelInfo.LevelTextFormat;
                    for (int level = 0; level <= levelIndex; level++)
                    {
                        if (currentListCounters[numberingId].TryGetValue(level, out int numberValue))
                        {
                            string numberStr = FormatNumber(numberValue, levels[level].NumberFormat);
                            listText = listText.Replace("%" + (level + 1), numberStr);
                        }
                    }

                    return listText + " ";
                }
            }
            return "";
        }

        /// <summary>
        /// Returns numId and level from the paragraph's own numPr when both are set, else from the
        /// nearest style in the BasedOn chain whose numPr has both, else nulls.
        /// </summary>
        private (int? numId, int? levelId) ResolveNumbering(Wordprocessing.Paragraph paragraph, WordprocessingDocument wordDoc)
        {
            // 1) direct
            var props = paragraph.ParagraphProperties;
            var np = props?.NumberingProperties;
            if (np?.NumberingId?.Val != null && np.NumberingLevelReference?.Val != null)
            {
                return ((int)np.NumberingId.Val, (int)np.NumberingLevelReference.Val);
            }

            // 2) from paragraph style chain
            var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
            string styleId = (string)props?.ParagraphStyleId?.Val;

            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!string.IsNullOrEmpty(styleId) && stylesPart != null)
            {
                // Stops on a repeated id or on a style id with no matching style.
                if (visited.Contains(styleId)) break;   // cycle guard
                visited.Add(styleId);

                var style = stylesPart.Styles?.Elements<Wordprocessing.Style>()
                           .FirstOrDefault(s => s.StyleId != null && s.StyleId.Value == styleId);
                if (style == null) break;

                var spPr = style.StyleParagraphProperties;
                var snp = spPr?.NumberingProperties;
                if (snp?.NumberingId?.Val != null && snp.NumberingLevelReference?.Val != null)
                {
                    return ((int)snp.NumberingId.Val, (int)snp.NumberingLevelReference.Val);
                }

                styleId = style.BasedOn?.Val;          // climb the style chain
            }

            return (null, null);
        }

        private string FormatNumber(int number, Wordprocessing.NumberFormatValues format)
        {
            // Letters cycle through 26: 1 is "A", 26 is "Z", 27 is "A" again. Formats not listed,
            // including bullets, print the plain number.
            if (format == Wordprocessing.NumberFormatValues.Decimal) return number.ToString();
            if (format == Wordprocessing.NumberFormatValues.UpperRoman) return ToRoman(number).ToUpper();
            if (format == Wordprocessing.NumberFormatValues.LowerRoman) return ToRoman(number).ToLower();
            if (format == Wordprocessing.NumberFormatValues.UpperLetter) return ((char)('A' + (number - 1) % 26)).ToString();
            if (format == Wordprocessing.NumberFormatValues.LowerLetter) return ((char)('a' + (number - 1) % 26)).ToString();
            return number.ToString();
        }

        /// <summary>
        /// Greedy subtraction over value-symbol pairs: 1994 gives M, CM, XC, IV, so "MCMXCIV". Zero
        /// gives an empty string.
        /// </summary>
        private string ToRoman(int number)
        {
            var numerals = new[]
            {
                new { Value = 1000, Symbol = "M"}, new { Value = 900, Symbol = "CM"},
                new { Value = 500, Symbol = "D"}, new { Value = 400, Symbol = "CD"},
                new { Value = 100, Symbol = "C"}, new { Value = 90, Symbol = "XC"},
                new { Value = 50, Symbol = "L"}, new { Value = 40, Symbol = "XL"},
                new { Value = 10, Symbol = "X"}, new { Value = 9, Symbol = "IX"},
                new { Value = 5, Symbol = "V"}, new { Value = 4, Symbol = "IV"},
                new { Value = 1, Symbol = "I"}
            };
            string result = "";
            foreach (var num in numerals)
            {
                while (number >= num.Value) { result += num.Symbol; number -= num.Value; }
            }
            return result;
        }

        // ---------- image helper ----------
        private double ProcessImage(Drawing.Blip blip, WordprocessingDocument wordDoc, ref PdfPage page, ref XGraphics gfx, ref double yPosition)
        {
            // Draws one picture flush with the left margin and returns the y below it plus 10. Any
            // failure while reading, decoding or sizing it is swallowed and y is returned
            // unchanged, so the picture is simply omitted.
            if (blip == null || blip.Embed == null) return yPosition;
            try
            {
                var imagePart = wordDoc.MainDocumentPart?.GetPartById(blip.Embed.Value) as ImagePart;
                if (imagePart == null) return yPosition;
                using (var imageStream = imagePart.GetStream())
                using (var image = System.Drawing.Image.FromStream(imageStream))
                using (var ms = new MemoryStream())
                {
                    image.Save(ms, image.RawFormat);
                    ms.Position = 0;
                    var pdfImage = XImage.FromStream(ms);
                    double imgAspect = (double)pdfImage.PixelWidth / pdfImage.PixelHeight;
                    // Default size is the page width less 100 (both 50-point margins), with height
                    // from the pixel aspect ratio.
                    double imgDrawWidth = page.Width.Point - 100.0;
                    double imgDrawHeight = imgDrawWidth / imgAspect;


                    // 1) Try inline <wp:inline> or anchored <wp:anchor> size
                    var drawing = blip.Ancestors<Wordprocessing.Drawing>().FirstOrDefault();
                    Drawing.Wordprocessing.Extent extent = null;

                    if (drawing != null)
                    {
                        var inline = drawing.Descendants<Drawing.Wordprocessing.Inline>().FirstOrDefault();
                        if (inline != null) extent = inline.Extent;
                        else
                        {
                            var anchor = drawing.Descendants<Drawing.Wordprocessing.Anchor>().FirstOrDefault();
                            if (anchor != null) extent = anchor.Extent;
                        }
                    }


                    // 2) If we found an OOXML extent (EMU), convert to points and clamp
                    if (extent != null && extent.Cx != null && extent.Cy != null)
                    {
                        // EMU -> Points (1pt = 914400/72 = 12700 EMU)
                        double cxEmu = extent.Cx.Value;
                        double cyEmu = extent.Cy.Value;
                        // EMUs become points at 914400 per inch and 72 points per inch: cx 1905000
                        // gives 150 points.
                        imgDrawWidth  = cxEmu * 72.0 / 914400.0;
                        imgDrawHeight = cyEmu * 72.0 / 914400.0;

                        double maxW = page.Width.Point  - 100.0;
                        double maxH = page.Height.Point - 100.0;
                        // Width is clamped first, scaling height with it, then height is clamped:
                        // 600 by 300 on a 595-point page becomes 495 by 247.5.
                        if (imgDrawWidth  > maxW) { imgDrawHeight *= (maxW / imgDrawWidth);  imgDrawWidth  = maxW; }
                        if (imgDrawHeight > maxH) { imgDrawWidth  *= (maxH / imgDrawHeight); imgDrawHeight = maxH; }
                    }
                    else
                    {
                        // 3) Legacy VML fallback via style width/height (pt/px)
                        var imageData = blip.Ancestors<DocumentFormat.OpenXml.Vml.ImageData>().FirstOrDefault();
                        // Without an extent, a VML shape's style gives the size; "width:150pt" is
                        // taken as is, and "200px" becomes 150 points at 72/96.
                        var vmlShape = imageData?.Parent as DocumentFormat.OpenXml.Vml.Shape;
                        if (vmlShape != null)
                        {
                            string style = vmlShape.Style?.Value ?? string.Empty;
                            double viaStyleWidth = 0, viaStyleHeight = 0;
                            foreach (var part in style.Split(';'))
                            {
                                var kv = part.Trim().ToLower();
                                if (kv.StartsWith("width"))
                                {
                                    var valStr = part.Split(':')[1].Trim();
                                    if (valStr.EndsWith("pt")) viaStyleWidth  = double.Parse(valStr.Replace("pt",""));
                                    else if (valStr.EndsWith("px")) viaStyleWidth = double.Parse(valStr.Replace("px","")) * 72.0/96.0;
                                }
                                else if (kv.StartsWith("height"))
                                {
                                    var valStr = part.Split(':')[1].Trim();
                                    if (valStr.EndsWith("pt")) viaStyleHeight = double.Parse(valStr.Replace("pt",""));
                                    else if (valStr.EndsWith("px")) viaStyleHeight = double.Parse(valStr.Replace("px","")) * 72.0/96.0;
                                }
                            }
                            // Both dimensions must be positive for the style size to be used;
                            // otherwise full content width with the image's own aspect ratio.
                            if (viaStyleWidth > 0 && viaStyleHeight > 0)
                            {
                                imgDrawWidth = viaStyleWidth;
                                imgDrawHeight = viaStyleHeight;
                            }
                            else
                            {
                                imgDrawWidth = page.Width.Point - 100.0;
                                imgDrawHeight = imgDrawWidth / imgAspect;
                            }
                        }
                    }

                    // Paginate if needed and draw
                    if (yPosition + imgDrawHeight + 10 > page.Height.Point - DefaultMargin)
                    {
                        // The new page is added through the page's owning document, and the
                        // graphics object is replaced for the caller.
                        page = page.Owner.AddPage();
                        gfx = XGraphics.FromPdfPage(page);
                        yPosition = DefaultMargin;
                    }


                    // Width and height are truncated to whole points for drawing, while the
                    // advance below uses the exact height.
                    gfx.DrawImage(pdfImage,
                                  XUnit.FromPoint(DefaultMargin),
                                  XUnit.FromPoint(yPosition),
                                  XUnit.FromPoint((int)imgDrawWidth),
                                  XUnit.FromPoint((int)imgDrawHeight));
                    yPosition += imgDrawHeight + 10;
                }
            }
            catch { }

            return yPosition;
        }

        private Dictionary<int, Dictionary<int, NumberingLevelInfo>> GetNumberingDefinitions(WordprocessingDocument wordDoc)
        {
            // Builds numId, then level index, then level details, by following each w:num element
            // to its abstract definitions.
            var definitions = new Dictionary<int, Dictionary<int, NumberingLevelInfo>>();
            var numPart = wordDoc.MainDocumentPart?.NumberingDefinitionsPart;

            if (numPart?.Numbering != null)
            {
                foreach (var numInstance in numPart.Numbering.Elements<Wordprocessing.NumberingInstance>())
                {
                    int? numId = numInstance.NumberID?.Value;
                    if (!numId.HasValue) continue;

                    // A repeated numId replaces the earlier entry; only AbstractNumId descendants
                    // of the num element are followed.
                    definitions[numId.Value] = new Dictionary<int, NumberingLevelInfo>();
                    foreach (var abstractNumId in numInstance.Descendants<Wordprocessing.AbstractNumId>())
                    {
                        var abstractNumIdVal = abstractNumId?.Val;
                        if (abstractNumIdVal == null) continue;

                        var abstractNum = numPart.Numbering.Elements<Wordprocessing.AbstractNum>().FirstOrDefault(an => an.AbstractNumberId?.Value == abstractNumIdVal.Value);
                        if (abstractNum != null)
                        {
                            foreach (var lvl in abstractNum.Elements<Wordprocessing.Level>())
                            {
                                var lvlIndex = lvl.LevelIndex?.Value;
                                if (!lvlIndex.HasValue) continue;
                                var pPr = lvl.GetFirstChild<Wordprocessing.ParagraphProperties>();
                                // The level's left indent in twips becomes Indent in whole points,
                                // defaulting to 0.
                                string indentStr = pPr?.Indentation?.Left?.Value ?? "0";

                                var info = new NumberingLevelInfo
                                {
                                    LevelTextFormat = lvl.LevelText?.Val ?? "%1",
                                    NumberFormat = lvl.NumberingFormat?.Val ?? Wordprocessing.NumberFormatValues.Decimal,
                                    Indent = ParseTwipsToPoints(indentStr),
                                    StartNumber = (int)(lvl.StartNumberingValue?.Val ?? 1)
                                };
                                // capture bullet symbol styling from the numbering symbol rPr (if any)
                                var sym = lvl.NumberingSymbolRunProperties;
                                if (sym != null)
                                {
                                    var rf = sym.RunFonts;
                                    if (rf != null)
                                    {
                                        // Symbol styling comes from the level's run properties;
                                        // without them the symbol fields keep their defaults.
                                        info.SymbolFontFamily = rf.Ascii?.Value ?? rf.HighAnsi?.Value ?? info.SymbolFontFamily;
                                    }
                                    if (sym.FontSize != null && double.TryParse(sym.FontSize.Val, out double hps))
                                    {
                                        info.SymbolFontSizePt = hps / 2.0; // half-points -> points
                                    }
                                    if (sym.Color != null)
                                    {
                                        // Both a hex and a theme colour may be stored; the
                                        // renderer prefers the hex.
                                        if (!string.IsNullOrEmpty(sym.Color.Val)) info.SymbolColorHex = sym.Color.Val;
                                        if (sym.Color.ThemeColor != null) info.SymbolThemeColor = sym.Color.ThemeColor.Value;
                                    }
                                    info.SymbolBold = sym.Bold != null || sym.BoldComplexScript != null;
                                    info.SymbolItalic = sym.Italic != null || sym.ItalicComplexScript != null;
                                }
                                // A level index repeated in a later abstract definition replaces
                                // the earlier one.
                                definitions[numId.Value][lvlIndex.Value] = info;
                            }
                        }
                    }
                }
            }
            return definitions;
        }

        /// <summary>
        /// Returns null for null, blank or a value FromHtml rejects, so callers skip drawing a
        /// fill.
        /// </summary>
        private static XSolidBrush BrushFromWordHex(string hex)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(hex)) return null;
                if (!hex.StartsWith("#")) hex = "#" + hex;
                var c = System.Drawing.ColorTranslator.FromHtml(hex);
                return new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B));
            }
            catch { return null; }
        }

        private static XSolidBrush BrushFromHighlight(Wordprocessing.HighlightColorValues? val)
        {
            if (val == null) return null;
            // Each named highlight maps to a fixed tint; any value not listed takes the same tint
            // as Yellow.
            switch (val.Value)
            {
                case Wordprocessing.HighlightColorValues.Yellow: return BrushFromWordHex("#fff59d");
                case Wordprocessing.HighlightColorValues.Green: return BrushFromWordHex("#c8e6c9");
                case Wordprocessing.HighlightColorValues.Cyan: return BrushFromWordHex("#b2ebf2");
                case Wordprocessing.HighlightColorValues.Magenta: return BrushFromWordHex("#f8bbd0");
                case Wordprocessing.HighlightColorValues.Blue: return BrushFromWordHex("#bbdefb");
                case Wordprocessing.HighlightColorValues.Red: return BrushFromWordHex("#ffcdd2");
                case Wordprocessing.HighlightColorValues.DarkBlue: return BrushFromWordHex("#90caf9");
                case Wordprocessing.HighlightColorValues.DarkRed: return BrushFromWordHex("#ef9a9a");
                case Wordprocessing.HighlightColorValues.DarkYellow: return BrushFromWordHex("#ffe082");
                case Wordprocessing.HighlightColorValues.DarkGreen: return BrushFromWordHex("#a5d6a7");
                case Wordprocessing.HighlightColorValues.DarkCyan: return BrushFromWordHex("#80deea");
                case Wordprocessing.HighlightColorValues.DarkMagenta: return BrushFromWordHex("#f48fb1");
                case Wordprocessing.HighlightColorValues.DarkGray: return BrushFromWordHex("#e0e0e0");
                case Wordprocessing.HighlightColorValues.LightGray: return BrushFromWordHex("#eeeeee");
                default: return BrushFromWordHex("#fff59d");
            }
        }

        /// <summary>
        /// Builds a border pen: width is the border size in eighths of a point with a 0.25 floor,
        /// so sz 4 gives 0.5 and sz 1 gives 0.25; without a size it is 1. An empty or "auto" colour
        /// falls back to the theme colour, then black, and a hex FromHtml rejects makes it return
        /// null.
        /// </summary>
        private static XPen PenFromBorder(string colorHex, DocumentFormat.OpenXml.UInt32Value size, Wordprocessing.ThemeColorValues? themeColor)
        {
            try
            {
                double thickness = 1.0;
                if (size != null && size.HasValue) thickness = Math.Max(0.25, size.Value / 8.0);
                XColor c;
                if (!string.IsNullOrWhiteSpace(colorHex) && !colorHex.Equals("auto", StringComparison.OrdinalIgnoreCase))
                {
                    string hex = colorHex;
                    if (!hex.StartsWith("#")) hex = "#" + hex;
                    var drawColor = System.Drawing.ColorTranslator.FromHtml(hex);
                    c = XColor.FromArgb(drawColor.A, drawColor.R, drawColor.G, drawColor.B);
                }
                else if (themeColor != null)
                {
                    switch (themeColor.Value)
                    {
                        case Wordprocessing.ThemeColorValues.Accent1: c = XColors.DarkBlue; break;
                        case Wordprocessing.ThemeColorValues.Accent2: c = XColors.DarkGreen; break;
                        case Wordprocessing.ThemeColorValues.Accent3: c = XColors.DarkRed; break;
                        case Wordprocessing.ThemeColorValues.Accent4: c = XColors.DarkOrange; break;
                        case Wordprocessing.ThemeColorValues.Accent5: c = XColors.DarkViolet; break;
                        case Wordprocessing.ThemeColorValues.Accent6: c = XColors.DarkCyan; break;
                        case Wordprocessing.ThemeColorValues.Text1: c = XColors.Black; break;
                        case Wordprocessing.ThemeColorValues.Text2: c = XColors.Gray; break;
                        case Wordprocessing.ThemeColorValues.Background1: c = XColors.Black; break;
                        case Wordprocessing.ThemeColorValues.Background2: c = XColors.Gray; break;
                        default: c = XColors.Black; break;
                    }
                }
                else
                {
                    c = XColors.Black;
                }
                return new XPen(c, thickness);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ascent and descent are fixed fractions of the em size, not font metrics: a 12-point font
        /// gives 9.6 and 2.4.
        /// </summary>
        private static double ApproxAscent(PdfSharp.Drawing.XFont font) => font.Size * 0.8;
        private static double ApproxDescent(PdfSharp.Drawing.XFont font) => font.Size * 0.2;

        /// <summary>
        /// Lays out one table cell into lines without drawing. Every run is set in Arial at its own
        /// size, bold and italic; only direct hex colours, shading and highlight are read. Each
        /// paragraph starts a new line carrying its own alignment.
        /// </summary>
        private CellLayout LayoutCell(Wordprocessing.TableCell cell, double maxWidth, XGraphics gfx,
                                      XFont regularFont, XFont boldFont, XFont italicFont, XFont boldItalicFont)
        {
            CellLayout layout = new CellLayout();
            var pAlign = Wordprocessing.JustificationValues.Left;
            // Replaced at the start of every paragraph; it only matters for a cell that has no
            // paragraphs.
            var currentLine = new Line { Width = 0, Height = 0, Align = pAlign };

            foreach (var para in cell.Elements<Wordprocessing.Paragraph>())
            {
                // Only the paragraph's direct justification is read; style justification is not
                // used inside cells.
                pAlign = para.ParagraphProperties?.Justification?.Val?.Value ?? Wordprocessing.JustificationValues.Left;
                currentLine = new Line { Width = 0, Height = 0, Align = pAlign };

                foreach (var run in para.Elements<Wordprocessing.Run>())
                {
                    if (run.Elements<Wordprocessing.Break>().Any())
                    {
                        // A break ends the current line before the run's text; a break on an empty
                        // line adds no line.
                        FinishLine(ref layout, ref currentLine);
                    }

                    if (run.Elements<Wordprocessing.TabChar>().Any())
                    {
                        // A tab becomes one four-space segment in the regular font, once per run
                        // that has tabs, however many it holds.
                        var seg = new TextSeg { Text = "    ", Font = regularFont };
                        var m = gfx.MeasureString(seg.Text, seg.Font);
                        seg.Width = m.Width; seg.Height = m.Height; seg.Ascent = ApproxAscent(seg.Font); seg.Descent = ApproxDescent(seg.Font);
                        // A segment wraps only when the line already has content, so each line
                        // holds at least one segment even if it is wider than the cell.
                        if (currentLine.Width + seg.Width > maxWidth && currentLine.Segments.Count > 0) FinishLine(ref layout, ref currentLine);
                        currentLine.Segments.Add(seg); currentLine.Width += seg.Width;
                    }

                    string runText = run.GetFirstChild<Wordprocessing.Text>()?.Text;
                    if (string.IsNullOrEmpty(runText)) continue;

                    var rp = run.RunProperties;
                    bool isBold = rp?.Bold != null || rp?.BoldComplexScript != null;
                    bool isItalic = rp?.Italic != null || rp?.ItalicComplexScript != null;
                    bool isUnderline = rp?.Underline != null;
                    bool isStrike = rp?.Strike != null;

                    double size = 12.0;
                    if (rp?.FontSize != null && double.TryParse(rp.FontSize.Val, out double sz)) size = sz / 2.0;

                    XFont runFont = new XFont("Arial", size, XFontStyleEx.Regular);
                    if (isBold && isItalic) runFont = new XFont("Arial", size, XFontStyleEx.BoldItalic);
                    else if (isBold) runFont = new XFont("Arial", size, XFontStyleEx.Bold);
                    else if (isItalic) runFont = new XFont("Arial", size, XFontStyleEx.Italic);

                    XBrush brush = XBrushes.Black;
                    if (rp?.Color != null && !string.IsNullOrEmpty(rp.Color.Val))
                    {
                        // An unparsable colour is caught and leaves black.
                        try { string hex = rp.Color.Val; if (!hex.StartsWith("#")) hex = "#" + hex;
                              var c = System.Drawing.ColorTranslator.FromHtml(hex);
                              brush = new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B)); } catch { }
                    }

                    XSolidBrush shading = null;
                    if (rp != null)
                    {
                        var fill = rp.Shading?.Fill?.Value; if (!string.IsNullOrWhiteSpace(fill)) shading = BrushFromWordHex(fill);
                        else if (rp.Highlight != null) shading = BrushFromHighlight(rp.Highlight.Val);
                    }

                    string[] words = runText.Split(' ');
                    for (int i = 0; i < words.Length; i++)
                    {
                        // Same single-space split as paragraphs: every word but the last keeps one
                        // trailing space.
                        string w = words[i] + (i < words.Length - 1 ? " " : "");
                        var seg = new TextSeg { Text = w, Font = runFont, Brush = brush, Underline = isUnderline, Strike = isStrike, Highlight = shading };
                        var m = gfx.MeasureString(seg.Text, seg.Font);
                        seg.Width = m.Width; seg.Height = m.Height; seg.Ascent = ApproxAscent(seg.Font); seg.Descent = ApproxDescent(seg.Font);

                        if (currentLine.Width + seg.Width > maxWidth && currentLine.Segments.Count > 0) FinishLine(ref layout, ref currentLine);
                        currentLine.Segments.Add(seg);
                        currentLine.Width += seg.Width;
                    }
                }

                // Closes the paragraph's last line; an empty paragraph adds nothing.
                FinishLine(ref layout, ref currentLine);
            }

            // A cell with no text still gets one blank line, 12 * 1.3 = 15.6 points tall for a
            // 12-point regular font.
            if (layout.Lines.Count == 0)
            {
                var empty = new Line { Height = regularFont.Height, Width = 0, Align = Wordprocessing.JustificationValues.Left };
                empty.Ascent = ApproxAscent(regularFont); empty.Descent = ApproxDescent(regularFont);
                layout.Lines.Add(empty);
                layout.TotalHeight = empty.Height * DefaultLineSpacingFactor;
            }
            return layout;
        }

        /// <summary>
        /// Moves a finished line into the layout and starts a new one with the same alignment. Line
        /// height is the largest ascent plus the largest descent, which for one font size equals
        /// that size: a 12-point line adds 15.6 to TotalHeight.
        /// </summary>
        private static void FinishLine(ref CellLayout layout, ref Line currentLine)
        {
            if (currentLine.Segments.Count == 0) return;
            currentLine.Ascent = currentLine.Segments.Max(s => s.Ascent);
            currentLine.Descent = currentLine.Segments.Max(s => s.Descent);
            currentLine.Height = currentLine.Ascent + currentLine.Descent;
            layout.Lines.Add(currentLine);
            layout.TotalHeight += currentLine.Height * DefaultLineSpacingFactor;
            // The finished line object stays in the layout and the caller's reference is replaced,
            // so later segments go to the new line.
            currentLine = new Line { Align = currentLine.Align };
        }

        /// <summary>
        /// Draws a table row by row at equal column widths across the content width. Each row is
        /// laid out first to find its height, moved to a new page if it would pass the bottom
        /// margin, then drawn cell by cell.
        /// </summary>
        private double ProcessTable(Wordprocessing.Table table, PdfDocument pdfDocument,
                            ref PdfPage page, ref XGraphics gfx, ref XTextFormatter textFormatter,
                            double yPosition, XFont regularFont, XFont boldFont, XFont italicFont, XFont boldItalicFont)
        {
            var rows = table.Elements<Wordprocessing.TableRow>().ToList();
            // A table with no rows adds no height, not even the gap below.
            if (!rows.Any()) return yPosition;

            double pageContentWidth = page.Width.Point - (2 * DefaultMargin);

            foreach (var row in rows)
            {
                var cells = row.Elements<Wordprocessing.TableCell>().ToList();
                int cellCount = cells.Count;
                // A row without cells is skipped and takes no height.
                if (cellCount == 0) continue;

                // Columns split the content width evenly, ignoring the table's grid: on a
                // 595-point page three cells are 165 wide with 153 usable after padding.
                double cellWidth = pageContentWidth / cellCount;
                var layouts = new List<CellLayout>(cellCount);
                double rowHeight = 0;

                foreach (var cell in cells)
                {
                    double usableWidth = Math.Max(1, cellWidth - (2 * CellPadding));
                    var cellLayout = LayoutCell(cell, usableWidth, gfx, regularFont, boldFont, italicFont, boldItalicFont);
                    double cellRequiredHeight = cellLayout.TotalHeight + (2 * CellPadding);
                    // The row is as tall as its tallest cell's lines plus top and bottom padding.
                    rowHeight = Math.Max(rowHeight, cellRequiredHeight);
                    layouts.Add(cellLayout);
                }

                // A row that does not fit moves whole to a new page; a row taller than a page is
                // still drawn from the top margin and extends past the bottom.
                if (yPosition + rowHeight > page.Height.Point - DefaultMargin)
                {
                    page = pdfDocument.AddPage();
                    gfx = XGraphics.FromPdfPage(page);
                    textFormatter = new XTextFormatter(gfx);
                    yPosition = DefaultMargin;
                }
                
                double currentX = DefaultMargin;

                for (int ci = 0; ci < cellCount; ci++)
                {
                    var cell = cells[ci];
                    var layout = layouts[ci];

                    var cellProps = cell.TableCellProperties;

                    if (cellProps?.Shading != null && !string.IsNullOrEmpty(cellProps.Shading.Fill))
                    {
                        var fillBrush = BrushFromWordHex(cellProps.Shading.Fill);
                        if (fillBrush != null)
                        {
                            // The fill is drawn before the black outline so the outline stays
                            // visible.
                            gfx.DrawRectangle(fillBrush, new XRect(currentX, yPosition, cellWidth, rowHeight));
                        }
                    }
                    gfx.DrawRectangle(XPens.Black, new XRect(currentX, yPosition, cellWidth, rowHeight));

                    double contentLeft = currentX + CellPadding;
                    double contentTop = yPosition + CellPadding;
                    double contentWidth = Math.Max(1, cellWidth - (2 * CellPadding));
                    double contentHeight = Math.Max(1, rowHeight - (2 * CellPadding));

                    var vAlign = cellProps?.TableCellVerticalAlignment?.Val?.Value ?? Wordprocessing.TableVerticalAlignmentValues.Top;
                    double drawY = contentTop;
                    // Vertical alignment offsets the text block inside the padded area: a
                    // 15.6-point block in a 40-point area starts 12.2 lower when centred.
                    if (vAlign == Wordprocessing.TableVerticalAlignmentValues.Center)
                        drawY = contentTop + Math.Max(0, (contentHeight - layout.TotalHeight) / 2.0);
                    else if (vAlign == Wordprocessing.TableVerticalAlignmentValues.Bottom)
                        drawY = contentTop + Math.Max(0, contentHeight - layout.TotalHeight);

                    double penY = drawY;

                    foreach (var line in layout.Lines)
                    {
                        double penX = contentLeft;
                        // Each line is aligned by its own paragraph's justification within the
                        // content width.
                        if (line.Align == Wordprocessing.JustificationValues.Center)
                            penX = contentLeft + Math.Max(0, (contentWidth - line.Width) / 2.0);
                        else if (line.Align == Wordprocessing.JustificationValues.Right)
                            penX = contentLeft + Math.Max(0, contentWidth - line.Width);

                        // Lines are placed by the tallest ascent in the line so mixed sizes share
                        // one baseline.
                        double baselineCell = penY + line.Ascent;

                        foreach (var seg in line.Segments)
                        {
                            if (seg.Highlight != null)
                            {
                                double hlHeight = seg.Ascent + seg.Descent;
                                // The highlight box spans the segment's approximate ascent plus
                                // descent around the baseline.
                                gfx.DrawRectangle(seg.Highlight, new XRect(penX, baselineCell - seg.Ascent, seg.Width, hlHeight));
                            }

                            gfx.DrawString(seg.Text, seg.Font, seg.Brush, new XPoint(penX, baselineCell));

                            if (seg.Underline)
                            {
                                double uY = baselineCell + 1;
                                gfx.DrawLine(XPens.Black, penX, uY, penX + seg.Width, uY);
                            }

                            if (seg.Strike)
                            {
                                // Strike-through sits 30% of the ascent above the baseline;
                                // underline 1 point below it.
                                double sY = baselineCell - (seg.Ascent * 0.3);
                                gfx.DrawLine(XPens.Black, penX, sY, penX + seg.Width, sY);
                            }

                            penX += seg.Width;
                        }

                        // Lines advance by height times the spacing factor, matching how
                        // TotalHeight was summed.
                        penY += line.Height * DefaultLineSpacingFactor;
                    }

                    currentX += cellWidth;
                }

                yPosition += rowHeight;
            }

            // A 10-point gap follows every table.
            return yPosition + 10;
        }

        /// <summary>
        /// Details of one numbering level. Indent is in whole points; StartNumber seeds the level's
        /// counter; the Symbol fields stay null or false unless the level defines run properties.
        /// </summary>
        public class NumberingLevelInfo
        {
            public string SymbolFontFamily { get; set; }
            public double? SymbolFontSizePt { get; set; }
            public string SymbolColorHex { get; set; }
            public bool SymbolBold { get; set; }
            public bool SymbolItalic { get; set; }
            public Wordprocessing.ThemeColorValues? SymbolThemeColor { get; set; }
            public string LevelTextFormat { get; set; } = "%1";
            /// <summary>
            /// Bullet is the default format, but levels read from a document default to decimal
            /// when they name no format.
            /// </summary>
            public Wordprocessing.NumberFormatValues NumberFormat { get; set; } = Wordprocessing.NumberFormatValues.Bullet;
            public int Indent { get; set; } = 0;
            public int StartNumber { get; set; } = 1;
        }

        /// <summary>
        /// One measured piece of cell text, usually a word with its trailing space, carrying the
        /// formatting used to draw it.
        /// </summary>
        public class TextSeg
        {
            public XFont Font { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public bool Underline { get; set; }
            public bool Strike { get; set; }
            public XSolidBrush Highlight { get; set; }
            /// <summary>
            /// Ascent and Descent come from ApproxAscent and ApproxDescent, not from font metrics.
            /// </summary>
            public double Ascent { get; set; }
            public double Descent { get; set; }
            public double YOffset { get; set; }
            public string Text { get; set; } = "";
            public XBrush Brush { get; set; } = XBrushes.Black;
        }

        /// <summary>
        /// A laid-out line in a cell; Width is the sum of its segment widths, used for centring and
        /// right alignment.
        /// </summary>
        public class Line
        {
            public double Width { get; set; }
            public double Height { get; set; }
            public double Ascent { get; set; }
            public double Descent { get; set; }
            public List<TextSeg> Segments { get; } = new List<TextSeg>();
            public Wordprocessing.JustificationValues Align { get; set; } = Wordprocessing.JustificationValues.Left;
        }

        /// <summary>
        /// TotalHeight is the sum of every line's height times the spacing factor, excluding cell
        /// padding.
        /// </summary>
        public class CellLayout
        {
            public double TotalHeight { get; set; }
            public List<Line> Lines { get; } = new List<Line>();
        }
    }
}

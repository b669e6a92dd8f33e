/*
 * Draws a table region onto the virtual canvas through a shared MathRenderer: a white background,
 * an optional gray header band, grid lines, then each cell's text, all between BeginRegion and
 * EndRegion. Cell text is passed through the optional evaluator's interpolation, parsed as
 * markdown, and then scanned so that "_word" sequences and Unicode superscript digits become
 * inline subscript and superscript runs. Each cell's lines are measured first with MeasureRun and
 * then drawn with RenderRun, which returns each run's advance width so runs are laid out left to
 * right. Both methods use the same size factors for each style, so measured widths match drawn
 * advances. After drawing, the region's width and height are overwritten from the table settings.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using PelviZo.Core.Document;
using PelviZo.Core.Formula;
using PelviZo.Core.Math.Elements;

namespace PelviZo.Canvas.Rendering;

/// <summary>
/// Renders a table region within the virtual canvas using MathRenderer primitives.
/// </summary>
public class TableRenderer
{
    private readonly MathRenderer _mathRenderer;
    /// <summary>
    /// When this is null, cell text is drawn exactly as stored, with no interpolation.
    /// </summary>
    private Evaluator? _evaluator;

    public TableRenderer(MathRenderer mathRenderer, Evaluator? evaluator = null)
    {
        _mathRenderer = mathRenderer;
        _evaluator = evaluator;
    }

    /// <summary>
    /// Renders a table region at its computed position in the virtual canvas.
    /// </summary>
    public void RenderTable(Region region)
    {
        // Regions without table settings return before BeginRegion, so nothing is drawn and the
        // region's size is left unchanged.
        if (region.TableSettings == null) return;

        var ts = region.TableSettings;
        float tableX = (float)region.X;
        float tableZ = (float)region.Y; // virtual canvas maps Y → Z

        var lineColor = MathColor.Black;
        float lineThickness = (float)ts.GridLineThickness;

        // Every draw call for the table sits between this call and EndRegion: background, header
        // band, grid lines, then cell text, in that order.
        _mathRenderer.BeginRegion(region.Id);

        // Background fill
        _mathRenderer.RenderBackground(tableX, tableZ, (float)ts.TotalWidth, (float)ts.TotalHeight,
            1f, 1f, 1f, 1f); // white background

        // Header row shading
        if (ts.HasHeaderRow && ts.RowCount > 0 && ts.RowHeights.Count > 0)
        {
            // The band is as tall as the first row. The RowHeights.Count check above keeps this
            // index from throwing when the heights list is empty.
            _mathRenderer.RenderBackground(tableX, tableZ, (float)ts.TotalWidth,
                (float)ts.RowHeights[0], 0.93f, 0.93f, 0.93f, 1f); // light gray header
        }

        // Grid lines
        RenderGridLines(ts, tableX, tableZ, lineColor, lineThickness);

        // Cell text
        RenderCellTexts(ts, tableX, tableZ);

        _mathRenderer.EndRegion();

        // Update region dimensions from table settings
        region.Width = ts.TotalWidth;
        // This runs after drawing, so the region takes the table's totals whatever width and
        // height it had before.
        region.Height = ts.TotalHeight;
    }

    /// <summary>
    /// Both loops use inclusive bounds, so 3 rows give 4 horizontal lines and 2 columns give 3
    /// vertical lines. Each line spans the full TotalWidth or TotalHeight.
    /// </summary>
    private void RenderGridLines(TableSettings ts, float tableX, float tableZ,
        MathColor lineColor, float lineThickness)
    {
        float totalW = (float)ts.TotalWidth;
        float totalH = (float)ts.TotalHeight;

        // Horizontal lines (row boundaries)
        for (int r = 0; r <= ts.RowCount; r++)
        {
            float y = tableZ + (float)ts.GetRowY(r);
            _mathRenderer.DrawLine(
                new Vector2(tableX, y),
                new Vector2(tableX + totalW, y),
                lineThickness, lineColor);
        }

        // Vertical lines (column boundaries)
        for (int c = 0; c <= ts.ColumnCount; c++)
        {
            float x = tableX + (float)ts.GetColumnX(c);
            _mathRenderer.DrawLine(
                new Vector2(x, tableZ),
                new Vector2(x, tableZ + totalH),
                lineThickness, lineColor);
        }
    }

    private void RenderCellTexts(TableSettings ts, float tableX, float tableZ)
    {
        float fontSize = (float)ts.FontSize;
        float padding = (float)ts.CellPadding;
        var textColor = MathColor.Black;

        for (int r = 0; r < ts.RowCount; r++)
        {
            for (int c = 0; c < ts.ColumnCount; c++)
            {
                var cell = ts.GetCell(r, c);
                // Missing or empty cells are skipped before interpolation, so they are neither
                // measured nor drawn.
                if (cell == null || string.IsNullOrEmpty(cell.Text)) continue;

                // Resolve interpolations
                string resolvedText = _evaluator != null
                    ? _evaluator.InterpolateCellText(cell.Text)
                    : cell.Text;

                float cellX = tableX + (float)ts.GetColumnX(c);
                float cellZ = tableZ + (float)ts.GetRowY(r);
                // If the width or height lists are shorter than the column or row counts, fixed
                // fallbacks of 80 and 25 are used for the size. Position still comes from
                // GetColumnX and GetRowY.
                float cellW = c < ts.ColumnWidths.Count ? (float)ts.ColumnWidths[c] : 80f;
                float cellH = r < ts.RowHeights.Count ? (float)ts.RowHeights[r] : 25f;

                // For header cells, Normal runs are promoted to Bold inside MeasureRun and
                // RenderRun, so the header measures and draws bold without changing the parsed
                // runs.
                bool isHeader = ts.HasHeaderRow && r == 0;

                // Parse markdown
                var lines = MarkdownParser.Parse(resolvedText);

                // Post-process: _word → subscript, Unicode superscript characters → superscript
                for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
                    lines[lineIndex] = new MdLine(lines[lineIndex].LineType, PostProcessSubscriptSuperscript(lines[lineIndex].Runs), lines[lineIndex].IndentLevel, lines[lineIndex].NumberText);

                // Measure total text height for vertical alignment
                float totalTextHeight = 0;
                // Every line counts as exactly fontSize tall, whatever sub or superscript runs it
                // holds. With two lines at fontSize 12 in a 30-high cell, the total is 24 and the
                // text starts at cellZ + 3, so it is centered vertically.
                float maxLineWidth = 0;
                foreach (var line in lines)
                {
                    float lineWidth = 0;
                    float lineHeight = fontSize;
                    foreach (var run in line.Runs)
                    {
                        lineWidth += MeasureRun(run, fontSize, isHeader);
                    }
                    if (lineWidth > maxLineWidth) maxLineWidth = lineWidth;
                    totalTextHeight += lineHeight;
                }

                // Horizontal alignment
                float startX;
                // For a 100-wide cell, 40-wide text and padding 4: Center starts at cellX + 30,
                // ignoring padding; Right starts at cellX + 56; any other alignment starts at
                // cellX + 4.
                switch (cell.HorizontalAlignment)
                {
                    case CellAlignment.Center:
                        startX = cellX + (cellW - maxLineWidth) / 2f;
                        break;
                    case CellAlignment.Right:
                        startX = cellX + cellW - padding - maxLineWidth;
                        break;
                    default:
                        startX = cellX + padding;
                        break;
                }

                // Vertical alignment
                float startY = cellZ + (cellH - totalTextHeight) / 2f;

                // Draw each line
                foreach (var line in lines)
                {
                    float curX = startX;
                    foreach (var run in line.Runs)
                    {
                        // RenderRun returns the width it used, which moves the pen to where the
                        // next run starts.
                        curX += RenderRun(run, new Vector2(curX, startY), fontSize, textColor, isHeader);
                    }
                    // Steps down by fontSize, the same per-line height used for totalTextHeight,
                    // so the centering computed above holds.
                    startY += fontSize;
                }
            }
        }
    }

    /// <summary>
    /// Returns only the horizontal advance. Italic, Heading and LatexInline are measured with the
    /// bold measurement, matching how RenderRun draws them.
    /// </summary>
    private float MeasureRun(MdRun run, float fontSize, bool isHeader)
    {
        if (string.IsNullOrEmpty(run.Text)) return 0;

        var style = isHeader && run.Style == MdStyle.Normal ? MdStyle.Bold : run.Style;

        switch (style)
        {
            case MdStyle.Bold:
            case MdStyle.Italic:
            case MdStyle.BoldItalic:
            case MdStyle.Heading:
            case MdStyle.LatexInline:
                return _mathRenderer.MeasureStringLiteralBold(run.Text, fontSize).X;
            case MdStyle.Subscript:
                return _mathRenderer.MeasureStringLiteral(run.Text, fontSize * 0.75f).X;
            case MdStyle.Superscript:
                return _mathRenderer.MeasureStringLiteral(run.Text, fontSize * 0.5f).X;
            case MdStyle.SuperSuperLevel3:
                return _mathRenderer.MeasureStringLiteral(run.Text, fontSize * 0.4f).X;
            case MdStyle.Code:
                return _mathRenderer.MeasureStringLiteral(run.Text, fontSize * 0.9f).X;
            // At fontSize 20, the width is a 1.6 gap plus the text measured at size 13.
            // InlineMathSuper below uses the identical formula.
            case MdStyle.InlineMathSub:
                // 0.08*fs gap + 0.65*fs text width
                return fontSize * 0.08f + _mathRenderer.MeasureStringLiteral(run.Text, fontSize * 0.65f).X;
            case MdStyle.InlineMathSuper:
                // 0.08*fs gap + 0.65*fs text width
                return fontSize * 0.08f + _mathRenderer.MeasureStringLiteral(run.Text, fontSize * 0.65f).X;
            default:
                return _mathRenderer.MeasureStringLiteral(run.Text, fontSize).X;
        }
    }

    /// <summary>
    /// Draws one run at the given pen position and returns its advance width. Every branch measures
    /// with the same size it drew with.
    /// </summary>
    private float RenderRun(MdRun run, Vector2 position, float fontSize, MathColor color, bool isHeader)
    {
        if (string.IsNullOrEmpty(run.Text)) return 0;

        var style = isHeader && run.Style == MdStyle.Normal ? MdStyle.Bold : run.Style;

        switch (style)
        {
            case MdStyle.Bold:
            case MdStyle.Italic:
            case MdStyle.LatexInline:
            case MdStyle.BoldItalic:
            case MdStyle.Heading:
                _mathRenderer.DrawStringLiteralBold(run.Text, position, fontSize, color);
                return _mathRenderer.MeasureStringLiteralBold(run.Text, fontSize).X;

            case MdStyle.Code:
                float codeSize = fontSize * 0.9f;
                _mathRenderer.DrawStringLiteral(run.Text, position, codeSize, color);
                return _mathRenderer.MeasureStringLiteral(run.Text, codeSize).X;

            case MdStyle.Subscript:
            case MdStyle.Superscript:
            case MdStyle.SuperSuperLevel3:
                // The smaller text is pushed down by the part of the line it does not fill. At
                // fontSize 20, a Superscript is drawn at size 10 with offset 10, and a Subscript
                // at size 15 with offset 5.
                float scale = style == MdStyle.SuperSuperLevel3 ? 0.4f :
                              style == MdStyle.Superscript ? 0.5f : 0.75f;
                float ssSize = fontSize * scale;
                float yOffset = fontSize * (1f - scale);
                _mathRenderer.DrawStringLiteral(run.Text, new Vector2(position.X, position.Y + yOffset), ssSize, color);
                return _mathRenderer.MeasureStringLiteral(run.Text, ssSize).X;

            case MdStyle.InlineMathSub:
                // Draw the text smaller and lowered after a small gap
                {
                    float sgap = fontSize * 0.08f;
                    float subSize = fontSize * 0.65f;
                    // At fontSize 20, the text is drawn at size 13, 1.6 to the right and 11 below
                    // the line's top, so it sits low like a subscript.
                    float lowerBy = fontSize * 0.55f;
                    _mathRenderer.DrawStringLiteral(run.Text, new Vector2(position.X + sgap, position.Y + lowerBy), subSize, color);
                    return sgap + _mathRenderer.MeasureStringLiteral(run.Text, subSize).X;
                }

            case MdStyle.InlineMathSuper:
                // Draw the text smaller and raised after a small gap
                {
                    float sgap = fontSize * 0.08f;
                    float superSize = fontSize * 0.65f;
                    // At fontSize 20, the text is drawn at size 13 and 2 above the line's top,
                    // which raises it above the normal text.
                    float raiseBy = fontSize * 0.1f;
                    _mathRenderer.DrawStringLiteral(run.Text, new Vector2(position.X + sgap, position.Y - raiseBy), superSize, color);
                    return sgap + _mathRenderer.MeasureStringLiteral(run.Text, superSize).X;
                }

            case MdStyle.Strikethrough:
                _mathRenderer.DrawStringLiteral(run.Text, position, fontSize, color);
                float strikeWidth = _mathRenderer.MeasureStringLiteral(run.Text, fontSize).X;
                // The strike line sits 0.45 of the font size below the run's top, spans the
                // measured width, and has a fixed thickness of 0.5.
                float lineY = position.Y + fontSize * 0.45f;
                _mathRenderer.DrawLine(
                    new Vector2(position.X, lineY),
                    new Vector2(position.X + strikeWidth, lineY),
                    0.5f, color);
                return strikeWidth;

            default:
                _mathRenderer.DrawStringLiteral(run.Text, position, fontSize, color);
                return _mathRenderer.MeasureStringLiteral(run.Text, fontSize).X;
        }
    }

    /// <summary>
    /// Post-processes normal runs to detect _word (subscript) patterns and Unicode
    /// superscript characters and convert them to the inline math styles.
    /// </summary>
    private static List<MdRun> PostProcessSubscriptSuperscript(List<MdRun> runs)
    {
        // Non-Normal runs and empty runs pass through unchanged. Normal text is split in order, so
        // "10⁻³" becomes Normal "10" then InlineMathSuper "-3".
        var result = new List<MdRun>();
        foreach (var run in runs)
        {
            if (run.Style != MdStyle.Normal || string.IsNullOrEmpty(run.Text))
            {
                result.Add(run);
                continue;
            }

            string text = run.Text;
            var buf = new StringBuilder();
            int i = 0;

            while (i < text.Length)
            {
                // Direct Unicode superscript characters
                if (IsSuperscriptChar(text[i]))
                {
                    // Pending normal text is flushed first so the new run stays in reading order
                    // after it.
                    FlushNormal(buf, result);
                    var sup = new StringBuilder();
                    while (i < text.Length && IsSuperscriptChar(text[i]))
                        sup.Append(DecodeSuperscript(text[i++]));
                    result.Add(new MdRun(sup.ToString(), MdStyle.InlineMathSuper));
                }
                // _word → subscript (only if preceded by text and followed by a letter/digit)
                else if (text[i] == '_' && i > 0 && buf.Length > 0
                    && i + 1 < text.Length
                    && char.IsLetterOrDigit(text[i + 1]))
                {
                    // A subscript needs pending normal text in buf, so "_x" at the start of a run,
                    // or right after a superscript group (which empties buf), stays literal text.
                    // So does "_" followed by a space. The subscript takes letters, digits and
                    // dots: "x_i2 y" gives "x", sub "i2", then normal " y".
                    FlushNormal(buf, result);
                    i++; // skip opening _
                    var sub = new StringBuilder();
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '.'))
                        sub.Append(text[i++]);
                    result.Add(new MdRun(sub.ToString(), MdStyle.InlineMathSub));
                }
                else
                {
                    buf.Append(text[i++]);
                }
            }
            // Writes out any trailing normal text left after the last sub or superscript group.
            FlushNormal(buf, result);
        }
        return result;
    }

    // Flush helper — writes accumulated buf as a Normal MdRun
    private static void FlushNormal(StringBuilder buf, List<MdRun> runs)
    {
        // An empty buffer adds no run. Clearing lets the same builder collect the next stretch of
        // normal text.
        if (buf.Length > 0) { runs.Add(new MdRun(buf.ToString(), MdStyle.Normal)); buf.Clear(); }
    }

    // True if char is a Unicode superscript digit or minus
    private static bool IsSuperscriptChar(char c) =>
        c == '⁰' || c == '¹' || c == '²' || c == '³' || c == '⁴' ||
        c == '⁵' || c == '⁶' || c == '⁷' || c == '⁸' || c == '⁹' ||
        c == '⁻';

    // Decode Unicode superscript char to regular char
    private static char DecodeSuperscript(char c)
    {
        // Only called with characters that passed IsSuperscriptChar, so the default branch is not
        // reached from PostProcessSubscriptSuperscript.
        switch (c)
        {
            case '⁰': return '0';
            case '¹': return '1';
            case '²': return '2';
            case '³': return '3';
            case '⁴': return '4';
            case '⁵': return '5';
            case '⁶': return '6';
            case '⁷': return '7';
            case '⁸': return '8';
            case '⁹': return '9';
            case '⁻': return '-';
            default:  return c;
        }
    }
}

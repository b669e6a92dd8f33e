/*
 * Holds a string literal and draws it in one of two ways: as quoted plain text for the
 * single-quote kind, or as Markdown for the double-quote kind. For Markdown, Measure and Render
 * each parse Text with MarkdownParser and walk the lines in the same order. Both use the same font
 * ratio, a 1.3 line height, the indent, the prefix width and the run widths for each line, but
 * rules add height only when measured. Render ends by calling Measure to set Bounds. InsertChar
 * refuses the current quote character, so ToExpression can wrap Text without escapes.
 */
using System;
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>String literal: "hello" or 'abc', with Markdown support in double quotes</summary>
public class MathString : MathAtom
{
    public MathString() { }
    public MathString(string content) { Text = content; }

    public StringQuoteType QuoteType { get; set; }
    /// <summary>
    /// A null Text is treated as empty, so an empty string still yields one empty line.
    /// </summary>
    public string DisplayText => Text;

    /// <summary>Split text into lines for rendering</summary>
    public string[] Lines => (Text ?? "").Split('\n');

    /// <summary>Insert newline at cursor position, returns true if handled</summary>
    public bool InsertNewLine()
    {
        // A null Text is reset to empty so that Insert can run.
        if (Text == null) Text = "";
        // Unlike the base InsertChar, an out-of-range cursor is not clamped here: the call returns
        // false and Text is left unchanged.
        if (CursorPosition >= 0 && CursorPosition <= Text.Length)
        {
            Text = Text.Insert(CursorPosition, "\n");
            CursorPosition++;
            return true;
        }
        return false;
    }

    public override System.Numerics.Vector2 Measure(MathRenderContext context)
    {
        if (QuoteType == StringQuoteType.Single)
        {
            // Without a renderer, each quote falls back to 0.3 of the font size and the text to
            // zero. For example, at font 20 this gives a size of 6+0+6 = 12 wide by 20 high.
            float quoteWidth = context.Renderer?.MeasureStringLiteral("'", context.CurrentFontSize).X ?? context.CurrentFontSize * 0.3f;
            float textWidth = string.IsNullOrEmpty(Text) ? 0 : context.Renderer?.MeasureStringLiteral(Text, context.CurrentFontSize).X ?? 0;
            return new System.Numerics.Vector2(quoteWidth + textWidth + quoteWidth, context.CurrentFontSize);
        }

        // Double quotes: Markdown mode
        if (string.IsNullOrEmpty(Text))
        {
            // An empty Markdown string has no width but keeps one font-size of height, so it still
            // takes up a line.
            return new System.Numerics.Vector2(0, context.CurrentFontSize);
        }

        var lines = MarkdownParser.Parse(Text);
        float maxWidth = 0;
        float totalHeight = 0;

        foreach (var mdLine in lines)
        {
            // Horizontal rules - special handling
            if (mdLine.LineType == MdLineType.HorizontalRule ||
                mdLine.LineType == MdLineType.ThickHorizontalRule)
            {
                // A rule adds 0.8 of the font size in height and no width, even though Render
                // draws it across PageContentWidth.
                totalHeight += context.CurrentFontSize * 0.8f;
                continue;
            }

            float ratio = MarkdownParser.GetFontSizeRatio(mdLine.LineType);
            // The font size is scaled per line type. For example, a ratio of 1.5 at font 20 gives
            // a 30 font and a 39 line height.
            float fontSize = context.CurrentFontSize * ratio;
            float lineHeight = fontSize * 1.3f;

            float lineWidth = MeasureMdLine(mdLine, fontSize, context);
            maxWidth = System.Math.Max(maxWidth, lineWidth);
            totalHeight += lineHeight;
        }

        // The height is never less than one font size, for example when the parser returns no
        // lines.
        if (totalHeight < context.CurrentFontSize)
            totalHeight = context.CurrentFontSize;

        return new System.Numerics.Vector2(maxWidth, totalHeight);
    }

    /// <summary>
    /// Returns the same horizontal advance that Render builds up for the line: the prefix, then the
    /// indent, then each run. An IndentLevel of 2 at font 20 adds 60.
    /// </summary>
    private float MeasureMdLine(MdLine mdLine, float fontSize, MathRenderContext context)
    {
        float lineWidth = 0;

        // Measure prefix (bullet, number, checkbox)
        string prefix = GetLinePrefix(mdLine);
        bool isBullet = (mdLine.LineType == MdLineType.BulletDisc ||
                        mdLine.LineType == MdLineType.BulletCircle ||
                        mdLine.LineType == MdLineType.BulletSquare);
        bool isCheckbox = (mdLine.LineType == MdLineType.CheckboxChecked ||
                          mdLine.LineType == MdLineType.CheckboxUnchecked);
        bool isNumbered = mdLine.LineType == MdLineType.NumberedList;

        // Bullets are measured at half the font size plus a half-font gap, so font 20 gives the
        // bullet width at size 10 plus 10. Without a renderer this adds nothing, and Render draws
        // nothing in that case either.
        if (isBullet && !string.IsNullOrEmpty(prefix) && context.Renderer != null)
        {
            float bulletSize = fontSize * 0.5f;
            float gap = fontSize * 0.5f;
            lineWidth += context.Renderer.MeasureStringLiteral(prefix, bulletSize).X + gap;
        }
        else if (isCheckbox)
        {
            // A checkbox has a fixed width that does not need the renderer. At font 20 that is an
            // 11 box plus an 8 gap, 19 in all.
            float boxSize = fontSize * 0.55f;
            float gap = fontSize * 0.4f;
            lineWidth += boxSize + gap;
        }
        else if (isNumbered && !string.IsNullOrEmpty(prefix) && context.Renderer != null)
        {
            lineWidth += context.Renderer.MeasureStringLiteral(prefix, fontSize).X;
            lineWidth += fontSize * 0.3f; // extra gap after number
        }
        else if (mdLine.LineType == MdLineType.Blockquote)
        {
            // Render draws a bar and a 0.8-font gap instead of the prefix.
            lineWidth += fontSize * 0.8f;
        }
        else if (!string.IsNullOrEmpty(prefix) && context.Renderer != null)
        {
            lineWidth += context.Renderer.MeasureStringLiteral(prefix, fontSize).X;
        }

        // Indent
        lineWidth += mdLine.IndentLevel * fontSize * 1.5f;

        // Measure text runs
        var isHeading = mdLine.LineType == MdLineType.Heading1 ||
                        mdLine.LineType == MdLineType.Heading2 ||
                        mdLine.LineType == MdLineType.Heading3 ||
                        mdLine.LineType == MdLineType.Heading4;

        // Heading runs are measured bold whatever their style, which matches the actualStyle that
        // Render uses for drawing.
        foreach (var run in mdLine.Runs)
        {
            if (isHeading)
            {
                // Headings are always bold
                var boldRun = new MdRun(run.Text, MdStyle.Bold);
                lineWidth += MeasureRun(boldRun, fontSize, context);
            }
            else
            {
                lineWidth += MeasureRun(run, fontSize, context);
            }
        }

        return lineWidth;
    }

    private float MeasureRun(MdRun run, float fontSize, MathRenderContext context)
    {
        // Empty runs add no width, and Render skips them too.
        if (string.IsNullOrEmpty(run.Text) || context.Renderer == null) return 0;

        float width;
        // The size factors match RenderRun: Code 0.9, Small 0.75, Small50 0.5 and Small40 0.4.
        // BoldItalic and the heading styles use the bold face, while Italic and Strikethrough fall
        // to the regular face.
        switch (run.Style)
        {
            case MdStyle.H1:
            case MdStyle.H2:
            case MdStyle.H3:
            case MdStyle.Bold:
            case MdStyle.BoldItalic:
                width = context.Renderer.MeasureStringLiteralBold(run.Text, fontSize).X;
                break;
            case MdStyle.Code:
                width = context.Renderer.MeasureStringLiteral(run.Text, fontSize * 0.9f).X;
                break;
            case MdStyle.Small:
                width = context.Renderer.MeasureStringLiteral(run.Text, fontSize * 0.75f).X;
                break;
            case MdStyle.Small50:
                width = context.Renderer.MeasureStringLiteral(run.Text, fontSize * 0.5f).X;
                break;
            case MdStyle.Small40:
                width = context.Renderer.MeasureStringLiteral(run.Text, fontSize * 0.4f).X;
                break;
            default:
                width = context.Renderer.MeasureStringLiteral(run.Text, fontSize).X;
                break;
        }

        return width;
    }

    /// <summary>
    /// A numbered line gets NumberText plus a space, or "1. " when NumberText is null. A blockquote
    /// gets the parser's quote prefix. Every other type gets the parser's bullet character, chosen
    /// from the line type and indent level.
    /// </summary>
    private static string GetLinePrefix(MdLine mdLine)
    {
        if (mdLine.LineType == MdLineType.NumberedList)
            return (mdLine.NumberText ?? "1.") + " ";
        if (mdLine.LineType == MdLineType.Blockquote)
            return MarkdownParser.GetBlockquotePrefix();
        return MarkdownParser.GetBulletChar(mdLine.LineType, mdLine.IndentLevel);
    }

    public override void Render(MathRenderContext context, System.Numerics.Vector2 position)
    {
        // With no renderer, nothing is drawn and Bounds keeps its previous value.
        if (context.Renderer == null) return;

        if (QuoteType == StringQuoteType.Single)
        {
            var size = Measure(context);
            // In the quoted form, Bounds is set before drawing, from the same widths that the
            // drawing code then advances by.
            Bounds = new RectF(position.X, position.Y, size.X, size.Y);

            MathColor quoteColor = new MathColor(0.47f, 0.7f, 0.47f, 1);
            MathColor textColor = new MathColor(0f, 0.5f, 0f, 1);

            float quoteWidth = context.Renderer.MeasureStringLiteral("'", context.CurrentFontSize).X;
            float x = position.X;

            // The opening quote, the text and the closing quote are drawn side by side, with x
            // advanced by each measured width.
            context.Renderer.DrawStringLiteral("'", new System.Numerics.Vector2(x, position.Y), context.CurrentFontSize, quoteColor);
            x += quoteWidth;

            if (!string.IsNullOrEmpty(Text))
            {
                context.Renderer.DrawStringLiteral(Text, new System.Numerics.Vector2(x, position.Y), context.CurrentFontSize, textColor);
                x += context.Renderer.MeasureStringLiteral(Text, context.CurrentFontSize).X;
            }

            context.Renderer.DrawStringLiteral("'", new System.Numerics.Vector2(x, position.Y), context.CurrentFontSize, quoteColor);
            return;
        }

        // Double quotes: Markdown mode
        if (string.IsNullOrEmpty(Text)) return;

        var lines = MarkdownParser.Parse(Text);
        // The y position advances by each line's height, mirroring the totalHeight sum in Measure.
        float y = position.Y;
        MathColor defaultColor = context.Color;

        foreach (var mdLine in lines)
        {
            // Horizontal rules
            if (mdLine.LineType == MdLineType.HorizontalRule ||
                mdLine.LineType == MdLineType.ThickHorizontalRule)
            {
                // At font 20, a rule takes a 16-high band with the line at y+8. It spans
                // PageContentWidth, or 600 when that width is 0, at a thickness of 3.5 for thick
                // rules and 1.5 for the others.
                float size = context.CurrentFontSize * 0.8f;
                float lineY = y + size * 0.5f;
                float lineWidth = context.PageContentWidth > 0 ? context.PageContentWidth : context.CurrentFontSize * 30;
                bool thick = mdLine.LineType == MdLineType.ThickHorizontalRule;
                var lineColor = new MathColor(0.3f, 0.3f, 0.3f, 1f);
                float lineThickness = thick ? 3.5f : 1.5f;
                context.Renderer.DrawLine(
                    new System.Numerics.Vector2(position.X, lineY),
                    new System.Numerics.Vector2(position.X + lineWidth, lineY),
                    lineThickness, lineColor);
                y += size;
                continue;
            }

            float ratio = MarkdownParser.GetFontSizeRatio(mdLine.LineType);
            float fontSize = context.CurrentFontSize * ratio;
            float lineHeight = fontSize * 1.3f;
            // The x position restarts at position.X for every line. Indent and prefix are added
            // before the runs.
            float x = position.X;

            // Indent
            x += mdLine.IndentLevel * fontSize * 1.5f;

            // Draw vertical line for blockquote
            if (mdLine.LineType == MdLineType.Blockquote)
            {
                // The bar is as tall as the line and 2 thick. The text then starts 0.8 of the font
                // size to its right, and the prefix branches below skip blockquotes, so no prefix
                // text is drawn.
                MathColor lineColor = new MathColor(0.6f, 0.6f, 0.6f, 1);
                context.Renderer.DrawLine(
                    new System.Numerics.Vector2(x, y),
                    new System.Numerics.Vector2(x, y + lineHeight),
                    2f, lineColor);
                x += fontSize * 0.8f;
            }

            string prefix = GetLinePrefix(mdLine);

            // Draw bullet
            bool isBullet = (mdLine.LineType == MdLineType.BulletDisc ||
                                mdLine.LineType == MdLineType.BulletCircle ||
                                mdLine.LineType == MdLineType.BulletSquare);
            bool isCheckbox = (mdLine.LineType == MdLineType.CheckboxChecked ||
                                mdLine.LineType == MdLineType.CheckboxUnchecked);
            bool isNumbered = mdLine.LineType == MdLineType.NumberedList;

            if (isBullet && !string.IsNullOrEmpty(prefix))
            {
                MathColor bulletColor = GetLineColor(mdLine.LineType, defaultColor);
                float bulletSize = fontSize * 0.5f;
                // The bullet is drawn at half size and lowered by 0.2 of the font size. At font 20
                // that is size 10 at y+4, followed by a 10 gap, the same advance that
                // MeasureMdLine counts.
                float bulletOffsetY = fontSize * 0.2f;
                float bulletGap = fontSize * 0.5f;
                context.Renderer.DrawStringLiteral(prefix,
                    new System.Numerics.Vector2(x, y + bulletOffsetY), bulletSize, bulletColor);
                x += context.Renderer.MeasureStringLiteral(prefix, bulletSize).X + bulletGap;
            }
            else if (isCheckbox)
            {
                // Draw checkbox square instead of text
                float boxSize = fontSize * 0.55f;
                // At font 20, the box is 11 wide with its top at y+3.6 and its bottom at y+14.6,
                // so it sits slightly above the middle of the font height.
                float boxY = y + (fontSize - boxSize) * 0.4f;
                float boxLeft = x;
                float boxRight = boxLeft + boxSize;
                float boxBottom = boxY + boxSize;
                MathColor boxColor = new MathColor(0.4f, 0.4f, 0.4f, 1f);
                float boxLineWidth = 1.5f;

                // Draw box outline
                context.Renderer.DrawLine(new System.Numerics.Vector2(boxLeft, boxY), new System.Numerics.Vector2(boxRight, boxY), boxLineWidth, boxColor);
                context.Renderer.DrawLine(new System.Numerics.Vector2(boxRight, boxY), new System.Numerics.Vector2(boxRight, boxBottom), boxLineWidth, boxColor);
                context.Renderer.DrawLine(new System.Numerics.Vector2(boxLeft, boxBottom), new System.Numerics.Vector2(boxRight, boxBottom), boxLineWidth, boxColor);
                context.Renderer.DrawLine(new System.Numerics.Vector2(boxLeft, boxY), new System.Numerics.Vector2(boxLeft, boxBottom), boxLineWidth, boxColor);

                // Draw checkmark for checked items
                if (mdLine.LineType == MdLineType.CheckboxChecked)
                {
                    MathColor checkColor = new MathColor(0f, 0.5f, 0f, 1f);
                    // The checkmark is two strokes inset by 0.2 of the box size. The first runs
                    // from the left side down to a point at 0.38 of the width, and the second runs
                    // from there up to the top-right inset.
                    float checkInset = boxSize * 0.2f;
                    float checkMidX = boxLeft + boxSize * 0.38f;
                    float checkBottomY = boxBottom - checkInset;
                    // Draw checkmark as two line segments
                    context.Renderer.DrawLine(new System.Numerics.Vector2(boxLeft + checkInset, boxY + boxSize * 0.55f), new System.Numerics.Vector2(checkMidX, checkBottomY), 1.5f, checkColor);
                    context.Renderer.DrawLine(new System.Numerics.Vector2(checkMidX, checkBottomY), new System.Numerics.Vector2(boxRight - checkInset, boxY + checkInset), 1.5f, checkColor);
                }

                float afterCheckboxGap = fontSize * 0.4f;
                x += boxSize + afterCheckboxGap;
            }
            else if (isNumbered && !string.IsNullOrEmpty(prefix))
            {
                MathColor numColor = GetLineColor(mdLine.LineType, defaultColor);
                context.Renderer.DrawStringLiteral(prefix, new System.Numerics.Vector2(x, y), fontSize, numColor);
                x += context.Renderer.MeasureStringLiteral(prefix, fontSize).X;
                x += fontSize * 0.3f; // extra gap after number
            }
            else if (!string.IsNullOrEmpty(prefix) && mdLine.LineType != MdLineType.Blockquote)
            {
                MathColor pfxColor = GetLineColor(mdLine.LineType, defaultColor);
                context.Renderer.DrawStringLiteral(prefix, new System.Numerics.Vector2(x, y), fontSize, pfxColor);
                x += context.Renderer.MeasureStringLiteral(prefix, fontSize).X;
            }

            // Draw runs
            var isHeading = mdLine.LineType == MdLineType.Heading1 ||
                           mdLine.LineType == MdLineType.Heading2 ||
                           mdLine.LineType == MdLineType.Heading3 ||
                           mdLine.LineType == MdLineType.Heading4;

            foreach (var run in mdLine.Runs)
            {
                if (string.IsNullOrEmpty(run.Text)) continue;

                MathColor runColor = GetRunColor(run.Style, mdLine.LineType, defaultColor);

                // Only the face is forced bold for headings. The color and the strikethrough check
                // below still use the run's own style.
                MdStyle actualStyle = isHeading ? MdStyle.Bold : run.Style;

                float runWidth = RenderRun(context.Renderer, run.Text, actualStyle,
                    new System.Numerics.Vector2(x, y), fontSize, runColor);

                // Draw strikethrough line
                if (run.Style == MdStyle.Strikethrough)
                {
                    float strikeY = y + fontSize * 0.45f;
                    context.Renderer.DrawLine(
                        new System.Numerics.Vector2(x, strikeY),
                        new System.Numerics.Vector2(x + runWidth, strikeY),
                        1f, runColor);
                }

                x += runWidth;
            }

            // Heading decorations
            if (mdLine.LineType == MdLineType.Heading1)
            {
                // Strong underline for H1
                float underlineY = y + lineHeight - fontSize * 0.15f;
                // The underline runs from position.X to the final x, so it covers the indent, the
                // prefix and all the runs. It sits 0.15 of the font size above the line bottom,
                // with alpha 0.6 and thickness 2 for H1, and alpha 0.4 and thickness 1 for H2.
                MathColor ulColor = new MathColor(context.Color.R, context.Color.G, context.Color.B, 0.6f);
                context.Renderer.DrawLine(
                    new System.Numerics.Vector2(position.X, underlineY),
                    new System.Numerics.Vector2(x, underlineY),
                    2f, ulColor);
            }
            else if (mdLine.LineType == MdLineType.Heading2)
            {
                // Lighter underline for H2
                float underlineY = y + lineHeight - fontSize * 0.15f;
                MathColor ulColor = new MathColor(context.Color.R, context.Color.G, context.Color.B, 0.4f);
                context.Renderer.DrawLine(
                    new System.Numerics.Vector2(position.X, underlineY),
                    new System.Numerics.Vector2(x, underlineY),
                    1f, ulColor);
            }

            y += lineHeight;
        }

        // Measure parses Text again to compute the full box for Bounds.
        var totalSize = Measure(context);
        Bounds = new RectF(position.X, position.Y, totalSize.X, totalSize.Y);
    }

    /// <summary>
    /// Draws a single run and returns its width so the caller can advance x. BoldItalic is drawn
    /// with the bold face.
    /// </summary>
    private float RenderRun(IMathRenderer renderer, string text, MdStyle style,
        System.Numerics.Vector2 position, float fontSize, MathColor color)
    {
        switch (style)
        {
            case MdStyle.H1:
            case MdStyle.H2:
            case MdStyle.H3:
            case MdStyle.Bold:
                renderer.DrawStringLiteralBold(text, position, fontSize, color);
                return renderer.MeasureStringLiteralBold(text, fontSize).X;

            case MdStyle.BoldItalic:
                renderer.DrawStringLiteralBold(text, position, fontSize, color);
                return renderer.MeasureStringLiteralBold(text, fontSize).X;

            case MdStyle.Code:
            {
                float codeFontSize = fontSize * 0.9f;
                renderer.DrawStringLiteral(text, position, codeFontSize, color);
                return renderer.MeasureStringLiteral(text, codeFontSize).X;
            }

            case MdStyle.Small:
            case MdStyle.Small50:
            case MdStyle.Small40:
            {
                float sizeFactor = style == MdStyle.Small40 ? 0.4f :
                                    style == MdStyle.Small50 ? 0.5f : 0.75f;
                // Smaller text is moved down by the amount it shrank. For example, at font 20,
                // Small draws at 15 and 5 lower, and Small40 draws at 8 and 12 lower.
                float verticalCorrection = (1f - sizeFactor) * fontSize;
                float smallFontSize = fontSize * sizeFactor;
                renderer.DrawStringLiteral(text,
                    new System.Numerics.Vector2(position.X, position.Y + verticalCorrection),
                    smallFontSize, color);
                return renderer.MeasureStringLiteral(text, smallFontSize).X;
            }

            case MdStyle.Italic:
            case MdStyle.Strikethrough:
            case MdStyle.Normal:
            default:
                renderer.DrawStringLiteral(text, position, fontSize, color);
                return renderer.MeasureStringLiteral(text, fontSize).X;
        }
    }

    /// <summary>
    /// Gives the color for bullet, number and other prefix text. Any line type not listed keeps the
    /// context color.
    /// </summary>
    private static MathColor GetLineColor(MdLineType lineType, MathColor baseColor)
    {
        switch (lineType)
        {
            case MdLineType.Blockquote:
                return new MathColor(0.4f, 0.4f, 0.4f, 1);
            case MdLineType.CheckboxChecked:
                return new MathColor(0f, 0.5f, 0f, 1);
            case MdLineType.CheckboxUnchecked:
                return MathColor.Gray;
            default:
                return baseColor;
        }
    }

    /// <summary>
    /// The style is applied after the line type, so a Code or Strikethrough run inside a blockquote
    /// takes its style color instead of the blockquote gray.
    /// </summary>
    private static MathColor GetRunColor(MdStyle style, MdLineType lineType, MathColor baseColor)
    {
        // Start with base color adjusted by line type
        MathColor color = baseColor;
        if (lineType == MdLineType.Blockquote)
            color = new MathColor(0.35f, 0.35f, 0.35f, 1); // Dark gray for blockquote text

        // Adjust by run style
        switch (style)
        {
            case MdStyle.Code:
                color = new MathColor(0.6f, 0.2f, 0f, 1); // Brown/orange for code
                break;
            case MdStyle.Strikethrough:
                color = MathColor.Gray; // Gray for strikethrough
                break;
        }

        return color;
    }

    public override string ToExpression()
    {
        // The tokenizer knows no escapes, so the string keeps its own quote kind, which InsertChar
        // keeps out of Text; text holding that quote anyway (e.g. from import) takes the other kind.
        string quote = QuoteType == StringQuoteType.Single ? "'" : "\"";
        if ((Text ?? "").Contains(quote)) quote = quote == "'" ? "\"" : "'";
        // For example, the single-quote kind with Text it's contains a single quote, so it is
        // written wrapped in double quotes.
        return quote + Text + quote;
    }

    /// <summary>
    /// Gives the raw Text, without quotes.
    /// </summary>
    public override string ToDisplayText() => Text;

    public override string ToLatex()
    {
        // Text is placed inside \text{} unchanged, including any Markdown markers and newlines.
        return "\\text{" + Text + "}";
    }

    public override MathElement Clone()
    {
        // The text, cursor and quote kind are copied. The clone gets a new Id and has no Parent.
        return new MathString
        {
            Text = Text,
            CursorPosition = CursorPosition,
            QuoteType = QuoteType
        };
    }

    public override bool InsertChar(char c)
    {
        // Accept any character except the matching quote type
        char matchingQuote = QuoteType == StringQuoteType.Single ? '\'' : '"';
        // For example, in a single-quoted string typing ' returns false and leaves Text unchanged,
        // while " is inserted.
        if (c == matchingQuote) return false;
        return base.InsertChar(c);
    }

    public bool IsEmpty => string.IsNullOrEmpty(Text);
}

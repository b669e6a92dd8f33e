/*
 * Turns a list of drawing shapes into lines of formula text. A first pass gives each distinct
 * style, compared by line colour, line width, fill colour and fill opacity, a variable named s1,
 * s2 and so on; one Style(...) assignment is then written per variable, followed by a blank line.
 * A second pass goes through the shapes in list order and writes one assignment for each line,
 * rectangle, circle, text, arc or arrow, and two for each polygon or polyline. Each of these takes
 * its name from a per-prefix counter and receives its style variable. Offsets are added into the
 * written coordinates, numbers go through F, and other shape types are skipped.
 */
using System.Text;

namespace PelviZo.Core.Drawing
{
    /// <summary>
    /// Shape 列表 → EnScript 公式反向生成器。
    /// 把给定的 shape 及其样式翻译成一组 EnScript 表达式文本，
    /// 每行一个公式。
    /// </summary>
    public static class SvgFormulaGenerator
    {
        /// <summary>
        /// 把 shape 列表生成为公式行列表。
        /// 样式先于几何（去重后再生成，避免重复赋值）。
        /// </summary>
        public static List<string> Generate(List<DrawingShape> shapes)
        {
            var lines = new List<string>();

            // 1. 先为每个去重后的样式生成一行 s<N> := Style(...)
            var styleVars = new Dictionary<string, string>();
            int sCounter = 0;
            foreach (var shape in shapes)
            {
                // Styles are deduplicated by value: shapes whose styles share all four key fields
                // share one variable, numbered in order of first appearance; a style's Name plays
                // no part.
                var key = StyleKey(shape.Style);
                if (!styleVars.ContainsKey(key))
                {
                    sCounter++;
                    styleVars[key] = $"s{sCounter}";
                }
            }

            // Each key is split back into its fields by StyleExpression, so the written Style(...)
            // holds the values exactly as formatted in the key.
            foreach (var (key, _) in styleVars)
            {
                // 通过 styleVars 反查样式变量名，生成 Style(...) 行
                lines.Add($"{styleVars[key]} := {StyleExpression(key)}");
            }

            // The blank separator line appears only when at least one style exists, so an empty
            // shape list yields an empty result.
            if (styleVars.Count > 0)
                lines.Add("");

            // 2. 按 shape 顺序生成几何行
            var counters = new Dictionary<string, int>();

            // Counters are kept per name prefix for the whole call, so each type is numbered on
            // its own: line1, rect1, line2.
            foreach (var shape in shapes)
            {
                // This lookup always finds a key, because the first loop added the key of every
                // shape's style.
                var styleVar = styleVars[StyleKey(shape.Style)];
                var shapeLines = ShapeFormulas(shape, styleVar, counters);
                // Types with no formula yield null and add no lines.
                if (shapeLines != null)
                    lines.AddRange(shapeLines);
            }

            return lines;
        }

        // ==================== 样式 ====================

        private static readonly Dictionary<string, string> HexToName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["#000000"] = "black", ["#FFFFFF"] = "white", ["#FF0000"] = "red",
            ["#00FF00"] = "lime",  ["#0000FF"] = "blue",  ["#FFFF00"] = "yellow",
            ["#00FFFF"] = "cyan",  ["#FF00FF"] = "magenta", ["#808080"] = "gray",
            ["#C0C0C0"] = "silver", ["#800000"] = "maroon", ["#008000"] = "green",
            ["#000080"] = "navy", ["#FFA500"] = "orange", ["#A52A2A"] = "brown",
            ["#FFC0CB"] = "pink", ["#800080"] = "purple",
        };

        /// <summary>
        /// Numbers pass through F, so widths of 1 and 1.001 give the same key, and a null colour
        /// becomes an empty field. Example: red, width 1.5, no fill and opacity 1 give red|1.5||1.
        /// </summary>
        private static string StyleKey(DrawingStyle s) =>
            $"{s.LineColor}|{F(s.LineWidth)}|{s.FillColor}|{F(s.FillOpacity)}";

        /// <summary>
        /// 根据样式 key 反推出 Style(...) 表达式 —— 反查样式变量对应的参数。
        /// </summary>
        private static string StyleExpression(string key)
        {
            // key 格式：LineColor|LineWidth|FillColor|FillOpacity
            var parts = key.Split('|');
            var lineColor = parts[0];
            var lineWidth = parts[1];
            var fillColor = parts[2];
            var fillOpacity = parts[3];

            var sb = new StringBuilder("Style(");
            sb.Append(FormatColor(lineColor));
            sb.Append(',');
            sb.Append(lineWidth);
            // Fill colour and opacity are written only when there is a fill colour: red|1.5||1
            // becomes Style(red,1.5), and red|2|blue|0.5 becomes Style(red,2,blue,0.5).
            if (!string.IsNullOrEmpty(fillColor))
            {
                sb.Append(',');
                sb.Append(FormatColor(fillColor));
                sb.Append(',');
                sb.Append(fillOpacity);
            }
            sb.Append(')');
            return sb.ToString();
        }

        private static string FormatColor(string color)
        {
            // An empty colour, including an empty line colour in the key, is written as black.
            if (string.IsNullOrEmpty(color))
                return "black";
            // The table lookup ignores case, so upper- and lowercase spellings of a listed hex
            // value map to the same name.
            if (color.StartsWith("#") && HexToName.TryGetValue(color, out var name))
                return name;
            if (color.StartsWith("#"))
                return "'" + color + "'"; // 未知 Hex 用带引号字符串
            // Example: Red is written as red.
            return color.ToLower(); // 颜色名小写输出
        }

        // ==================== 每种 shape → 公式 ====================

        private static List<string>? ShapeFormulas(DrawingShape shape, string styleVar, Dictionary<string, int> counters)
        {
            // Each supported type takes a variable name from its own prefix counter; the counters
            // advance only for these types.
            if (shape is LineShape ls)
            {
                var name = NextName("line", counters);
                return Single(LineFormula(ls, styleVar, name));
            }
            if (shape is RectShape rs)
            {
                var name = NextName("rect", counters);
                return Single(RectFormula(rs, styleVar, name));
            }
            if (shape is CircleShape cs)
            {
                var name = NextName("circle", counters);
                return Single(CircleFormula(cs, styleVar, name));
            }
            if (shape is PolygonShape pg)
            {
                var name = NextName("pgon", counters);
                return PolygonFormulas(pg, styleVar, name);
            }
            if (shape is PolylineShape pl)
            {
                var name = NextName("pline", counters);
                return PolylineFormulas(pl, styleVar, name);
            }
            if (shape is TextShape tx)
            {
                var name = NextName("text", counters);
                return Single(TextFormula(tx, styleVar, name));
            }
            if (shape is ArcShape ar)
            {
                var name = NextName("arc", counters);
                return Single(ArcFormula(ar, styleVar, name));
            }
            if (shape is ArrowShape arrow)
            {
                var name = NextName("arrow", counters);
                return Single(ArrowFormula(arrow, styleVar, name));
            }
            return null; // 其他类型（标注、荷载等）不生成公式
        }

        private static List<string> Single(string formula) => new List<string> { formula };

        // ==================== 单行公式生成 ====================

        private static string LineFormula(LineShape s, string sv, string vn)
        {
            // The offset is added to both endpoints.
            return $"{vn} := DrawLine({F(s.X1 + s.OffsetX)},{F(s.Y1 + s.OffsetY)},{F(s.X2 + s.OffsetX)},{F(s.Y2 + s.OffsetY)},{sv})";
        }

        private static string RectFormula(RectShape s, string sv, string vn)
        {
            // The offset shifts only the corner; width and height are written unchanged.
            return $"{vn} := DrawRect({F(s.X + s.OffsetX)},{F(s.Y + s.OffsetY)},{F(s.Width)},{F(s.Height)},{sv})";
        }

        private static string CircleFormula(CircleShape s, string sv, string vn)
        {
            return $"{vn} := DrawCircle({F(s.CX + s.OffsetX)},{F(s.CY + s.OffsetY)},{F(s.Radius)},{sv})";
        }

        private static string ArcFormula(ArcShape s, string sv, string vn)
        {
            // Only the centre takes the offset; the radius and both angles are written as stored.
            return $"{vn} := DrawArc({F(s.CX + s.OffsetX)},{F(s.CY + s.OffsetY)},{F(s.Radius)},{F(s.StartAngle)},{F(s.EndAngle)},{sv})";
        }

        private static string ArrowFormula(ArrowShape s, string sv, string vn)
        {
            return $"{vn} := DrawArrow({F(s.X1 + s.OffsetX)},{F(s.Y1 + s.OffsetY)},{F(s.X2 + s.OffsetX)},{F(s.Y2 + s.OffsetY)},{sv})";
        }

        private static string TextFormula(TextShape s, string sv, string vn)
        {
            // The content goes through QuoteText and the font size through F.
            return $"{vn} := DrawText({F(s.X + s.OffsetX)},{F(s.Y + s.OffsetY)},{QuoteText(s.Content)},{F(s.FontSize)},{sv})";
        }

        private static List<string> PolygonFormulas(PolygonShape s, string sv, string vn)
        {
            // The point matrix goes into its own variable, such as pgon1p, assigned on the line
            // before the DrawPolygon call that uses it.
            var pVar = vn + "p";
            var lines = new List<string>();
            lines.Add($"{pVar} := " + MatrixLiteral(s.Points, s.OffsetX, s.OffsetY));
            lines.Add($"{vn} := DrawPolygon({pVar},{sv})");
            return lines;
        }

        private static List<string> PolylineFormulas(PolylineShape s, string sv, string vn)
        {
            var pVar = vn + "p";
            var lines = new List<string>();
            lines.Add($"{pVar} := " + MatrixLiteral(s.Points, s.OffsetX, s.OffsetY));
            lines.Add($"{vn} := DrawPolyline({pVar},{sv})");
            return lines;
        }

        private static string MatrixLiteral(List<(double x, double y)> points, double dx, double dy)
        {
            // The offsets are added to every point. Example: the points (0,0) and (1.5,2) with
            // dx=1 and dy=0 give [[1,0],[2.5,2]].
            var inner = points.Select(p => $"[{F(p.x + dx)},{F(p.y + dy)}]");
            return "[" + string.Join(",", inner) + "]";
        }

        private static string NextName(string prefix, Dictionary<string, int> counters)
        {
            // The first call for a prefix returns number 1, as in line1, and the next returns
            // line2.
            if (!counters.TryGetValue(prefix, out var c)) c = 0;
            counters[prefix] = ++c;
            return $"{prefix}{c}";
        }

        /// <summary>格式化数字：整数去掉小数，浮点保留 2 位，避免科学计数法</summary>
        private static string F(double v)
        {
            // Values within 0.005 of a whole number are written as integers; others are rounded to
            // two decimals with trailing zeros dropped. Examples: 3.004 gives 3, 2.5 gives 2.5,
            // and 1.236 gives 1.24.
            if (System.Math.Abs(v - System.Math.Round(v)) < 0.005)
                return ((int)System.Math.Round(v)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return System.Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Quotes the text. The tokenizer knows no escape sequences, so a text holding a single
        /// quote is written in double quotes.
        /// </summary>
        private static string QuoteText(string text)
        {
            // Example: It's is written in double quotes, while Hello becomes 'Hello'.
            return text.Contains('\'') ? "\"" + text + "\"" : "'" + text + "'";
        }
    }
}

/*
 * Turns lightweight markup text into a list of MdLine values, one per '\n'-separated line, each
 * tagged with a block type and holding a list of styled MdRun spans. Parse splits the text and
 * sends each line to ParseLine, which tries block patterns in a fixed order and hands the
 * remaining content to ParseInline, which scans character by character for paired delimiters. The
 * three public helpers map a line type to a font-size ratio, a bullet glyph or a blockquote prefix
 * for the code that draws the result. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelviZo.Core.Math.Elements
{
    /// <summary>
    /// Markdown文本解析器
    /// </summary>
    public static class MarkdownParser
    {
        /// <summary>
        /// 解析Markdown文本为行列表
        /// </summary>
        public static List<MdLine> Parse(string text)
        {
            // Null or empty input still yields one empty Normal line, so callers always get at
            // least one line to lay out.
            if (string.IsNullOrEmpty(text))
            {
                return new List<MdLine> { new MdLine(MdLineType.Normal, new List<MdRun>()) };
            }

            // Only '\n' splits lines, so text with CRLF endings keeps a trailing '\r' on each
            // line; Trim removes it for rules, headings, quotes, checkboxes and plain text, but
            // list lines strip only leading spaces, so for them it stays in the content.
            var lines = text.Split('\n');
            var result = new List<MdLine>();

            foreach (var line in lines)
            {
                result.Add(ParseLine(line));
            }

            return result;
        }

        private static MdLine ParseLine(string line)
        {
            // Blank lines become empty Normal lines rather than being dropped, so the result keeps
            // one entry per input line.
            if (string.IsNullOrEmpty(line))
            {
                return new MdLine(MdLineType.Normal, new List<MdRun>());
            }

            // 检查分隔线（--- 或 *** 或 ___）- 单条细线
            var trimmed = line.Trim();
            // Matching is done on the trimmed line, so padded rules still count, but only exactly
            // three characters match: "----" passes every check and ends up as plain text.
            if (trimmed == "---" || trimmed == "***" || trimmed == "___")
            {
                return new MdLine(MdLineType.HorizontalRule, new List<MdRun>());
            }

            // 检查加粗分隔线（=== 或 ====）- 双条加粗线
            if (trimmed == "===" || trimmed == "====" || (trimmed.Length >= 3 && trimmed.All(c => c == '=')))
            {
                // Any run of three or more '=' characters, such as "=====", lands here; "==" is
                // too short and becomes plain text.
                return new MdLine(MdLineType.ThickHorizontalRule, new List<MdRun>());
            }

            // 检查标题（多一个#就变小一级）
            // # H1, ## H2, ### H3, #### H4
            if (trimmed.StartsWith("#### "))
            {
                // Substring(5) drops the four '#' and one space; extra spaces stay in the content,
                // so "####  Title" yields " Title". Five hashes ("##### x") match none of the
                // heading prefixes and fall through to plain text.
                var content = trimmed.Substring(5);
                return new MdLine(MdLineType.Heading4, ParseInline(content));
            }
            else if (trimmed.StartsWith("### "))
            {
                var content = trimmed.Substring(4);
                return new MdLine(MdLineType.Heading3, ParseInline(content));
            }
            else if (trimmed.StartsWith("## "))
            {
                var content = trimmed.Substring(3);
                return new MdLine(MdLineType.Heading2, ParseInline(content));
            }
            else if (trimmed.StartsWith("# "))
            {
                var content = trimmed.Substring(2);
                return new MdLine(MdLineType.Heading1, ParseInline(content));
            }

            // 检查引用
            if (trimmed.StartsWith("> "))
            {
                // The space after '>' is required, so ">quote" stays plain text; for "> > x" the
                // inner "> x" is parsed inline and its marker stays literal.
                var content = trimmed.Substring(2);
                return new MdLine(MdLineType.Blockquote, ParseInline(content));
            }

            // 检查复选框（在列表项之前检查）
            // 先检查 [x] 或 [X]（已完成）
            if (trimmed.StartsWith("[x] ") || trimmed.StartsWith("[X] "))
            {
                // Checkboxes are matched on the trimmed line before indentation is measured, so
                // they are built without an indent level; "- [ ] task" does not reach here because
                // the bullet check below takes it, leaving "[ ] task" as bullet text.
                var content = trimmed.Substring(4);
                return new MdLine(MdLineType.CheckboxChecked, ParseInline(content));
            }
            // 再检查 [ ]（未完成）
            else if (trimmed.StartsWith("[ ] "))
            {
                var content = trimmed.Substring(4);
                return new MdLine(MdLineType.CheckboxUnchecked, ParseInline(content));
            }

            // 提取缩进级别（每2个空格为一级）
            var indentLevel = 0;
            // Only spaces are counted; a leading tab stops the count and stays in normalized, so
            // "\t- a" is not seen as a bullet and ends as plain text "- a".
            var indentCount = 0;
            while (indentCount < line.Length && line[indentCount] == ' ')
            {
                indentCount++;
            }
            // The level is indentCount / 2 with integer division: 1 space gives level 0, 3 spaces
            // level 1, 5 spaces level 2.
            var normalized = line.Substring(indentCount);
            
            // 计算缩进级别（每2个空格为一级）
            indentLevel = indentCount / 2;
            
            // 检查列表（在缩进去除后）
            if (normalized.StartsWith("- "))
            {
                // Each of the three markers maps to its own bullet type. A space must follow the
                // marker, so "*italic*" or "**bold**" at line start stay plain text for
                // ParseInline.
                var content = normalized.Substring(2);
                // 无序列表
                return new MdLine(MdLineType.BulletDisc, ParseInline(content), indentLevel);
            }
            else if (normalized.StartsWith("* "))
            {
                var content = normalized.Substring(2);
                return new MdLine(MdLineType.BulletCircle, ParseInline(content), indentLevel);
            }
            else if (normalized.StartsWith("+ "))
            {
                var content = normalized.Substring(2);
                return new MdLine(MdLineType.BulletSquare, ParseInline(content), indentLevel);
            }
            
            // 检查有序列表（如 1. 2. 等，支持缩进）
            var dotIndex = normalized.IndexOf(". ");
            // The ". " must start at index 1 to 3, so the number has at most three characters:
            // "12. x" qualifies, "1000. x" stays plain text. TryParse also accepts a sign, so "-1.
            // x" becomes a numbered item labelled "-1.".
            if (dotIndex > 0 && dotIndex <= 3)
            {
                var numPart = normalized.Substring(0, dotIndex);
                if (int.TryParse(numPart, out _))
                {
                    var content = normalized.Substring(dotIndex + 2);
                    // The label keeps the number as typed, so "7." stays "7." regardless of its
                    // position in the list.
                    return new MdLine(MdLineType.NumberedList, ParseInline(content), indentLevel, numPart + ".");
                }
            }

            // 普通文本
            return new MdLine(MdLineType.Normal, ParseInline(trimmed));
        }

        /// <summary>
        /// Scans left to right and, at each position, tries delimiters longest first; a match emits
        /// the enclosed text verbatim as one run, otherwise the character goes into the plain
        /// buffer. Styles do not nest: "**a *b* c**" gives one Bold run "a *b* c". An opener with
        /// no closer falls through to the shorter checks and finally becomes a literal character,
        /// so "**a" stays the text "**a".
        /// </summary>
        private static List<MdRun> ParseInline(string text)
        {
            var runs = new List<MdRun>();
            if (string.IsNullOrEmpty(text))
            {
                return runs;
            }

            var i = 0;
            var len = text.Length;
            var buffer = new StringBuilder();

            while (i < len)
            {
                // 检查 *** BoldItalic（优先检查三星号）
                if (i + 2 < len && text[i] == '*' && text[i + 1] == '*' && text[i + 2] == '*')
                {
                    // The buffer is flushed even when no closer turns up, so an unmatched
                    // delimiter splits plain text into separate Normal runs: "x*y" yields "x" and
                    // "*y".
                    FlushBuffer(buffer, runs, MdStyle.Normal);
                    var end = text.IndexOf("***", i + 3);
                    // The search starts at i + 3, so a found index is at least 3 and "> 0" is the
                    // same as "found". Example: "***a***" gives end 4, a BoldItalic run "a", and i
                    // moves to 7.
                    if (end > 0)
                    {
                        runs.Add(new MdRun(text.Substring(i + 3, end - i - 3), MdStyle.BoldItalic));
                        i = end + 3;
                        continue;
                    }
                }

                // 检查 ** Bold
                if (i + 1 < len && text[i] == '*' && text[i + 1] == '*')
                {
                    FlushBuffer(buffer, runs, MdStyle.Normal);
                    // For "**hi**" end is 4 and the Bold run is Substring(2, 2) = "hi". "****"
                    // reaches here after the triple check fails and gives an empty Bold run.
                    var end = text.IndexOf("**", i + 2);
                    if (end > 0)
                    {
                        runs.Add(new MdRun(text.Substring(i + 2, end - i - 2), MdStyle.Bold));
                        i = end + 2;
                        continue;
                    }
                }

                // 检查 * Italic
                if (text[i] == '*' && i + 1 < len && text[i + 1] != '*')
                {
                    // An italic opener needs a following character that is not '*', so a '*' at
                    // the very end is plain text. The first later '*' closes it, even one that
                    // begins "**": "*a**b" gives Italic "a" followed by "*b".
                    FlushBuffer(buffer, runs, MdStyle.Normal);
                    var end = text.IndexOf('*', i + 1);
                    if (end > 0)
                    {
                        runs.Add(new MdRun(text.Substring(i + 1, end - i - 1), MdStyle.Italic));
                        i = end + 1;
                        continue;
                    }
                }

                // 检查 ~~~~ Small40（四波浪线，最大，40%尺寸，检查于三波浪线之前）
                if (i + 3 < len && text[i] == '~' && text[i + 1] == '~' && text[i + 2] == '~' && text[i + 3] == '~')
                {
                    // The tilde checks go from four down to one, so a longer marker is never read
                    // as a shorter one. For "~~x~~", the four- and three-tilde tests fail at index
                    // 0 and the two-tilde test yields Strikethrough "x".
                    FlushBuffer(buffer, runs, MdStyle.Normal);
                    var end = text.IndexOf("~~~~", i + 4);
                    if (end > 0)
                    {
                        runs.Add(new MdRun(text.Substring(i + 4, end - i - 4), MdStyle.Small40));
                        i = end + 4;
                        continue;
                    }
                }

                // 检查 ~~~ Small50（三波浪线，中等，50%尺寸，检查于两波浪线之前）
                if (i + 2 < len && text[i] == '~' && text[i + 1] == '~' && text[i + 2] == '~')
                {
                    FlushBuffer(buffer, runs, MdStyle.Normal);
                    var end = text.IndexOf("~~~", i + 3);
                    if (end > 0)
                    {
                        runs.Add(new MdRun(text.Substring(i + 3, end - i - 3), MdStyle.Small50));
                        i = end + 3;
                        continue;
                    }
                }

                // 检查 ~~ Strikethrough（删除线，检查于单波浪线之前）
                if (i + 1 < len && text[i] == '~' && text[i + 1] == '~')
                {
                    FlushBuffer(buffer, runs, MdStyle.Normal);
                    var end = text.IndexOf("~~", i + 2);
                    if (end > 0)
                    {
                        runs.Add(new MdRun(text.Substring(i + 2, end - i - 2), MdStyle.Strikethrough));
                        i = end + 2;
                        continue;
                    }
                }

                // 检查 ~ Small（小字，检查于双波浪线之后）
                if (text[i] == '~' && i + 1 < len && text[i + 1] != '~')
                {
                    // A single '~' needs a non-'~' after it, mirroring the single-asterisk rule,
                    // so "~a~" gives a Small run "a".
                    FlushBuffer(buffer, runs, MdStyle.Normal);
                    var end = text.IndexOf('~', i + 1);
                    if (end > 0)
                    {
                        runs.Add(new MdRun(text.Substring(i + 1, end - i - 1), MdStyle.Small));
                        i = end + 1;
                        continue;
                    }
                }

                // 检查 ` Code
                if (text[i] == '`')
                {
                    FlushBuffer(buffer, runs, MdStyle.Normal);
                    // The start index may equal the length here, which IndexOf allows, so a
                    // backtick at the end is simply left as text.
                    var end = text.IndexOf('`', i + 1);
                    if (end > 0)
                    {
                        runs.Add(new MdRun(text.Substring(i + 1, end - i - 1), MdStyle.Code));
                        i = end + 1;
                        continue;
                    }
                }

                // Reached when no delimiter starts here or when an opener has no closer.
                buffer.Append(text[i]);
                i++;
            }

            // Final flush so trailing plain text after the last styled span is not lost.
            FlushBuffer(buffer, runs, MdStyle.Normal);
            return runs;
        }

        private static void FlushBuffer(StringBuilder buffer, List<MdRun> runs, MdStyle style)
        {
            // Empty buffers add nothing, so adjacent styled spans like "`a``b`" do not produce
            // empty Normal runs between them.
            if (buffer.Length > 0)
            {
                runs.Add(new MdRun(buffer.ToString(), style));
                buffer.Clear();
            }
        }

        /// <summary>
        /// 获取行类型的字体大小比例
        /// </summary>
        public static float GetFontSizeRatio(MdLineType lineType)
        {
            // Ratios scale the base font size: with a base of 20, H1 draws at 32 and H4 at 22;
            // every other line type keeps 1.0.
            return lineType switch
            {
                MdLineType.Heading1 => 1.6f,    // H1 最大
                MdLineType.Heading2 => 1.4f,    // H2 次之
                MdLineType.Heading3 => 1.2f,    // H3 再次之
                MdLineType.Heading4 => 1.1f,    // H4 最小
                _ => 1.0f
            };
        }

        /// <summary>
        /// 获取项目符号字符（根据缩进级别调整样式）
        /// </summary>
        public static string GetBulletChar(MdLineType lineType, int indentLevel = 0)
        {
            // Any indent level above 0 switches to the secondary glyph, and BulletDisc and
            // BulletCircle share "◦" there. Numbered lists and all other types get "", since their
            // label comes from the text stored on the MdLine.
            return lineType switch
            {
                MdLineType.BulletDisc => indentLevel == 0 ? "•" : "◦",   // • 级0 / ◦ 级1+
                MdLineType.BulletCircle => indentLevel == 0 ? "○" : "◦",  // ○ 级0 / ◦ 级1+
                MdLineType.BulletSquare => indentLevel == 0 ? "■" : "▫",  // ■ 级0 / ▫ 级1+
                MdLineType.CheckboxChecked => "☒",      // ☒ 已完成（带X的方框）
                MdLineType.CheckboxUnchecked => "☐",    // ☐ 未完成（空方框）
                _ => ""
            };
        }

        /// <summary>
        /// 获取引用的垂直条前缀
        /// </summary>
        public static string GetBlockquotePrefix()
        {
            return "│ ";
        }
    }
}

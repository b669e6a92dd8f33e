/*
 * An immutable token made of a type, its text value, and start and end positions, all fixed by the
 * constructor.
 */
namespace PelviZo.Core.Math.Editor
{
    public class SelectionToken
    {
        public SelectionTokenType Type { get; }
        public string Value { get; }
        public int StartPos { get; }
        public int EndPos { get; }

        public SelectionToken(SelectionTokenType type, string value, int startPos, int endPos)
        {
            Type = type;
            Value = value;
            StartPos = startPos;
            EndPos = endPos;
        }
    }
}

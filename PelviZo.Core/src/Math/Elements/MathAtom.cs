/*
 * Leaf elements that hold editable Text with a cursor index. InsertChar, DeleteChar, MoveLeft and
 * MoveRight edit Text or shift CursorPosition and return whether anything changed.
 * GetFirstEditable and GetLastEditable return the atom itself, so container navigation lands on
 * it.
 */
using System;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Base class for atomic (leaf) math elements: numbers, operators, variables, units
/// </summary>
public abstract class MathAtom : MathElement
{
    public string Text { get; set; } = "";
    public int CursorPosition { get; set; } = 0;
    public bool IsEditing { get; set; } = false;
    public CursorDirection CursorDir { get; set; }

    public override MathElement? GetFirstEditable() => this;
    public override MathElement? GetLastEditable() => this;

    public void MoveToStart() => CursorPosition = 0;
    public void MoveToEnd() => CursorPosition = Text.Length;

    public virtual bool InsertChar(char c)
    {
        // The cursor is clamped into 0..Text.Length before inserting, so a stale position cannot
        // make Insert throw.
        if (CursorPosition < 0) CursorPosition = 0;
        if (CursorPosition > Text.Length) CursorPosition = Text.Length;

        Text = Text.Insert(CursorPosition, c.ToString());
        CursorPosition++;
        return true;
    }

    public virtual bool DeleteChar(bool forward)
    {
        // Forward deletes the character after the cursor and leaves the cursor where it is.
        // Backward deletes the character before it and steps the cursor back one. Both return
        // false at the matching end.
        if (forward)
        {
            if (CursorPosition < Text.Length)
            {
                Text = Text.Remove(CursorPosition, 1);
                return true;
            }
        }
        else
        {
            if (CursorPosition > 0)
            {
                Text = Text.Remove(CursorPosition - 1, 1);
                CursorPosition--;
                return true;
            }
        }
        return false;
    }

    public bool MoveLeft()
    {
        if (CursorPosition > 0)
        {
            CursorPosition--;
            return true;
        }
        return false;
    }

    public bool MoveRight()
    {
        if (CursorPosition < Text.Length)
        {
            CursorPosition++;
            return true;
        }
        return false;
    }
}

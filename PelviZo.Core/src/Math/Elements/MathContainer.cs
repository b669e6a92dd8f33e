using System;
using System.Collections.Generic;
using System.Linq;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Base class for math elements that contain child elements
/// (blocks, subscripts, superscripts, fractions, etc.)
/// </summary>
public abstract class MathContainer : MathElement
{
    public abstract IReadOnlyList<MathElement> Children { get; }

    /// <summary>
    /// Replaces a child element with a new element.
    /// Container must rebuild its internal structure accordingly.
    /// </summary>
    protected abstract void SetChild(int index, MathElement child);

    public bool HasChildren => Children.Count > 0;

    public virtual bool IsValid
    {
        get
        {
            foreach (var child in Children)
            {
                // Unlike IsComplete, this checks only empty placeholders and nested containers, so
                // a leaf that reports itself incomplete still counts as valid.
                if (child is MathPlaceholder ph && ph.IsEmpty)
                    return false;
                if (child is MathContainer cont && !cont.IsValid)
                    return false;
            }
            return true;
        }
    }

    public override bool IsComplete
    {
        get
        {
            foreach (var child in Children)
            {
                if (!child.IsComplete)
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Children that return null, such as units, are skipped; an all-null container returns null so
    /// the caller moves past it.
    /// </summary>
    public override MathElement? GetFirstEditable()
    {
        foreach (var child in Children)
        {
            var editable = child.GetFirstEditable();
            if (editable != null) return editable;
        }
        return null;
    }

    public override MathElement? GetLastEditable()
    {
        for (int i = Children.Count - 1; i >= 0; i--)
        {
            var editable = Children[i].GetLastEditable();
            if (editable != null) return editable;
        }
        return null;
    }

    /// <summary>
    /// Navigates from this container to its children, then exits to parent.
    /// </summary>
    public override MathElement? GetNextEditable(NavigationDirection direction)
    {
        // A container is never its own child, so currentIndex stays -1 and Right scans from the
        // first child while Left finds none and goes to the parent. The base asks a container
        // parent from this container's own slot, so the parent does not rescan from its start.
        int currentIndex = -1;
        for (int i = 0; i < Children.Count; i++)
        {
            if (Children[i] == this) { currentIndex = i; break; }
        }

        switch (direction)
        {
            case NavigationDirection.Right:
            case NavigationDirection.Down:
            case NavigationDirection.Next:
                for (int i = currentIndex + 1; i < Children.Count; i++)
                {
                    var editable = Children[i].GetFirstEditable();
                    if (editable != null) return editable;
                }
                return base.GetNextEditable(direction);

            case NavigationDirection.Left:
            case NavigationDirection.Up:
            case NavigationDirection.Previous:
                for (int i = currentIndex - 1; i >= 0; i--)
                {
                    var editable = Children[i].GetLastEditable();
                    if (editable != null) return editable;
                }
                return base.GetNextEditable(direction);

            default:
                return null;
        }
    }

    /// <summary>
    /// Navigation requested by a child within this container: tries the siblings in the
    /// direction order, then delegates upward to the parent.
    /// </summary>
    public virtual MathElement? GetNextEditableFromChild(MathElement child, NavigationDirection direction)
    {
        int currentIndex = -1;
        for (int i = 0; i < Children.Count; i++)
        {
            if (Children[i] == child) { currentIndex = i; break; }
        }

        // A child not found here (for example after being replaced) ends navigation with null
        // rather than guessing a position.
        if (currentIndex < 0) return null;

        switch (direction)
        {
            case NavigationDirection.Right:
            case NavigationDirection.Next:
                for (int i = currentIndex + 1; i < Children.Count; i++)
                {
                    var editable = Children[i].GetFirstEditable();
                    if (editable != null) return editable;
                }
                // Passing this, not the child, lets the parent continue from this container's slot
                // in its own children.
                if (Parent is MathContainer parentContainer)
                    return parentContainer.GetNextEditableFromChild(this, direction);
                return Parent?.GetNextEditable(direction);

            case NavigationDirection.Left:
            case NavigationDirection.Previous:
                for (int i = currentIndex - 1; i >= 0; i--)
                {
                    var editable = Children[i].GetLastEditable();
                    if (editable != null) return editable;
                }
                if (Parent is MathContainer parentContainer2)
                    return parentContainer2.GetNextEditableFromChild(this, direction);
                return Parent?.GetNextEditable(direction);

            // Up and Down never move between siblings here; they always go to the parent, which
            // may place children vertically.
            case NavigationDirection.Up:
            case NavigationDirection.Down:
                if (Parent is MathContainer parentContainer3)
                    return parentContainer3.GetNextEditableFromChild(this, direction);
                return Parent?.GetNextEditable(direction);

            default:
                return null;
        }
    }

    /// <summary>
    /// Updates parent references for all children
    /// </summary>
    protected void UpdateChildParents()
    {
        foreach (var child in Children)
        {
            child.Parent = this;
        }
    }

    /// <summary>
    /// Replaces a child with a new element.
    /// </summary>
    public bool ReplaceChild(MathElement oldChild, MathElement newChild)
    {
        for (int i = 0; i < Children.Count; i++)
        {
            if (Children[i] == oldChild)
            {
                SetChild(i, newChild);
                newChild.Parent = this;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Recursively collects all placeholders.
    /// </summary>
    public IEnumerable<MathPlaceholder> FindAllPlaceholders()
    {
        // Depth-first and lazy; changing the tree while enumerating can throw or skip
        // placeholders.
        foreach (var child in Children)
        {
            if (child is MathPlaceholder ph)
                yield return ph;
            else if (child is MathContainer cont)
                foreach (var inner in cont.FindAllPlaceholders())
                    yield return inner;
        }
    }
}

/*
 * Two-way cursor direction; Right is member zero and therefore the default.
 */
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

public enum CursorDirection
{
    Right,
    Left
}

/*
 * Integral variants with explicit values 1 to 4, so default(IntegralType) is no named member.
 */
using System.Numerics;
using PelviZo.Core.Math.Editor;

namespace PelviZo.Core.Math.Elements;

public enum IntegralType
{
    Single = 1,
    Double = 2,
    Triple = 3,
    Contour = 4
}

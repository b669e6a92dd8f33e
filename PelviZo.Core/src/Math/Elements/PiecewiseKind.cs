using System.Numerics;
using PelviZo.Core.Math.Editor;

namespace PelviZo.Core.Math.Elements;

/// <summary>Piecewise element variant — If/Else  or  Select Case</summary>
public enum PiecewiseKind { If, Case }

/*
 * Sides a limit can approach from; Both is member zero and the default.
 */
using System.Numerics;
using PelviZo.Core.Math.Editor;

namespace PelviZo.Core.Math.Elements;

public enum LimitDirection { Both, Left, Right }

/*
 * Four bracket kinds for math elements; Round is member zero and the default.
 */
using System.Numerics;
using PelviZo.Core.Math.Editor;

namespace PelviZo.Core.Math.Elements;

public enum BracketType { Round, Square, Curly, Absolute }

/*
 * Provides the built-in numeric functions, the named constants, the per-function unit map, and the
 * drawing functions that the constructor registers through RegisterDrawingFunctions. Numeric
 * functions take and return doubles only. Drawing functions take a loose object array of doubles,
 * strings, matrices, styles or shapes. Small helpers check each argument's type and throw
 * FormulaException on a mismatch. Primitive functions return new shape objects, while assembly and
 * array functions act on shapes held in ShapeRegistry by name. They return the affected shape so
 * the call can be assigned to a variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelviZo.Core.Math.Units;
using PelviZo.Core.Document;
using PelviZo.Core.Drawing;

namespace PelviZo.Core.Formula;

public partial class Evaluator
{
    /// <summary>
    /// Keys are looked up with the lowercased call name, so SIN(30) and sin(30) both match.
    /// Trigonometric functions work in degrees on both sides: sin(30) becomes Sin(30·π/180) = 0.5,
    /// and asin(0.5) returns 30. min and max take any argument count. mod is floored, so the result
    /// takes the divisor's sign: mod(-7, 3) = -7 − floor(-2.33)·3 = -7 + 9 = 2.
    /// </summary>
    private readonly Dictionary<string, Func<double[], double>> _functions = new()
    {
        ["sqrt"] = args => System.Math.Sqrt(args[0]),
        // root(n, x): the n-th root of x, real for a negative x and an odd n.
        ["root"] = args => args[1] < 0 && System.Math.Abs(args[0] % 2) == 1
            ? -System.Math.Pow(-args[1], 1.0 / args[0]) : System.Math.Pow(args[1], 1.0 / args[0]),
        ["sin"] = args => System.Math.Sin(args[0] * System.Math.PI / 180.0),
        ["cos"] = args => System.Math.Cos(args[0] * System.Math.PI / 180.0),
        ["tan"] = args => System.Math.Tan(args[0] * System.Math.PI / 180.0),
        ["abs"] = args => System.Math.Abs(args[0]),
        ["floor"] = args => System.Math.Floor(args[0]),
        ["ceil"] = args => System.Math.Ceiling(args[0]),
        ["round"] = args => System.Math.Round(args[0]),
        ["log"] = args => System.Math.Log10(args[0]),
        ["ln"] = args => System.Math.Log(args[0]),
        ["exp"] = args => System.Math.Exp(args[0]),
        ["pow"] = args => System.Math.Pow(args[0], args[1]),
        ["min"] = args => args.Min(),
        ["max"] = args => args.Max(),
        ["asin"] = args => System.Math.Asin(args[0]) * 180.0 / System.Math.PI,
        ["acos"] = args => System.Math.Acos(args[0]) * 180.0 / System.Math.PI,
        ["atan"] = args => System.Math.Atan(args[0]) * 180.0 / System.Math.PI,
        ["atan2"] = args => System.Math.Atan2(args[0], args[1]) * 180.0 / System.Math.PI,
        ["sinh"] = args => System.Math.Sinh(args[0]),
        ["cosh"] = args => System.Math.Cosh(args[0]),
        ["tanh"] = args => System.Math.Tanh(args[0]),
        ["sign"] = args => System.Math.Sign(args[0]),
        ["trunc"] = args => System.Math.Truncate(args[0]),
        ["mod"] = args => args[0] - System.Math.Floor(args[0] / args[1]) * args[1]
    };

    /// <summary>
    /// Constants are read only after the user's scalar variables, so assigning e := 5 hides Euler's
    /// number until that variable is removed. Names here are matched case-sensitively, unlike
    /// function names. INF and ∞ let lim take its one-sided path toward infinity.
    /// </summary>
    private readonly Dictionary<string, double> _constants = new()
    {
        ["pi"] = System.Math.PI,
        ["PI"] = System.Math.PI,
        ["π"] = System.Math.PI,
        ["e"] = System.Math.E,
        ["E"] = System.Math.E,
        ["INF"] = double.PositiveInfinity,
        ["∞"] = double.PositiveInfinity,
        ["g"] = 9.80665
    };

    /// <summary>
    /// Holds an entry only for a non-empty unit, because SetFunctionUnit removes the name when
    /// given null or an empty unit.
    /// </summary>
    private readonly Dictionary<string, UnitExpression> _functionUnits = new(); // unités de retour des fonctions utilisateur

    /// <summary>
    /// Keys are lowercase because the call name is lowercased before the lookup. While arguments to
    /// any of these functions are parsed, DrawingMode is forced on. As a result, length-unit
    /// variables read ×1000 and undefined bare words arrive as strings, which is how style names
    /// and shape names can be written without quotes.
    /// </summary>
    private void RegisterDrawingFunctions()
    {
        // ===== Style =====
        _genericFunctions["style"] = args =>
        {
            // Each positional argument is applied only when its type matches, and wrong-typed ones
            // are skipped without error. For example, style('red', 2) sets the line colour and
            // width and leaves the fill at the DrawingStyle defaults.
            var style = new DrawingStyle();
            if (args.Length >= 1 && args[0] is string lineColor) style.LineColor = lineColor;
            if (args.Length >= 2 && args[1] is double lw) style.LineWidth = lw;
            if (args.Length >= 3 && args[2] is string fillColor) style.FillColor = fillColor;
            if (args.Length >= 4 && args[3] is double opacity) style.FillOpacity = opacity;
            return style;
        };

        // ===== Primitives =====
        _genericFunctions["drawrect"] = args =>
        {
            // The four coordinates are required, and an optional fifth argument at index 4 becomes
            // the style through ResolveStyle.
            RequireArgs("DrawRect", args, 4);
            return new RectShape
            {
                X = ToDouble(args[0]), Y = ToDouble(args[1]),
                Width = ToDouble(args[2]), Height = ToDouble(args[3]),
                Style = ResolveStyle(args, 4)
            };
        };

        _genericFunctions["drawcircle"] = args =>
        {
            // Needs only centre and radius, so the style slot is index 3.
            RequireArgs("DrawCircle", args, 3);
            return new CircleShape
            {
                CX = ToDouble(args[0]), CY = ToDouble(args[1]),
                Radius = ToDouble(args[2]),
                Style = ResolveStyle(args, 3)
            };
        };

        _genericFunctions["drawline"] = args =>
        {
            RequireArgs("DrawLine", args, 4);
            return new LineShape
            {
                X1 = ToDouble(args[0]), Y1 = ToDouble(args[1]),
                X2 = ToDouble(args[2]), Y2 = ToDouble(args[3]),
                Style = ResolveStyle(args, 4)
            };
        };

        _genericFunctions["drawarc"] = args =>
        {
            // Five numeric arguments come before the style. The two angles are passed through
            // unchanged, with no conversion.
            RequireArgs("DrawArc", args, 5);
            return new ArcShape
            {
                CX = ToDouble(args[0]), CY = ToDouble(args[1]),
                Radius = ToDouble(args[2]),
                StartAngle = ToDouble(args[3]), EndAngle = ToDouble(args[4]),
                Style = ResolveStyle(args, 5)
            };
        };

        _genericFunctions["drawarrow"] = args =>
        {
            RequireArgs("DrawArrow", args, 4);
            return new ArrowShape
            {
                X1 = ToDouble(args[0]), Y1 = ToDouble(args[1]),
                X2 = ToDouble(args[2]), Y2 = ToDouble(args[3]),
                Style = ResolveStyle(args, 4)
            };
        };

        // ===== Polylines / polygons =====
        // Accepte deux formes:
        //   1. DrawPolygon(matrix, style)  — matrix N×2 ou 2×N
        //   2. DrawPolygon(x1, y1, x2, y2, ..., style) — variadique
        _genericFunctions["drawpolygon"] = args =>
        {
            var shape = new PolygonShape();
            // In the matrix form the style sits at index 1. MatrixToPoints reads rows or columns
            // as points, and fewer than three points is rejected.
            if (args.Length >= 1 && args[0] is MatrixValue mat)
            {
                shape.Points.AddRange(MatrixToPoints(mat));
                if (shape.Points.Count < 3)
                    throw new FormulaException("DrawPolygon requires at least 3 points");
                shape.Style = ResolveStyle(args, 1);
                return shape;
            }

            // In the variadic form, a trailing DrawingStyle object is peeled off before the
            // coordinates are counted. For example, DrawPolygon(0,0, 10,0, 10,5, s) gives a count
            // of 7, then 6, then three points.
            var count = args.Length;
            // Style en dernier argument optionnel
            if (count > 0 && args[count - 1] is DrawingStyle sty)
            {
                shape.Style = sty;
                count--;
            }

            // An odd count means an x without its y, so both that and fewer than three pairs are
            // rejected.
            if (count < 6 || count % 2 != 0)
                throw new FormulaException("DrawPolygon requires at least 3 points (6 coordinates)");

            for (var i = 0; i < count; i += 2)
                shape.Points.Add((ToDouble(args[i]), ToDouble(args[i + 1])));
            return shape;
        };

        _genericFunctions["drawpolyline"] = args =>
        {
            var shape = new PolylineShape();
            // Mirrors the polygon logic with a two-point minimum, so a 2×2 matrix is enough here.
            if (args.Length >= 1 && args[0] is MatrixValue mat)
            {
                shape.Points.AddRange(MatrixToPoints(mat));
                if (shape.Points.Count < 2)
                    throw new FormulaException("DrawPolyline requires at least 2 points");
                shape.Style = ResolveStyle(args, 1);
                return shape;
            }

            var count = args.Length;
            if (count > 0 && args[count - 1] is DrawingStyle sty)
            {
                shape.Style = sty;
                count--;
            }

            // A polyline needs four coordinates, meaning two points, and each one must be paired.
            if (count < 4 || count % 2 != 0)
                throw new FormulaException("DrawPolyline requires at least 2 points (4 coordinates)");

            for (var i = 0; i < count; i += 2)
                shape.Points.Add((ToDouble(args[i]), ToDouble(args[i + 1])));
            return shape;
        };

        // ===== Text =====
        // DrawText(x, y, content, fontSize?, style?)
        _genericFunctions["drawtext"] = args =>
        {
            RequireArgs("DrawText", args, 3);
            // Content must already be a string. A numeric third argument makes ToString throw
            // rather than being formatted.
            var shape = new TextShape
            {
                X = ToDouble(args[0]),
                Y = ToDouble(args[1]),
                Content = ToString(args[2])
            };
            // A numeric fourth argument is the font size. A style object may follow at index 4, or
            // take index 3 when no size is given. Only DrawingStyle objects are recognised here,
            // not style names.
            if (args.Length >= 4 && args[3] is double fs) shape.FontSize = fs;
            // style peut être à l'index 4 ou 3
            if (args.Length >= 5 && args[4] is DrawingStyle sty) shape.Style = sty;
            else if (args.Length >= 4 && args[3] is DrawingStyle styOnly) shape.Style = styOnly;
            return shape;
        };

        // ===== Dimensions =====
        // DrawDim(x1, y1, x2, y2, offset, fontSize?, style?)
        _genericFunctions["drawdim"] = args =>
        {
            RequireArgs("DrawDim", args, 5);
            var shape = new DimShape
            {
                X1 = ToDouble(args[0]), Y1 = ToDouble(args[1]),
                X2 = ToDouble(args[2]), Y2 = ToDouble(args[3]),
                DimOffset = ToDouble(args[4])
            };
            // A numeric sixth argument is the font size and moves the style to index 6. Otherwise
            // index 5 is offered to ResolveStyle, which also accepts a registered style name.
            if (args.Length >= 6 && args[5] is double fs)
            {
                shape.FontSize = fs;
                shape.Style = ResolveStyle(args, 6);
            } else
            {
                shape.Style = ResolveStyle(args, 5);
            }
            return shape;
        };

        // ===== AngleDim =====
        // DrawAngleDim(cx, cy, r, startAngle, endAngle, style?)
        _genericFunctions["drawangledim"] = args =>
        {
            RequireArgs("DrawAngleDim", args, 5);
            return new AngleDimShape
            {
                CX = ToDouble(args[0]), CY = ToDouble(args[1]),
                Radius = ToDouble(args[2]),
                StartAngle = ToDouble(args[3]), EndAngle = ToDouble(args[4]),
                Style = ResolveStyle(args, 5)
            };
        };

        // ===== Charges =====
        // DrawPointLoad(x, y, magnitude, arrowLength?, angle?, style?)
        _genericFunctions["drawpointload"] = args =>
        {
            RequireArgs("DrawPointLoad", args, 3);
            var shape = new PointLoadShape
            {
                X = ToDouble(args[0]), Y = ToDouble(args[1]),
                Magnitude = ToDouble(args[2])
            };
            // argIdx tracks where the style would sit: it is 3 with no options, 4 after a numeric
            // arrow length, and 5 after an angle. The angle is read only when an arrow length
            // precedes it, so DrawPointLoad(0,0,10,'red') looks up 'red' as a style at index 3.
            var argIdx = 3;
            if (args.Length >= 4 && args[3] is double al)
            {
                shape.ArrowLength = al; argIdx = 4;
                if (args.Length >= 5 && args[4] is double a) { shape.Angle = a; argIdx = 5; }
            }
            shape.Style = ResolveStyle(args, argIdx);
            return shape;
        };

        // DrawLineLoad(x1, y1, x2, y2, w1, w2, arrowScale?, style?)
        _genericFunctions["drawlineload"] = args =>
        {
            RequireArgs("DrawLineLoad", args, 6);
            var shape = new LineLoadShape
            {
                X1 = ToDouble(args[0]), Y1 = ToDouble(args[1]),
                X2 = ToDouble(args[2]), Y2 = ToDouble(args[3]),
                W1 = ToDouble(args[4]), W2 = ToDouble(args[5])
            };
            var styleArgIdx = 6;
            // A numeric seventh argument is the arrow scale and moves the style from index 6 to 7.
            if (args.Length >= 7 && args[6] is double scale) { shape.ArrowScale = scale; styleArgIdx = 7; }
            shape.Style = ResolveStyle(args, styleArgIdx);
            return shape;
        };

        // ===== Assembly functions (operate on shapes by name) =====

        // Place(shapeName, coordType, x, y) — déplace la shape vers (x, y) dans le repère spécifié, retourne la shape
        _genericFunctions["place"] = args =>
        {
            RequireArgs("Place", args, 4);
            // The first argument may be a name or a shape value such as the result of an earlier
            // DrawRect. Either way it is turned into the registry key.
            var name = ToShapeName(args[0]);
            var coordType = ToString(args[1]);
            ShapeRegistry.Place(name, coordType, ToDouble(args[2]), ToDouble(args[3]));
            // The shape is fetched again after the move so that the returned value is the
            // registry's current instance.
            return ShapeRegistry.GetShape(name)!;
        };

        // PlaceAt(shapeName, anchorA, targetShape, anchorB) — place anchorA de shape sur anchorB de target
        _genericFunctions["placeat"] = args =>
        {
            RequireArgs("PlaceAt", args, 4);
            var name = ToShapeName(args[0]);
            var anchorA = ToString(args[1]);
            var target = ToShapeName(args[2]);
            var anchorB = ToString(args[3]);
            // Moves the named shape so that its anchorA coincides with anchorB of the target
            // shape, as the registry defines it.
            ShapeRegistry.PlaceAt(name, anchorA, target, anchorB);
            return ShapeRegistry.GetShape(name)!;
        };

        // PlaceOffset(shapeName, anchorA, targetShape, anchorB, dx, dy)
        _genericFunctions["placeoffset"] = args =>
        {
            RequireArgs("PlaceOffset", args, 6);
            var name = ToShapeName(args[0]);
            var anchorA = ToString(args[1]);
            var target = ToShapeName(args[2]);
            var anchorB = ToString(args[3]);
            ShapeRegistry.PlaceOffset(name, anchorA, target, anchorB, ToDouble(args[4]), ToDouble(args[5]));
            return ShapeRegistry.GetShape(name)!;
        };

        _genericFunctions["mirrorx"] = args =>
        {
            // The numeric second argument is forwarded to the registry, and its return value
            // becomes the result.
            RequireArgs("MirrorX", args, 2);
            return ShapeRegistry.MirrorX(ToShapeName(args[0]), ToDouble(args[1]));
        };
        _genericFunctions["mirrory"] = args =>
        {
            RequireArgs("MirrorY", args, 2);
            return ShapeRegistry.MirrorY(ToShapeName(args[0]), ToDouble(args[1]));
        };
        _genericFunctions["rotate"] = args =>
        {
            RequireArgs("Rotate", args, 4);
            // The shape name is followed by three numbers, which are passed through to
            // ShapeRegistry.Rotate in their given order.
            return ShapeRegistry.Rotate(ToShapeName(args[0]), ToDouble(args[1]), ToDouble(args[2]), ToDouble(args[3]));
        };
        _genericFunctions["copy"] = args =>
        {
            RequireArgs("Copy", args, 1);
            return ShapeRegistry.Copy(ToShapeName(args[0]));
        };

        // ===== Anchor accessors =====
        _genericFunctions["anchorx"] = args =>
        {
            RequireArgs("AnchorX", args, 2);
            // The shape is looked up by name and its anchor tuple is read. Item1 is the x
            // coordinate and Item2, in AnchorY, is the y coordinate.
            var shape = ShapeRegistry.GetShape(ToShapeName(args[0])) ?? throw new FormulaException($"Shape not found: {args[0]}");
            return shape.GetAnchor(ToString(args[1])).Item1;
        };
        _genericFunctions["anchory"] = args =>
        {
            RequireArgs("AnchorY", args, 2);
            var shape = ShapeRegistry.GetShape(ToShapeName(args[0])) ?? throw new FormulaException($"Shape not found: {args[0]}");
            return shape.GetAnchor(ToString(args[1])).Item2;
        };

        // ===== Array functions =====

        // ArrayLine(shapeName, coordType, x1, y1, x2, y2, count)
        _genericFunctions["arrayline"] = args =>
        {
            RequireArgs("ArrayLine", args, 7);
            var shapeName = ToShapeName(args[0]);
            var coordType = ToString(args[1]);
            var x1 = ToDouble(args[2]);
            var y1 = ToDouble(args[3]);
            var x2 = ToDouble(args[4]);
            var y2 = ToDouble(args[5]);
            // The cast truncates toward zero, so a count of 2.9 becomes 2, and any value below 1
            // is rejected next.
            var count = (int)ToDouble(args[6]);
            if (count < 1) throw new FormulaException("ArrayLine: count must be >= 1");

            // Get the source shape
            var source = ShapeRegistry.GetShape(shapeName) ?? throw new FormulaException($"Shape '{shapeName}' not found");
            // Each copy is a clone of the source and is registered as shapeName_1 to shapeName_N,
            // while the source itself stays where it is.
            DrawingShape? lastCopy = null;

            for (var i = 0; i < count; i++)
            {
                // Copies are spread evenly with both endpoints included. For example, a count of 3
                // from (0,0) to (10,0) gives t = 0, 0.5, 1 and x = 0, 5, 10. A count of 1 puts the
                // single copy at the start point.
                var t = count > 1 ? (double)i / (count - 1) : 0;
                var tx = x1 + t * (x2 - x1);
                var ty = y1 + t * (y2 - y1);

                var copy = source.Clone();
                var copyName = $"{shapeName}_{i + 1}";
                ShapeRegistry.RegisterShape(copyName, copy);
                ShapeRegistry.Place(copyName, coordType, tx, ty);
                lastCopy = copy;
            }
            // The result is the last copy placed. The fallback to the source cannot occur once
            // count is at least 1.
            return lastCopy ?? source;
        };

        // ArrayGrid(shapeName, coordType, x0, y0, nx, ny, dx, dy)
        _genericFunctions["arraygrid"] = args =>
        {
            RequireArgs("ArrayGrid", args, 8);
            var shapeName = ToShapeName(args[0]);
            var coordType = ToString(args[1]);
            var x0 = ToDouble(args[2]);
            var y0 = ToDouble(args[3]);
            var nx = (int)ToDouble(args[4]);
            var ny = (int)ToDouble(args[5]);
            var dx = ToDouble(args[6]);
            var dy = ToDouble(args[7]);
            // Both counts are truncated like ArrayLine's, and a grid with zero cells in either
            // direction is rejected.
            if (nx < 1 || ny < 1) throw new FormulaException("ArrayGrid: nx, ny must be >= 1");

            var source = ShapeRegistry.GetShape(shapeName) ?? throw new FormulaException($"Shape '{shapeName}' not found");
            DrawingShape? lastCopy = null;
            var idx = 0;

            for (var j = 0; j < ny; j++)
            {
                for (var i = 0; i < nx; i++)
                {
                    // Numbering runs along x first: with nx = 3 and ny = 2, copies _1 to _3 lie on
                    // row y0 and _4 to _6 lie on row y0+dy.
                    idx++;
                    var copy = source.Clone();
                    var copyName = $"{shapeName}_{idx}";
                    ShapeRegistry.RegisterShape(copyName, copy);
                    ShapeRegistry.Place(copyName, coordType, x0 + i * dx, y0 + j * dy);
                    lastCopy = copy;
                }
            }
            return lastCopy ?? source;
        };

        // ArrayCircle(shapeName, coordType, cx, cy, radius, count, [startAngle=0], [endAngle=360])
        _genericFunctions["arraycircle"] = args =>
        {
            RequireArgs("ArrayCircle", args, 6);
            var shapeName = ToShapeName(args[0]);
            var coordType = ToString(args[1]);
            var cx = ToDouble(args[2]);
            var cy = ToDouble(args[3]);
            var r = ToDouble(args[4]);
            var count = (int)ToDouble(args[5]);
            var startAngle = args.Length > 6 ? ToDouble(args[6]) : 0.0;
            // The optional angles default to a full turn, from 0 to 360 degrees.
            var endAngle = args.Length > 7 ? ToDouble(args[7]) : 360.0;
            if (count < 1) throw new FormulaException("ArrayCircle: count must be >= 1");

            // For a full turn the last copy must not land on the first, so the step divides by
            // count. For example, 4 copies sit at 0, 90, 180 and 270 degrees.
            var isFullCircle = System.Math.Abs(endAngle - startAngle - 360) < 0.001;
            var source = ShapeRegistry.GetShape(shapeName) ?? throw new FormulaException($"Shape '{shapeName}' not found");
            DrawingShape? lastCopy = null;

            for (var i = 0; i < count; i++)
            {
                double t;
                // A partial arc includes both ends, so 3 copies over 0 to 90 degrees sit at 0, 45
                // and 90.
                if (isFullCircle)
                    t = (double)i / count;
                else
                    t = count > 1 ? (double)i / (count - 1) : 0;

                var angleDeg = startAngle + t * (endAngle - startAngle);
                var angleRad = angleDeg * System.Math.PI / 180.0;
                // Angles are measured from the +x axis toward +y, so 90 degrees places the copy at
                // (cx, cy + r).
                var tx = cx + r * System.Math.Cos(angleRad);
                var ty = cy + r * System.Math.Sin(angleRad);

                var copy = source.Clone();
                var copyName = $"{shapeName}_{i + 1}";
                ShapeRegistry.RegisterShape(copyName, copy);
                ShapeRegistry.Place(copyName, coordType, tx, ty);
                lastCopy = copy;
            }
            return lastCopy ?? source;
        };
    }

    /// <summary>
    /// Only a minimum is enforced. Extra arguments beyond what a function reads are ignored.
    /// </summary>
    private static void RequireArgs(string funcName, object[] args, int minCount)
    {
        if (args.Length < minCount)
            throw new FormulaException($"{funcName}: requires at least {minCount} arguments, got {args.Length}");
    }

    private static double ToDouble(object arg)
    {
        // Parsed numbers arrive as double, and int is also accepted. Anything else, including a
        // bare word turned into a string in drawing mode, throws with its type name in the
        // message.
        return arg is double d ? d :
               arg is int i ? i :
               throw new FormulaException($"Expected number, got {arg?.GetType().Name}: {arg}");
    }

    private static string ToString(object arg)
    {
        // The check is strict: a number is never converted to text, so a label or anchor name must
        // be a string value.
        return arg is string s ? s : throw new FormulaException($"Expected string, got {arg?.GetType().Name}: {arg}");
    }

    private string ToShapeName(object arg)
    {
        // A shape value is reduced to its Name, so Place(myRect, …) and Place('myRect', …) target
        // the same registry entry when that name matches.
        return arg switch
        {
            string s => s,
            DrawingShape shape => shape.Name,
            _ => throw new FormulaException($"Expected shape reference, got {arg?.GetType().Name}: {arg}")
        };
    }

    private static List<(double x, double y)> MatrixToPoints(MatrixValue mat)
    {
        var points = new List<(double, double)>();
        // The two-column layout is tested first, so a 2×2 matrix is read row by row: its points
        // are (m00, m01) and (m10, m11), not its columns.
        if (mat.Columns == 2)
        {
            for (var i = 0; i < mat.Rows; i++)
                points.Add((mat[i, 0], mat[i, 1]));
        }
        else if (mat.Rows == 2)
        {
            // For a 2×n matrix, row 0 holds the x values and row 1 the y values, and each column
            // is one point.
            for (var j = 0; j < mat.Columns; j++)
                points.Add((mat[0, j], mat[1, j]));
        }
        else
        {
            throw new FormulaException($"Matrix must be n×2 or 2×n for coordinate pairs, got {mat.Rows}×{mat.Columns}");
        }
        return points;
    }

    private DrawingStyle ResolveStyle(object[] args, int styleIndex)
    {
        // A missing style argument gives DrawingStyle.Default. A style object is used as is. A
        // string is looked up in the registry and falls back to the default when the name is
        // unknown. Any other type, such as a stray number, also yields the default without error.
        if (args.Length <= styleIndex) return DrawingStyle.Default;
        return args[styleIndex] switch
        {
            DrawingStyle s => s,
            string name => ShapeRegistry.GetStyle(name) ?? DrawingStyle.Default,
            _ => DrawingStyle.Default
        };
    }
}

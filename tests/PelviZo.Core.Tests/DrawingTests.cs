/*
 * Exercises the drawing side of Evaluator. Draw… formulas build shapes. Place, PlaceAt and
 * PlaceOffset move registered shapes in place, while MirrorX, Rotate and Copy return new ones.
 * ArrayLine and ArrayGrid register numbered copies. Shapes are looked up by name in the
 * evaluator's ShapeRegistry, so a shape must be registered through Define before a later call
 * names it. Further tests check millimetre conversion and failing calls, the anchors and bounds of
 * each shape type built directly, and that lines from SvgFormulaGenerator evaluate back to equal
 * shapes.
 */
using PelviZo.Core.Drawing;
using PelviZo.Core.Formula;
using PelviZo.Core.Math.Units;

namespace PelviZo.Core.Tests;

public class DrawingTests
{
    /// <summary>Evaluates "name := Draw…(…)" and registers the shape under that name, where Place/Array… look it up.</summary>
    private static T Define<T>(Evaluator ev, string line) where T : DrawingShape
    {
        var shape = Assert.IsType<T>(ev.EvaluateGeneric(line));
        // The name is the text before ":=", trimmed, so "beam := DrawRect(…)" registers as "beam".
        // A line without ":=" makes IndexOf return -1, and the range then throws.
        ev.ShapeRegistry.RegisterShape(line[..line.IndexOf(":=")].Trim(), shape);
        return shape;
    }

    [Fact]
    public void DrawingFormulasBuildPlaceMirrorRotateCopyAndArrayShapes()
    {
        var ev = new Evaluator();
        ev.EvaluateGeneric("s := Style(red, 2)");
        // A style registered by name is referenced bare, as thick is below, while s is an
        // evaluator variable set by the Style formula.
        ev.ShapeRegistry.RegisterStyle("thick", new DrawingStyle { LineWidth = 3 });
        var beam = Define<RectShape>(ev, "beam := DrawRect(0, 0, 100, 20, s)");
        var pin = Define<CircleShape>(ev, "pin := DrawCircle(0, 0, 5, thick)");
        // Both routes reach the shape: s gives colour red and width 2, and the registered thick
        // gives width 3.
        Assert.Equal(("red", 2.0, 3.0), (beam.Style.LineColor, beam.Style.LineWidth, pin.Style.LineWidth));

        // Place changes the registered beam itself: its BottomLeft goes to (10, 5), so the 100 by
        // 20 rectangle spans x 10..110 and y 5..25, with y growing upwards.
        ev.EvaluateGeneric("Place(beam, BottomLeft, 10, 5)");
        Assert.Equal((10d, 5d, 110d, 25d), beam.GetBounds());
        ev.EvaluateGeneric("PlaceAt(pin, Center, beam, TopRight)");
        Assert.Equal((110d, 25d), pin.GetAnchor("Center"));
        // The beam's TopCenter is (60, 25). Adding the offset (0, 2) puts the pin's Bottom at (60,
        // 27), and with radius 5 its centre lands at (60, 32).
        ev.EvaluateGeneric("PlaceOffset(pin, Bottom, beam, TopCenter, 0, 2)");
        Assert.Equal((60d, 32d), pin.GetAnchor("Center"));

        // Mirror, rotate and copy return new shapes and leave the registered one where it is.
        var mirrored = Assert.IsType<RectShape>(ev.EvaluateGeneric("MirrorX(beam, 0)"));
        // Mirroring about x = 0 negates and swaps the x range, so 10..110 becomes -110..-10, and y
        // is kept.
        Assert.Equal((-110d, 5d, -10d, 25d), mirrored.GetBounds());
        // A turned rectangle is no longer axis-aligned, so Rotate gives a PolygonShape.
        var rotated = Assert.IsType<PolygonShape>(ev.EvaluateGeneric("Rotate(beam, 90, 0, 0)"));
        var (minX, minY, maxX, maxY) = rotated.GetBounds();
        // A 90° turn about the origin maps (x, y) to (-y, x), so y 5..25 becomes x -25..-5 and x
        // 10..110 becomes y 10..110. Rounding hides the tiny residue of cos 90°.
        Assert.Equal((-25d, 10d, -5d, 110d), (System.Math.Round(minX), System.Math.Round(minY), System.Math.Round(maxX), System.Math.Round(maxY)));
        var copy = Assert.IsType<RectShape>(ev.EvaluateGeneric("Copy(beam)"));
        Assert.NotSame(beam, copy);
        Assert.Equal(beam.GetBounds(), copy.GetBounds());
        Assert.Equal((10d, 5d, 110d, 25d), beam.GetBounds());
        // AnchorX yields a plain number through Evaluate, here the BottomRight x of the placed
        // beam.
        Assert.Equal(110, ev.Evaluate("AnchorX(beam, BottomRight)"));

        // Arrays register copies name_1…name_n, spread from the first point to the last.
        ev.EvaluateGeneric("ArrayLine(pin, Center, 0, 0, 100, 0, 3)");
        // Three copies between x 0 and 100 are 100 / (3 - 1) = 50 apart, so pin_2's centre is at
        // (50, 0).
        Assert.Equal((50d, 0d), ev.ShapeRegistry.GetShape("pin_2")!.GetAnchor("Center"));
        ev.EvaluateGeneric("ArrayGrid(pin, Center, 0, 0, 2, 2, 10, 20)");
        // In the 2 by 2 grid with steps 10 and 20, numbering runs along x first: pin_3 starts the
        // second row at (0, 20) and pin_4 follows at (10, 20).
        Assert.Equal((0d, 20d), ev.ShapeRegistry.GetShape("pin_3")!.GetAnchor("Center"));
        Assert.Equal((10d, 20d), ev.ShapeRegistry.GetShape("pin_4")!.GetAnchor("Center"));

        // G_name[i] := shape collects a graph's shapes.
        Assert.True(ev.TryParseAndSetGenericArrayElement("G_d[1] := beam", out _));
        Assert.True(ev.TryParseAndSetGenericArrayElement("G_d[2] := pin", out _));
        // Shapes come back in the index order of the G_d elements.
        Assert.Equal(new DrawingShape[] { beam, pin }, ev.GetShapesForGraph("G_d"));
        // A graph with no elements yields an empty sequence instead of failing.
        Assert.Empty(ev.GetShapesForGraph("G_none"));
    }

    [Fact]
    public void DrawingArgumentsUseMillimetresAndBadCallsFail()
    {
        var ev = new Evaluator();
        ev.SetVariable("L", 2);
        ev.SetVariableUnit("L", UnitExpression.Parse("m"));
        // Inside a drawing call a length in metres arrives in mm; outside it stays in m.
        Assert.Equal(2000, Assert.IsType<LineShape>(ev.EvaluateGeneric("DrawLine(0, 0, L, 0)")).X2);
        // The drawing call leaves the variable's value unchanged.
        Assert.Equal(2, ev.Evaluate("L"));

        // A polygon takes one matrix whose rows are [x, y] points.
        var pg = Assert.IsType<PolygonShape>(ev.EvaluateGeneric("DrawPolygon([[0,0],[4,0],[4,2]])"));
        Assert.Equal(3, pg.Points.Count);
        // A polyline instead takes flat coordinate pairs, so four numbers make two points.
        Assert.Equal(2, Assert.IsType<PolylineShape>(ev.EvaluateGeneric("DrawPolyline(0, 0, 5, 5)")).Points.Count);

        Assert.Contains("requires at least 4", Assert.Throws<FormulaException>(() => ev.EvaluateGeneric("DrawRect(1, 2)")).Message);
        // An undefined name becomes a label, which is no number.
        Assert.Contains("Expected number", Assert.Throws<FormulaException>(() => ev.EvaluateGeneric("DrawRect(0, 0, w, 1)")).Message);
        // Two points are too few for a polygon, while three succeed above.
        Assert.Throws<FormulaException>(() => ev.EvaluateGeneric("DrawPolygon([[0,0],[1,1]])"));
        // An odd number of coordinates cannot form pairs.
        Assert.Throws<FormulaException>(() => ev.EvaluateGeneric("DrawPolyline(0, 0, 5)"));
        // An unregistered shape name fails with ArgumentException, not FormulaException.
        Assert.Contains("not found", Assert.Throws<ArgumentException>(() => ev.EvaluateGeneric("Place(nothing, Center, 0, 0)")).Message);
        Define<RectShape>(ev, "r := DrawRect(0, 0, 1, 1)");
        // A copy count of zero is rejected.
        Assert.Throws<FormulaException>(() => ev.EvaluateGeneric("ArrayLine(r, Center, 0, 0, 1, 0, 0)"));
        // An unknown anchor name fails with a message listing the valid ones.
        Assert.Contains("Available: TopLeft", Assert.Throws<ArgumentException>(() => ev.EvaluateGeneric("Place(r, Middle, 0, 0)")).Message);
    }

    [Fact]
    public void ShapesGiveAnchorsAndBoundsWithTheirOffset()
    {
        var rect = new RectShape { X = 0, Y = 0, Width = 10, Height = 4 };
        // Translate adds an offset that anchors and bounds include, so the 10 by 4 rectangle spans
        // (1, 1) to (11, 5) with its centre at (6, 3).
        rect.Translate(1, 1);
        Assert.Equal((11d, 5d), rect.GetAnchor("TopRight"));
        Assert.Equal((6d, 3d), rect.GetAnchor("Center"));
        Assert.Equal((1d, 1d, 11d, 5d), rect.GetBounds());

        // With the centre left at (0, 0), the Top anchor of radius 3 lies on +y.
        Assert.Equal((0d, 3d), new CircleShape { Radius = 3 }.GetAnchor("Top"));
        // The unset end stays at (0, 0). The centre is the midpoint, and the bounds take min and
        // max whatever the point order.
        Assert.Equal((2d, 1d), new LineShape { X1 = 4, Y1 = 2 }.GetAnchor("Center"));
        Assert.Equal((0d, 0d, 4d, 2d), new LineShape { X1 = 4, Y1 = 2 }.GetBounds());
        var (ax, ay) = new ArcShape { Radius = 2, StartAngle = 90 }.GetAnchor("Start");
        // Start is the radius times (cos, sin) of StartAngle, giving (0, 2) for 90°. x is rounded
        // because cos 90° is not exactly zero.
        Assert.Equal((0d, 2d), (System.Math.Round(ax, 9), ay));
        // The expected bounds are the whole circle's box, not only the quarter from 0° to 90°.
        Assert.Equal((-2d, -2d, 2d, 2d), new ArcShape { Radius = 2, StartAngle = 0, EndAngle = 90 }.GetBounds());

        var poly = new PolygonShape { Points = [(0, 0), (4, 0), (4, 2)] };
        // Point anchors count from 1, so P2 is the second point.
        Assert.Equal((4d, 0d), poly.GetAnchor("P2"));
        // For this triangle, Center is the mean of the vertices: ((0+4+4)/3, (0+0+2)/3).
        Assert.Equal((8 / 3.0, 2 / 3.0), poly.GetAnchor("Center"));
        // P4 is past the three points and throws.
        Assert.Throws<ArgumentException>(() => poly.GetAnchor("P4"));
        Assert.Equal((5d, 5d), new PolylineShape { Points = [(0, 0), (5, 5)] }.GetAnchor("End"));
        // Even empty text is expected to give a 12 by 12 box at its origin.
        Assert.Equal((0d, 0d, 12d, 12d), new TextShape { Content = "" }.GetBounds());

        // A dimension's anchors sit on the offset line, to the left of its direction.
        var dim = new DimShape { X2 = 3, Y2 = 4, DimOffset = 5 };
        // From (0, 0) to (3, 4) the length is 5. The left normal (-4, 3)/5 times DimOffset 5 gives
        // (-4, 3), which is where Start sits.
        Assert.Equal((-4d, 3d), dim.GetAnchor("Start"));
        // The bounds cover the measured points (0, 0) and (3, 4) and the offset points (-4, 3) and
        // (-1, 7).
        Assert.Equal((-4d, 0d, 3d, 7d), dim.GetBounds());
    }

    [Fact]
    public void GeneratedFormulaLinesEvaluateBackToTheSameShapes()
    {
        // The rectangle and the polygon share this one style object.
        var red = new DrawingStyle { LineColor = "red", LineWidth = 2, FillColor = "#123456", FillOpacity = 0.5 };
        var shapes = new List<DrawingShape>
        {
            new LineShape { X2 = 100 },
            new RectShape { X = 10, Y = 20, Width = 30.25, Height = 40, Style = red },
            new CircleShape { CX = -5, CY = 5, Radius = 2.5 },
            new PolygonShape { Points = [(0, 0), (4, 0), (4, 3)], Style = red },
            new PolylineShape { Points = [(0, 0), (5, 5)] },
            new TextShape { X = 1, Y = 2, Content = @"Beam's a\b", FontSize = 10 },
            new ArcShape { Radius = 5, EndAngle = 90 },
            new ArrowShape { X1 = 1, X2 = 9, Y2 = 3 },
            new DimShape { X2 = 10 },   // dimensions are left out
        };
        // Placed shapes are written where they were placed.
        foreach (var shape in shapes) shape.Translate(5, -5);

        var lines = SvgFormulaGenerator.Generate(shapes);
        // Styles come first, each written once as sN with colour and width, the red one adding its
        // quoted fill colour and opacity, followed by a blank line before the shapes.
        Assert.Equal(["s1 := Style(black,1)", "s2 := Style(red,2,'#123456',0.5)", ""], lines.Take(3));
        // Polygon points are written as their own matrix variable, already moved by (5, -5): (0,
        // 0) becomes (5, -5) and (4, 3) becomes (9, -2).
        Assert.Contains("pgon1p := [[5,-5],[9,-5],[9,-2]]", lines);

        var ev = new Evaluator();
        var back = new List<DrawingShape>();
        // Blank lines are skipped. Style and point definitions are still evaluated so later lines
        // can refer to them, but only results that are shapes are collected.
        foreach (var line in lines.Where(l => l.Length > 0))
            if (ev.EvaluateGeneric(line) is DrawingShape s) back.Add(s);

        // The comparison is by position, so the dimension must be dropped from the expected list
        // as well.
        var expected = shapes.Where(s => s is not DimShape).ToList();
        Assert.Equal(expected.Select(s => s.GetType()), back.Select(s => s.GetType()));
        for (int i = 0; i < expected.Count; i++)
        {
            // Equal bounds show that the translated coordinates were written.
            Assert.Equal(expected[i].GetBounds(), back[i].GetBounds());
            var (a, b) = (expected[i].Style, back[i].Style);
            Assert.Equal((a.LineColor, a.LineWidth, a.FillColor, a.FillOpacity), (b.LineColor, b.LineWidth, b.FillColor, b.FillOpacity));
        }
        // The apostrophe and backslash in the text survive the round trip, and the font size comes
        // back too.
        Assert.Equal((@"Beam's a\b", 10.0), (((TextShape)back[5]).Content, ((TextShape)back[5]).FontSize));
        Assert.Equal(90, ((ArcShape)back[6]).EndAngle);
    }
}

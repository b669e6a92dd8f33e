/*
 * Writes a small DXF document to a temporary file and checks what DxfImporter.Import builds from
 * it. A layer table supplies colour and line width to entities that set none of their own. Every
 * shape is shifted so the drawing's lowest corner sits at the origin, and names carry the entity
 * kind and a running number. The HATCH entity yields no shape. The second test expects a file
 * without DXF content to throw InvalidOperationException.
 */
using PelviZo.Core.Drawing;

namespace PelviZo.Core.Tests;

public class DxfImporterTests
{
    // Group-code/value pairs. Layer "Walls": ACI 30 (orange), 0.50 mm. Lowest corner is the line's (10, 20).
    private const string Dxf = """
          0
        SECTION
          2
        TABLES
          0
        TABLE
          2
        LAYER
          0
        LAYER
          2
        Walls
         62
        30
        370
        50
          0
        ENDTAB
          0
        ENDSEC
          0
        SECTION
          2
        ENTITIES
          0
        LINE
          8
        Walls
         10
        10.0
         20
        20.0
         11
        30.0
         21
        20.0
          0
        CIRCLE
          8
        Walls
         62
        5
        370
        200
         10
        50.0
         20
        40.0
         40
        5.0
          0
        ARC
          8
        Walls
         10
        20.0
         20
        30.0
         40
        4.0
         50
        0.0
         51
        90.0
          0
        LWPOLYLINE
          8
        Walls
         90
        3
         70
        1
         10
        12.0
         20
        21.0
         10
        18.0
         20
        21.0
         10
        15.0
         20
        25.0
          0
        POLYLINE
          8
        Walls
         70
        0
          0
        VERTEX
         10
        14.0
         20
        22.0
          0
        VERTEX
         10
        16.0
         20
        28.0
          0
        SEQEND
          0
        HATCH
          8
        Walls
          0
        TEXT
          8
        Walls
         62
        7
         10
        11.0
         20
        22.0
         40
        2.5
          1
        Beam A
          0
        MTEXT
          8
        Walls
         10
        13.0
         20
        24.0
         40
        3.0
          1
        {\H2;Span}\P\LL\l=5 {\Omax\o} \H2;k{\C1;N}
          0
        ENDSEC
          0
        EOF
        """;

    [Fact]
    public void ImportsShapesMovedToOriginWithLayerAndOwnColourAndWidth()
    {
        // Import reads from a path, so the text goes through a temporary file, which the finally
        // block removes even when an assertion fails.
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, Dxf);
            var shapes = DxfImporter.Import(path);

            // Eight entities give seven shapes: the HATCH is skipped without using up a number,
            // and TEXT and MTEXT both become text shapes.
            Assert.Equal(["dxf_line_1", "dxf_circle_2", "dxf_arc_3", "dxf_pgon_4", "dxf_pline_5", "dxf_text_6", "dxf_text_7"],
                shapes.Select(s => s.Name));

            var line = Assert.IsType<LineShape>(shapes[0]);
            // The line from (10, 20) to (30, 20) moves by (-10, -20).
            Assert.Equal((0, 0, 20, 0), (line.X1, line.Y1, line.X2, line.Y2));
            // By layer: ACI 30 is (255, 127, 0) and the layer's 50 is 0.5 mm.
            Assert.Equal(("#FF7F00", 0.5), (line.Style.LineColor, line.Style.LineWidth));

            var circle = Assert.IsType<CircleShape>(shapes[1]);
            Assert.Equal((40, 20, 5), (circle.CX, circle.CY, circle.Radius));
            // The circle's own ACI 5 and group 370 value of 200 override the layer, giving blue
            // and 2 mm. Like the layer's 50, group 370 counts hundredths of a millimetre.
            Assert.Equal(("#0000FF", 2.0), (circle.Style.LineColor, circle.Style.LineWidth));

            var arc = Assert.IsType<ArcShape>(shapes[2]);
            // The centre (20, 30) shifts to (10, 10), and the angles are kept as read.
            Assert.Equal((10, 10, 4, 0, 90), (arc.CX, arc.CY, arc.Radius, arc.StartAngle, arc.EndAngle));

            // The LWPOLYLINE's group 70 flag of 1 marks it closed, so it becomes a polygon whose
            // vertices are shifted like the rest.
            Assert.Equal([(2, 1), (8, 1), (5, 5)], Assert.IsType<PolygonShape>(shapes[3]).Points);
            // The open POLYLINE gathers its VERTEX entries up to SEQEND, so (14, 22) and (16, 28)
            // become (4, 2) and (6, 8).
            Assert.Equal([(4, 2), (6, 8)], Assert.IsType<PolylineShape>(shapes[4]).Points);

            // White (ACI 7) is drawn black on the page.
            var text = Assert.IsType<TextShape>(shapes[5]);
            Assert.Equal((1, 2, "Beam A", 2.5, "black"), (text.X, text.Y, text.Content, text.FontSize, text.Style.LineColor));
            var mtext = Assert.IsType<TextShape>(shapes[6]);
            // The MTEXT formatting codes are removed and their text kept: the height and colour
            // groups leave Span and N, \P becomes a space, and the underline and overline toggles
            // vanish.
            Assert.Equal((3, 4, "Span L=5 max kN", 3.0), (mtext.X, mtext.Y, mtext.Content, mtext.FontSize));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void FileThatIsNotDxfThrows()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "not a drawing\njust text\n");
            // Plain text without group-code pairs is rejected by throwing.
            Assert.Throws<InvalidOperationException>(() => DxfImporter.Import(path));
        }
        finally { File.Delete(path); }
    }
}

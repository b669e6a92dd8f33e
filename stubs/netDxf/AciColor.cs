// Replaces the netDxf library (not served here): AciColor, an AutoCAD Color Index number and its RGB.
namespace netDxf;

/// <summary>An AutoCAD Color Index colour: 0 is by block, 256 by layer, 1–255 the standard palette.</summary>
public sealed class AciColor
{
    private readonly short _index;

    internal AciColor(short index)
    {
        _index = index;
        (R, G, B) = ToRgb(index);
    }

    public bool IsByLayer => _index == 256;
    public bool IsByBlock => _index == 0;
    public byte R { get; }
    public byte G { get; }
    public byte B { get; }

    /// <summary>
    /// The standard ACI palette. 1–9 are listed, 250–255 are greys from 51 to 255; 10–249 go round the hue
    /// wheel in 15° steps (index / 10), and index % 10 picks the brightness (255, 165, 127, 76, 38 for
    /// 0/1, 2/3, …) with odd numbers at half saturation.
    /// </summary>
    private static (byte, byte, byte) ToRgb(int i)
    {
        switch (i)
        {
            case 1: return (255, 0, 0);
            case 2: return (255, 255, 0);
            case 3: return (0, 255, 0);
            case 4: return (0, 255, 255);
            case 5: return (0, 0, 255);
            case 6: return (255, 0, 255);
            case 7: return (255, 255, 255);
            case 8: return (128, 128, 128);
            case 9: return (192, 192, 192);
        }
        if (i >= 250 && i <= 255) { byte g = (byte)(51 + (i - 250) * 204 / 5); return (g, g, g); }
        if (i < 10 || i > 255) return (0, 0, 0);

        double hue = (i / 10 - 1) * 15.0;
        double v = new[] { 255.0, 165, 127, 76, 38 }[i % 10 / 2];
        double lo = i % 2 == 1 ? v / 2 : 0;
        // Weight of a channel whose pure hue is at `at`: 1 within 60° of it, falling to 0 at 120°.
        byte Channel(double at)
        {
            double d = System.Math.Abs((hue - at + 540) % 360 - 180);
            return (byte)(lo + (v - lo) * System.Math.Clamp(2 - d / 60, 0, 1));
        }
        return (Channel(0), Channel(120), Channel(240));
    }
}

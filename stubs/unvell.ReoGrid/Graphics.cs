// Stand-in for ReoGrid's colour type (unvell.ReoGrid.Graphics), part of the ReoGrid stub.
namespace unvell.ReoGrid.Graphics;

public readonly struct SolidColor : IEquatable<SolidColor>
{
    public static readonly SolidColor Transparent = new(0, 0, 0, 0);
    public static readonly SolidColor Black = new(255, 0, 0, 0);
    public static readonly SolidColor Red = new(255, 255, 0, 0);

    public SolidColor(byte a, byte r, byte g, byte b)
    {
        A = a;
        R = r;
        G = g;
        B = b;
    }

    /// <summary>
    /// "#AARRGGBB" or "#RRGGBB" (the leading # may be left out).
    /// </summary>
    public SolidColor(string hex)
    {
        var v = Convert.ToUInt32(hex.TrimStart('#'), 16);
        A = hex.TrimStart('#').Length > 6 ? (byte)(v >> 24) : (byte)255;
        R = (byte)(v >> 16);
        G = (byte)(v >> 8);
        B = (byte)v;
    }

    public byte A { get; }
    public byte R { get; }
    public byte G { get; }
    public byte B { get; }

    /// <summary>
    /// AARRGGBB, without the #.
    /// </summary>
    public string ToStringHex() => $"{A:X2}{R:X2}{G:X2}{B:X2}";

    public bool Equals(SolidColor other) => A == other.A && R == other.R && G == other.G && B == other.B;
    public override bool Equals(object? obj) => obj is SolidColor c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(A, R, G, B);
    public static bool operator ==(SolidColor x, SolidColor y) => x.Equals(y);
    public static bool operator !=(SolidColor x, SolidColor y) => !x.Equals(y);
}

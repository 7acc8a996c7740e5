// Stand-in for the game's own assemblies: Vector2i, a pair of ints (grid and zone positions).
using System;

public struct Vector2i : IEquatable<Vector2i>
{
    public static Vector2i zero = new Vector2i(0, 0);

    public int x;
    public int y;

    public Vector2i(int _x, int _y)
    {
        x = _x;
        y = _y;
    }

    public bool Equals(Vector2i other) { return x == other.x && y == other.y; }
    public override bool Equals(object other) { return other is Vector2i v && Equals(v); }
    public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 16); }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.Equals(b); }
    public static bool operator !=(Vector2i a, Vector2i b) { return !a.Equals(b); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

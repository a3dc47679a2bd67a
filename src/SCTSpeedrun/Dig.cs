/*
 * Holds one float time value together with a pair of integer X and Y coordinates.
 */
namespace SCTSpeedrun;

internal struct Dig
{
    public float Time;
    public int X;
    public int Y;
}

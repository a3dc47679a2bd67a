/*
 * Eight mutators, numbered 0 to 7; the timer overlay checks ReverseClock to show its
 * remaining-time line.
 */
namespace SCTSpeedrun;

public enum Mutator
{
    RichOres = 0,
    Darkness = 1,
    HardRock = 2,
    Featherweight = 3,
    AgainstClock = 4,
    OneTrip = 5,
    NoBuild = 6,
    ReverseClock = 7,
}

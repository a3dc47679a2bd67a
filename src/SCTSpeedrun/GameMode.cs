/*
 * Three game modes, numbered 0 to 2: normal, furnace-less and no-perks.
 */
namespace SCTSpeedrun;

public enum GameMode
{
    Normal = 0,
    FurnaceLess = 1,
    NoPerks = 2,
}

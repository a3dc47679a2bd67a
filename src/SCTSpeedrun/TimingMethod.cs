/*
 * Two timing methods; the timer overlay shows the primary one large and the other beside it.
 */
namespace SCTSpeedrun;

public enum TimingMethod
{
    IGT = 0,
    RTA = 1,
}

using Xunit;

namespace SCTSpeedrun.Tests;

public class SmokeTests
{
    [Fact]
    public void NormalGameStartsAnAttempt()
    {
        World.Fresh();
        World.Run("play", "click JOUER");
        Assert.NotNull(Tracker.Active);
        Assert.Equal(1, Tracker.Active.runs.Count);
    }
}

/*
 * Tests Track.Check on a track with a single checkpoint at one second, whose one condition leads
 * to track B. The condition is evaluated in a Lua state where state is "MenuTrack".
 */
using System.Collections.Immutable;

namespace CoronaBGMPlayer.Tests;

public class CheckPointTests
{
    private static Track TrackWith(string condition) => new Track("A", "a",
        ImmutableArray.Create(new CheckPoint(TimeSpan.FromSeconds(1),
            ImmutableDictionary<string, ImmutableArray<JumpTo>>.Empty.Add(condition, ImmutableArray.Create(new JumpTo { TargetTrackId = "B" })),
            default)),
        null!, TimeSpan.Zero, TimeSpan.FromSeconds(4), 120, 4);

    [Fact]
    public void FalseConditionTakesNoJump()
    {
        using var lua = new Lua();
        lua["state"] = "MenuTrack";

        // The condition evaluates false, so no jump is returned.
        Assert.Null(TrackWith("state == 'FightTrack'").Check(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(0.1), lua));
    }

    [Fact]
    public void ConditionThatIsNoExpressionRunsAsBlock()
    {
        using var lua = new Lua();
        lua["state"] = "MenuTrack";

        // This condition is a statement, not an expression, so it runs as a block whose returned
        // true selects B.
        var jump = TrackWith("if state == 'MenuTrack' then return true end").Check(TimeSpan.FromSeconds(1.05), TimeSpan.FromSeconds(0.1), lua);

        Assert.Equal("B", jump?.TargetTrackId);
    }
}

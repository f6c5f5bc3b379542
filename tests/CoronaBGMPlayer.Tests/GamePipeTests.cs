/*
 * Drives a playing Bgm through a GameClient connection and checks how its Controller's State,
 * Playing and CurrentPosition follow game events. Each test builds a player with Playing, connects
 * a client with a timeout and starts a match. It then polls with Bgm.WaitFor until the controller
 * reaches the expected value.
 */
using GameIPC;

namespace CoronaBGMPlayer.Tests;

public class GamePipeTests
{
    /// <summary>
    /// Writes a tone file a.wav into the player's folder, then plays a config that maps music id a
    /// to it under MenuTrack, with items appended so a test can add unit weights or FSM settings.
    /// </summary>
    private static Bgm Playing(string items = "")
    {
        var bgm = new Bgm();
        Bgm.Tone(Path.Combine(bgm.Folder, "a.wav"), 440);
        bgm.Play("<MusicFile MusicId=\"a\" Path=\"a.wav\" />" + Bgm.Track("MenuTrack", "a") + items);
        return bgm;
    }

    [Fact]
    public void GameChangesStateAndMutingStopsTheMusic()
    {
        using var bgm = Playing();
        using var game = new GameClient();
        game.Connect(TimeSpan.FromSeconds(5));

        game.StartMatch();
        Bgm.WaitFor(() => bgm.Controller.State == "NormalTrack");
        Assert.Equal("NormalTrack", bgm.Controller.LuaState);
        game.Mute();
        Bgm.WaitFor(() => !bgm.Controller.Playing);
        game.Unmute();
        Bgm.WaitFor(() => bgm.Controller.Playing);
    }

    [Fact]
    public void UnitWeightsAndPlayerDecideTheFight()
    {
        using var bgm = Playing("<UnitWeight UnitId=\"Tank\" Weight=\"5\" /><FsmConfig Interval=\"60\" FightThreshold=\"3\" AdvantageThreshold=\"2.5\" DisadvantageThreshold=\"2.5\" />");
        // With player 1 as the current player, the owner of a destroyed unit decides the
        // direction: player 2's loss gives AdvantageTrack below.
        bgm.Controller.CurrentPlayerIndex = 1;
        using var game = new GameClient();
        game.Connect(TimeSpan.FromSeconds(5));
        game.StartMatch();

        // One tank weighs 5, past the fight threshold of 3 that a unit of weight 1 would not reach.
        game.UnitDestroyed(2, "tank");
        Bgm.WaitFor(() => bgm.Controller.State == "AdvantageTrack");
        // "tank" and "TANK" both take the weight 5 of UnitId Tank, so unit ids match regardless of
        // case; player 1's loss then brings the state to FightTrack.
        game.UnitDestroyed(1, "TANK");
        Bgm.WaitFor(() => bgm.Controller.State == "FightTrack");
    }

    [Fact]
    public void DisconnectResetsAndTheReaderListensAgain()
    {
        using var bgm = Playing();
        using (var game = new GameClient())
        {
            game.Connect(TimeSpan.FromSeconds(5));
            game.StartMatch();
            Bgm.WaitFor(() => bgm.Controller.State == "NormalTrack");
            // Playback must pass 0.3 s so that the later check of a zero position shows a real
            // reset.
            Bgm.WaitFor(() => bgm.Controller.CurrentPosition > TimeSpan.FromSeconds(0.3));
        }

        // Disconnected sets the position back to zero, which stops playback.
        Bgm.WaitFor(() => !bgm.Controller.Playing);
        Assert.Equal(TimeSpan.Zero, bgm.Controller.CurrentPosition);
        // A second client can connect only if the reader listens again after the first one closed.
        using var again = new GameClient();
        again.Connect(TimeSpan.FromSeconds(10));
        bgm.Controller.Playing = true;
        // The lost connection ended the match on the native side.
        Bgm.WaitFor(() => bgm.Controller.State == "MenuTrack");
    }
}

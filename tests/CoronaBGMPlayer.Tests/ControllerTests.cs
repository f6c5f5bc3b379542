/*
 * Controller tests run through the Bgm helper, which plays into a WAV file so the output can be
 * measured. The tests cover jumping between tracks at a checkpoint, loading music from an
 * encrypted archive, saving and reloading a track list, and getting and setting properties by
 * name.
 */
using System.Collections.Immutable;
using System.IO.Compression;

namespace CoronaBGMPlayer.Tests;

public class ControllerTests
{
    [Fact]
    public void PlaysTrackListJumpingWhereTheConditionHoldsAtScaledVolume()
    {
        using var bgm = new Bgm();
        Bgm.Tone(Path.Combine(bgm.Folder, "a.wav"), 440);
        Bgm.Tone(Path.Combine(bgm.Folder, "b.wav"), 660);
        // The tone gain is 0.8 and the volume modifier is 0.5, so the expected peak is about 0.4,
        // hence the range 0.3 to 0.41 at 713.
        bgm.Controller.VolumeModifier = 0.5f;
        bgm.Play("<MusicFile MusicId=\"a\" Path=\"a.wav\" /><MusicFile MusicId=\"b\" Path=\"b.wav\" />"
            + Bgm.Track("A", "a", Bgm.CheckPoint("00:01", "state == 'MenuTrack'", Bgm.Jump("B", "00:00.2")))
            + Bgm.Track("B", "b"));

        // The wait passes only after the jump to B and after B has played beyond its 0.2 s
        // fade-in.
        Bgm.WaitFor(() => bgm.Controller.CurrentTrackId == "B" && bgm.Controller.CurrentPosition > TimeSpan.FromSeconds(0.3));
        Assert.True(bgm.Controller.Playing);
        // Messages is filled from the Controller's thread under the same lock.
        lock (bgm.Messages)
        {
            Assert.Contains(bgm.Messages, message => message is PropertyMessage<string>("CurrentTrackId", "B"));
        }
        Assert.InRange(bgm.OutputPeak(), 0.3f, 0.41f);
    }

    [Fact]
    public void PlaysMusicFromEncryptedArchive()
    {
        using var bgm = new Bgm();
        var tone = Path.Combine(bgm.Folder, "tone.wav");
        Bgm.Tone(tone, 440);
        using (var zip = new MemoryStream())
        {
            // leaveOpen is true so the memory stream survives disposing the archive and can be
            // rewound and encrypted.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                archive.CreateEntryFromFile(tone, "musics/a.wav");
            }
            zip.Position = 0;
            using var pak = File.Create(Path.Combine(bgm.Folder, "bgm.pak"));
            MusicStreamCrypto.GetEncryptedStream(zip).CopyTo(pak);
        }
        var toneLength = new FileInfo(tone).Length;
        // With the loose file deleted, the music can come only from inside bgm.pak.
        File.Delete(tone);
        // Another reader holding the archive open must not keep it from loading.
        using var reader = File.OpenRead(Path.Combine(bgm.Folder, "bgm.pak"));

        // The "-PAK-" entry names the archive, and the path of "a" is then found inside it.
        bgm.Play("<MusicFile MusicId=\"-PAK-\" Path=\"bgm.pak\" /><MusicFile MusicId=\"a\" Path=\"musics/a.wav\" />" + Bgm.Track("A", "a"));

        Bgm.WaitFor(() => bgm.Controller.CurrentPosition > TimeSpan.FromSeconds(0.5));
        // The stream taken from the archive must be as long as the original WAV file.
        Assert.Equal(toneLength, MusicStreamLibrary.GetStream("musics/a.wav")!.Length);
        Assert.True(bgm.OutputPeak() > 0.7f);
    }

    [Fact]
    public void SavedTrackListLoadsBackTheSame()
    {
        using var bgm = new Bgm();
        // This list uses a fractional time, an hour-long time, default destinations, a unit weight
        // and the FSM settings, so the round trip covers each of them.
        var path = bgm.TrackList("<MusicFile MusicId=\"a\" Path=\"music/a.wav\" />"
            + Bgm.Track("A", "a", Bgm.CheckPoint("00:01.5", "state == 'FightTrack'", Bgm.Jump("B", "00:00.25"), Bgm.Jump("A")) + Bgm.CheckPoint("1:02:03", "true", Bgm.Jump("A")))
            + Bgm.Track("B", "a")
            + "<UnitWeight UnitId=\"Tank\" Weight=\"2.5\" /><FsmConfig Interval=\"20\" FightThreshold=\"4\" AdvantageThreshold=\"2\" DisadvantageThreshold=\"3\" />");
        bgm.Controller.LoadXml(path);
        var saved = Path.Combine(bgm.Folder, "saved", "BGM.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
        bgm.Controller.SaveXml(saved);

        using var reloaded = new Bgm();
        reloaded.Controller.LoadXml(saved);

        Assert.Equal(Describe(bgm.Controller), Describe(reloaded.Controller));
        Assert.Equal(new FsmConfig { Interval = 20, FightThreshold = 4, AdvantageThreshold = 2, DisadvantageThreshold = 3 }, reloaded.Controller.FsmConfig);
        // The weight was written for "Tank" and is read back under "tank".
        Assert.Equal(2.5, reloaded.Controller.UnitWeights["tank"]);
        // The reloaded file lives in "saved", yet the music path still resolves against the first
        // list's folder.
        Assert.Equal(Path.Combine(bgm.Folder, "music", "a.wav"), reloaded.Controller.Musics["a"]);
        // Saving writes each track into a "tracks" folder next to the saved file.
        Assert.True(File.Exists(Path.Combine(bgm.Folder, "saved", "tracks", "A.xml")));

        // Tracks are sorted by Id, so the two descriptions match whatever order loading produces.
        static string Describe(Controller controller) => string.Join("\n", controller.Tracks.OrderBy(track => track.Id).Select(track =>
            $"{track.Id} {track.MusicId} {track.StartOffset} {track.Length} {track.BeatsPerMinutes}/{track.BeatsPerBar}: "
            + string.Join("; ", track.CheckPoints.Select(checkPoint => $"{checkPoint.Time} "
                + string.Join(",", checkPoint.Destinations.Select(destination => $"{destination.Key} => {string.Join(",", destination.Value.Select(Jump))}"))
                + " else " + string.Join(",", checkPoint.DefaultDestinations.Select(Jump))))));

        static string Jump(JumpTo jump) =>
            $"{jump.TargetTrackId}@{jump.TargetOffset} out {jump.FadeOutDelay}+{jump.FadeOutDuration} in {jump.TargetFadeInDelay}+{jump.TargetFadeInDuration}";
    }

    [Fact]
    public void PropertiesAreSetAndAnnouncedByName()
    {
        using var bgm = new Bgm();

        // Only the known set and the read are announced. Both unknown names add nothing, so
        // Messages holds exactly two entries.
        bgm.Controller.SetProperty(nameof(Controller.VolumeModifier), 0.25f);
        bgm.Controller.GetProperty(nameof(Controller.CurrentTrackId));
        bgm.Controller.GetProperty("NoSuchProperty");
        bgm.Controller.SetProperty("NoSuchProperty", 1);

        Assert.Equal(0.25f, bgm.Controller.VolumeModifier);
        // The null current track id is announced as the text "null" in an object-typed message.
        Assert.Equal(new IPropertyMessage[] { new PropertyMessage<float>("VolumeModifier", 0.25f), new PropertyMessage<object>("CurrentTrackId", "null") }, bgm.Messages);
    }
}

/*
 * Each test starts a PlaybackCoordinator over a new WorkerClient, writes WAV files into its own
 * temporary folder, and drives transport, queue and session calls. It asserts on Snapshot, Queue
 * and the coordinator's properties. Playback runs in a worker, so time-dependent state is only
 * seen after Poll. Until therefore polls every 20 ms until a condition holds and fails after about
 * six seconds. Every coordinator is disposed asynchronously at the end of its test, and Dispose
 * removes the folder.
 */
using LandeNo.Player.Controller;
using LandeNo.Player.Protocol;

namespace LandeNo.Player.Tests;

/// <summary>
/// Drives PlaybackCoordinator as the app composes it: the real WorkerClient and worker process
/// (playing through the stand-in output here), on WAV files each test writes.
/// </summary>
public sealed class PlaybackCoordinatorTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("player-tests").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>A 440 Hz tone at half scale, 16-bit stereo unless told otherwise.</summary>
    private string Wave(string name, double seconds, int rate = 8000, short bits = 16, short channels = 2)
    {
        var path = Path.Combine(folder, name);
        // Frames are samples per channel: 2 seconds at 8000 Hz gives 16,000 frames. Block is bytes
        // per frame (4 for 16-bit stereo), so the data chunk holds 64,000 bytes.
        var frames = (int)(seconds * rate);
        short block = (short)(channels * bits / 8);
        using var writer = new BinaryWriter(File.Create(path));
        // The RIFF size counts the 36 header bytes after it plus the data, so 16,000 frames of 4
        // bytes give 64,036.
        writer.Write("RIFF"u8); writer.Write(36 + frames * block); writer.Write("WAVEfmt "u8);
        // A 16-byte fmt chunk with format 1 (integer PCM), then channels, sample rate, byte rate
        // (rate × block), block align and bits per sample.
        writer.Write(16); writer.Write((short)1); writer.Write(channels); writer.Write(rate); writer.Write(rate * block); writer.Write(block); writer.Write(bits);
        writer.Write("data"u8); writer.Write(frames * block);
        for (var i = 0; i < frames * channels; i++)
        {
            // i / channels is integer division, so both channels of one frame get the same sample.
            var value = 0.5 * Math.Sin(2 * Math.PI * 440 * (i / channels) / rate);
            // 8-bit WAV samples are unsigned around 128, while 16-bit ones are signed. At half
            // scale the 16-bit peak is about 16,383.
            if (bits == 8) writer.Write((byte)(128 + value * 127)); else writer.Write((short)(value * short.MaxValue));
        }
        return path;
    }

    private static PlaybackCoordinator Start(PlaybackMode mode = PlaybackMode.Sequential) => new(new WorkerClient(), mode);

    private static async Task Until(PlaybackCoordinator player, Func<bool> condition)
    {
        for (var wait = 0; !condition(); wait += 20)
        {
            // The counter grows by 20 each round, so the limit allows about 300 polls.
            Assert.True(wait < 6000, $"Timed out in state {player.Snapshot.State} at {player.Snapshot.Position}s.");
            await Task.Delay(20);
            await player.Poll();
        }
    }

    private static string Current(PlaybackCoordinator player) => Path.GetFileName(player.Queue.Current?.Path ?? "");

    [Fact]
    public async Task Adding_files_plays_the_first_and_transport_volume_and_mute_reach_the_worker()
    {
        await using var player = Start();
        var first = Wave("a.wav", 2);
        // The list repeats a.wav and names a missing file. Both are rejected, leaving two items
        // and a rejected count of 2.
        await player.Add([first, Wave("b.wav", 2), first, Path.Combine(folder, "missing.wav")]);

        Assert.Equal(2, player.Queue.Items.Count);
        Assert.Equal(2, player.LastRejectedCount);
        Assert.Equal("a.wav", Current(player));
        Assert.Equal("Playing", player.Snapshot.State);
        Assert.Equal("WAV PCM · 8 kHz · 16-bit", player.Snapshot.Source!.Summary);
        // 16,000 frames at 8000 Hz is 2 seconds, compared to two decimal places.
        Assert.Equal(2, player.Snapshot.Duration, 2);

        await Until(player, () => player.Snapshot.Position > 0.4);
        var levels = player.Snapshot.Levels!;
        // The half-scale tone at the coordinator's starting volume of 0.65.
        Assert.InRange(levels.Left, 0.31, 0.34);
        Assert.InRange(levels.Right, 0.31, 0.34);
        // 440 Hz lies in the band whose bounds hold it, and that band is the strongest.
        var spectrum = levels.Spectrum!;
        var band = Array.IndexOf(spectrum.Amplitudes, spectrum.Amplitudes.Max());
        // Bands split LowHz to HighHz geometrically into 24 parts. Band k runs from
        // LowHz·(HighHz/LowHz)^(k/24) to the same expression with k + 1.
        Assert.InRange(440, spectrum.LowHz * Math.Pow(spectrum.HighHz / spectrum.LowHz, band / 24.0), spectrum.LowHz * Math.Pow(spectrum.HighHz / spectrum.LowHz, (band + 1) / 24.0));

        await player.SetVolume(0.5, mute: true);
        Assert.True(player.Muted);
        // The meter must fall to exactly zero while muted. Unmuting at volume 0.5 must bring it
        // back near 0.5 × 0.5 = 0.25.
        await Until(player, () => player.Snapshot.Levels?.Left == 0);
        await player.SetVolume(0.5, mute: false);
        await Until(player, () => player.Snapshot.Levels?.Left is > 0.24 and < 0.26);

        await player.PlayPause();
        Assert.Equal("Paused", player.Snapshot.State);
        var held = player.Snapshot.Position;
        await Task.Delay(150);
        await player.Poll();
        // Position must not move while paused, even after a poll that would pick up worker
        // progress.
        Assert.Equal(held, player.Snapshot.Position);

        await player.Seek(1.5);
        Assert.Equal(1.5, player.Snapshot.Position, 2);
        await player.Stop();
        // Stop keeps the track loaded (Ready) and rewinds to zero.
        Assert.Equal(("Ready", 0.0), (player.Snapshot.State, player.Snapshot.Position));
    }

    [Fact]
    public async Task Sources_the_probe_refuses_fault_with_the_reason()
    {
        await using var player = Start();
        var junk = Path.Combine(folder, "junk.wav");
        File.WriteAllText(junk, "not a wave");
        await player.Add([junk]);
        // The probe's refusal reason becomes Snapshot.Error.
        Assert.Equal(("Faulted", "Not RIFF/WAVE."), (player.Snapshot.State, player.Snapshot.Error));

        // The writer produces a valid 8-bit file, but the probe refuses those PCM parameters.
        await player.Add([Wave("eight.wav", 0.2, bits: 8)]);
        await player.Select(player.Queue.Items[1].Id);
        Assert.Equal(("Faulted", "Unsupported PCM parameters."), (player.Snapshot.State, player.Snapshot.Error));
        // Play on a faulted track tries the load again.
        await player.PlayPause();
        // The retry fails the same way, so the state stays Faulted.
        Assert.Equal("Faulted", player.Snapshot.State);
        // The saved session's loader drops what the probe refuses with these, instead of failing.
        Assert.Throws<IOException>(() => SourceProbe.Read(junk));
        Assert.Throws<NotSupportedException>(() => SourceProbe.Read(player.Queue.Items[1].Path));
    }

    [Fact]
    public async Task Next_and_previous_follow_sequential_repeat_and_shuffle_modes()
    {
        await using var player = Start();
        await player.Add([Wave("a.wav", 2), Wave("b.wav", 2), Wave("c.wav", 2)]);
        // At the first track in sequential mode there is no previous one.
        Assert.False(player.CanMove(-1));
        await player.Next(1);
        await player.Next(1);
        Assert.Equal(("c.wav", "Playing"), (Current(player), player.Snapshot.State));
        Assert.False(player.CanMove(1));
        await player.Next(1);
        // In sequential mode, Next at the last track does nothing rather than wrapping.
        Assert.Equal("c.wav", Current(player));

        await player.SetPlaybackMode(PlaybackMode.RepeatQueue);
        await player.Next(1);
        Assert.Equal("a.wav", Current(player));
        await player.Next(-1);
        // Repeat-queue wraps both ways: forward from c to a, then back from a to c.
        Assert.Equal("c.wav", Current(player));

        await player.SetPlaybackMode(PlaybackMode.Shuffle);
        // Shuffle starts with no history here, so there is no previous track.
        Assert.False(player.CanMove(-1));
        var visited = new List<string> { Current(player) };
        await player.Next(1); visited.Add(Current(player));
        await player.Next(1); visited.Add(Current(player));
        // Two moves from the current track visit all three tracks with no repeat.
        Assert.Equal(["a.wav", "b.wav", "c.wav"], visited.Order());
        await player.Next(-1);
        // Previous and next walk the recorded shuffle history instead of drawing new tracks.
        Assert.Equal(visited[1], Current(player));
        await player.Next(1);
        Assert.Equal(visited[2], Current(player));
        // Adding to the queue keeps the shuffle history.
        await player.Add([Wave("d.wav", 2)]);
        await player.Next(-1);
        Assert.Equal(visited[1], Current(player));
    }

    [Fact]
    public async Task A_track_that_ends_advances_and_the_last_one_stops_unless_repeated()
    {
        await using var player = Start();
        await player.Add([Wave("a.wav", 0.3), Wave("b.wav", 0.3)]);
        // The 0.3-second track must finish on its own and hand over to b.wav.
        await Until(player, () => Current(player) == "b.wav");
        Assert.Equal("Playing", player.Snapshot.State);
        await Until(player, () => player.Snapshot.State == "Ready");
        // After the last track ends in sequential mode, b.wav stays current, rewound to zero in
        // Ready.
        Assert.Equal(("b.wav", 0.0), (Current(player), player.Snapshot.Position));

        await player.SetPlaybackMode(PlaybackMode.RepeatOne);
        await player.PlayPause();
        var late = false;
        // late latches once the position passes 0.2. The condition then succeeds only when a later
        // position is back below 0.15 while Playing, which means the track restarted and did not
        // just begin.
        await Until(player, () => (late |= player.Snapshot.Position > 0.2) && player.Snapshot is { State: "Playing", Position: < 0.15 });
        Assert.Equal("b.wav", Current(player));
    }

    [Fact]
    public async Task Remove_reorder_and_clear_edit_the_queue_and_unload_the_current_track()
    {
        await using var player = Start();
        await player.Add([Wave("a.wav", 2), Wave("b.wav", 2), Wave("c.wav", 2)]);
        Guid Id(string name) => player.Queue.Items.Single(x => x.Name == name).Id;
        string Order() => string.Join(",", player.Queue.Items.Select(x => x.Name[0]));

        // Reorder moves the listed items before the target. A null target moves them to the end in
        // the order given.
        await player.Reorder([Id("c.wav")], Id("a.wav"));
        Assert.Equal("c,a,b", Order());
        await player.Reorder([Id("c.wav"), Id("b.wav")], null);
        Assert.Equal("a,c,b", Order());
        // The target c is itself among the moved items, and the order comes out unchanged.
        await player.Reorder([Id("a.wav"), Id("c.wav")], Id("c.wav"));
        Assert.Equal("a,c,b", Order());

        await player.Remove(Id("b.wav"));
        // Removing a track other than the current one leaves playback running.
        Assert.Equal(("a,c", "Playing"), (Order(), player.Snapshot.State));
        await player.Remove(Id("a.wav"));
        // Removing the current track unloads it, leaving no current id and state Empty, though c
        // stays queued.
        Assert.Equal(("c", "Empty", null), (Order(), player.Snapshot.State, player.Queue.CurrentId));
        await player.PlayPause();
        // Play with no current track starts the first remaining item.
        Assert.Equal(("c.wav", "Playing"), (Current(player), player.Snapshot.State));
        await player.Clear();
        Assert.Equal((0, "Empty"), (player.Queue.Items.Count, player.Snapshot.State));
    }

    [Fact]
    public async Task Restore_loads_the_saved_track_or_falls_back_as_described()
    {
        var junk = Path.Combine(folder, "junk.wav");
        File.WriteAllText(junk, "not a wave");
        // bad is unreadable and a and b are real files.
        QueueEntry bad = new(Guid.NewGuid(), junk), a = new(Guid.NewGuid(), Wave("a.wav", 2)), b = new(Guid.NewGuid(), Wave("b.wav", 2));

        await using (var player = Start())
        {
            // The third entry repeats a's path under a new id.
            await player.Restore([a, b, a with { Id = Guid.NewGuid() }], b.Id, 1.4, true);
            // The duplicate path is dropped (rejected count 1), volume 1.4 comes back as 1.0, and
            // the saved track b is loaded and playing.
            Assert.Equal(("b.wav", "Playing", 1.0, true, 1), (Current(player), player.Snapshot.State, player.Volume, player.Muted, player.LastRejectedCount));
            await player.Restore([a], a.Id, 1, false);
            // A second Restore into a non-empty session faults instead of replacing the queue.
            Assert.Equal(("Faulted", "Restore requires an empty session."), (player.Snapshot.State, player.Snapshot.Error));
        }
        await using (var player = Start())
        {
            await player.Restore([bad, a, b], bad.Id, 0.5, false);
            // The saved track can't be probed, so a.wav, the next entry, becomes current without
            // playing, and RestoreFallback is set.
            Assert.Equal(("a.wav", "Ready", true), (Current(player), player.Snapshot.State, player.RestoreFallback));
        }
        await using (var player = Start())
        {
            await player.Restore([bad], bad.Id, 0.5, false);
            // The unreadable entry stays queued, but nothing becomes current.
            Assert.Equal((null, "Ready", true, 1), (player.Queue.CurrentId, player.Snapshot.State, player.RestoreFallback, player.Queue.Items.Count));
        }
        await using (var player = Start())
        {
            await player.Restore([a, b], null, 0.5, false);
            // With no saved current id the first entry is loaded Ready, and this does not count as
            // a fallback.
            Assert.Equal(("a.wav", "Ready", false), (Current(player), player.Snapshot.State, player.RestoreFallback));
        }
    }

    [Fact]
    public async Task Capture_for_close_returns_the_session_and_freezes_the_queue()
    {
        await using var player = Start();
        await player.Add([Wave("a.wav", 2), Wave("b.wav", 2)]);
        await player.SetVolume(0.3, mute: true);
        var (queue, current, volume, muted) = await player.CaptureForClose();
        Assert.Equal((2, player.Queue.Items[0].Id, 0.3, true), (queue.Length, current, volume, muted));
        await player.Add([Wave("c.wav", 2)]);
        await player.Clear();
        // After capture, Add and Clear leave the queue at its two captured items.
        Assert.Equal(2, player.Queue.Items.Count);
    }
}

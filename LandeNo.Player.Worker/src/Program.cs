using System.Text;
using System.Text.Json;
using LandeNo.Player.Protocol;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace LandeNo.Player.Worker;

/// <summary>
/// The player's audio worker: reads one Command a line on stdin and answers each with one Snapshot
/// line on stdout, until stdin closes. Sound goes to the Windows audio device; elsewhere to the
/// stand-in output (stubs/LandeNo.Player.AudioStub).
/// </summary>
public static class Program
{
    public static void Main()
    {
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        using var engine = new PlaybackEngine(() => OperatingSystem.IsWindows() ? new WaveOut() : new StandInOutput());
        while (input.ReadLine() is { } line)
        {
            Snapshot reply;
            try { reply = engine.Handle(JsonSerializer.Deserialize<Command>(line) ?? throw new JsonException("Empty command.")); }
            // A command that cannot be carried out is answered Faulted; the loaded source stays.
            catch (Exception error) { reply = engine.Current() with { State = "Faulted", Error = error.Message, Levels = null }; }
            output.WriteLine(JsonSerializer.Serialize(reply));
        }
    }
}

/// <summary>One loaded source: file reader, volume, level tap and output device.</summary>
public sealed class PlaybackEngine(Func<IWavePlayer> createOutput) : IDisposable
{
    private IWavePlayer? output;
    private WaveFileReader? reader;
    private VolumeSampleProvider? volume;
    private LevelTap? tap;
    private string state = "Empty";
    private string? path, error;
    private SourceInfo? source;
    private float level = 1;

    public Snapshot Handle(Command command)
    {
        switch (command.Action)
        {
            case "Load": Load(command.Path ?? throw new ArgumentException("Load needs a path.")); break;
            case "Unload": Release(); state = "Empty"; path = error = null; break;
            case "Play" when reader is not null:
                if (state == "Ended") Seek(0);
                output!.Play(); state = "Playing"; break;
            case "Pause" when state == "Playing": output!.Pause(); state = "Paused"; break;
            case "Stop" when reader is not null: output!.Stop(); Seek(0); state = "Ready"; break;
            case "Seek" when reader is not null:
                Seek(command.Value);
                if (state == "Ended") state = "Ready";
                break;
            case "Volume":
                level = (float)Math.Clamp(command.Value, 0, 1);
                if (volume is not null) volume.Volume = level;
                break;
            case "Load" or "Unload" or "Play" or "Pause" or "Stop" or "Seek" or "Status": break;
            default: throw new NotSupportedException("Unknown command: " + command.Action);
        }
        // The device stops by itself only when the source runs out.
        if (state == "Playing" && output!.PlaybackState == PlaybackState.Stopped) state = "Ended";
        return Current();
    }

    public Snapshot Current()
    {
        var duration = reader?.TotalTime.TotalSeconds ?? 0;
        double position;
        lock (tap?.Gate ?? this) position = reader?.CurrentTime.TotalSeconds ?? 0;
        return new(state, path, Math.Min(position, duration), duration, error, source,
            reader is null ? null : new TrackTags("", "", "", duration), state == "Playing" ? tap?.Levels() : null);
    }

    /// <summary>The source is checked by the PCM probe first, so only what it accepts is played.</summary>
    private void Load(string file)
    {
        Release();
        path = file;
        error = null;
        try
        {
            var info = SourceProbe.Read(file);
            reader = new WaveFileReader(file);
            volume = new VolumeSampleProvider(reader.ToSampleProvider()) { Volume = level };
            tap = new LevelTap(volume);
            output = createOutput();
            output.Init(tap);
            source = new(info.Format, info.SampleRate, info.BitDepth, true, info.Channels);
            state = "Ready";
        }
        catch (Exception failure)
        {
            Release();
            state = "Faulted";
            error = failure.Message;
        }
    }

    private void Seek(double seconds)
    {
        lock (tap!.Gate)
        {
            var frames = (long)(Math.Clamp(seconds, 0, reader!.TotalTime.TotalSeconds) * reader.WaveFormat.SampleRate);
            reader.Position = Math.Min(frames * reader.WaveFormat.BlockAlign, reader.Length);
            tap.Clear();
        }
    }

    private void Release()
    {
        output?.Dispose();
        reader?.Dispose();
        output = null; reader = null; volume = null; tap = null; source = null;
    }

    public void Dispose() => Release();
}

/// <summary>
/// Passes the samples on to the device and keeps the last 2048 frames it handed over, from which
/// the levels at the play position are measured: peak per channel, a 64-point waveform and a
/// 24-band spectrum.
/// </summary>
public sealed class LevelTap(ISampleProvider source) : ISampleProvider
{
    private const int Size = 2048, Bands = 24;
    private readonly float[] left = new float[Size], right = new float[Size];
    private int write;
    public object Gate { get; } = new();
    public WaveFormat WaveFormat => source.WaveFormat;

    public int Read(Span<float> buffer)
    {
        lock (Gate)
        {
            var read = source.Read(buffer);
            var channels = WaveFormat.Channels;
            for (var i = 0; i + channels <= read; i += channels)
            {
                left[write] = buffer[i];
                right[write] = buffer[i + channels - 1];
                write = (write + 1) % Size;
            }
            return read;
        }
    }

    public void Clear() { lock (Gate) { Array.Clear(left); Array.Clear(right); } }

    public AudioLevels Levels()
    {
        var l = new float[Size]; var r = new float[Size]; var mono = new float[Size];
        lock (Gate)
            for (var i = 0; i < Size; i++) { l[i] = left[(write + i) % Size]; r[i] = right[(write + i) % Size]; }
        double peakLeft = 0, peakRight = 0;
        for (var i = 0; i < Size; i++)
        {
            peakLeft = Math.Max(peakLeft, Math.Abs(l[i]));
            peakRight = Math.Max(peakRight, Math.Abs(r[i]));
            mono[i] = (l[i] + r[i]) / 2;
        }
        var waveform = new double[64];
        for (var i = 0; i < waveform.Length; i++) waveform[i] = mono[i * Size / waveform.Length];
        var rate = WaveFormat.SampleRate;
        var bins = new Complex[Size / 2 + 1];
        new FftProcessor(Size, FftWindowType.Hann).RealForward(mono, bins);
        double low = 20, high = Math.Min(20000, rate / 2.0);
        var amplitudes = new double[Bands];
        for (var band = 0; band < Bands; band++)
        {
            // Log-spaced bands; each takes its strongest bin, at least the one nearest its centre.
            double from = low * Math.Pow(high / low, band / (double)Bands), to = low * Math.Pow(high / low, (band + 1.0) / Bands);
            int first = (int)Math.Ceiling(from * Size / rate), last = Math.Max(first, (int)Math.Floor(to * Size / rate));
            first = Math.Min(first, bins.Length - 1); last = Math.Min(last, bins.Length - 1);
            for (var k = first; k <= last; k++)
                // A full-scale sine gives a bin of 1/4 after the 1/N scale and the Hann window's 1/2.
                amplitudes[band] = Math.Max(amplitudes[band], Math.Min(1, 4 * Math.Sqrt(bins[k].X * bins[k].X + bins[k].Y * bins[k].Y)));
        }
        return new(peakLeft, peakRight, waveform, Spectrum: new(amplitudes, low, high, rate, Size));
    }
}

// STAND-IN, not a real audio device. The player's worker (LandeNo.Player.Worker) sends sound to
// the Windows audio device through NAudio's WaveOut; where no device exists (Linux, this
// build machine, the tests) it uses this stand-in instead. It pulls the samples at the source's
// own rate and discards them, so the play position, the end of a track and the levels move as on
// a device, and nothing is heard.
using System.Diagnostics;
using NAudio.Wave;

namespace LandeNo.Player.Worker;

public sealed class StandInOutput : IWavePlayer
{
    private IWaveProvider? source;
    private Thread? thread;
    private volatile PlaybackState state = PlaybackState.Stopped;

    public PlaybackState PlaybackState => state;
    public float Volume { get; set; } = 1;
    public WaveFormat OutputWaveFormat => source!.WaveFormat;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => source = waveProvider;

    public void Play()
    {
        if (state == PlaybackState.Playing) return;
        if (state == PlaybackState.Paused) { state = PlaybackState.Playing; return; }
        thread?.Join();
        state = PlaybackState.Playing;
        thread = new Thread(Pull) { IsBackground = true };
        thread.Start();
    }

    public void Pause()
    {
        if (state == PlaybackState.Playing) state = PlaybackState.Paused;
    }

    public void Stop()
    {
        state = PlaybackState.Stopped;
        if (thread != Thread.CurrentThread) thread?.Join();
        thread = null;
    }

    private void Pull()
    {
        var format = source!.WaveFormat;
        var buffer = new byte[format.AverageBytesPerSecond / 10 / format.BlockAlign * format.BlockAlign];
        var clock = Stopwatch.StartNew();
        long sent = 0;
        while (state != PlaybackState.Stopped)
        {
            if (state == PlaybackState.Paused)
            {
                Thread.Sleep(10);
                clock.Restart();
                sent = 0;
                continue;
            }
            // Bytes due by now at the source's rate, in whole frames.
            var due = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond) / format.BlockAlign * format.BlockAlign;
            while (sent < due && state == PlaybackState.Playing)
            {
                var read = source.Read(buffer.AsSpan(0, (int)Math.Min(buffer.Length, due - sent)));
                if (read == 0)
                {
                    state = PlaybackState.Stopped;
                    PlaybackStopped?.Invoke(this, new StoppedEventArgs());
                    return;
                }
                sent += read;
            }
            Thread.Sleep(10);
        }
    }

    public void Dispose() => Stop();
}

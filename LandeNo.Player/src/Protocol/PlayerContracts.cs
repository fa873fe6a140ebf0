/*
 * Records that carry source format details, commands, and level and spectrum data for the player
 * protocol.
 */
using System.Buffers;
using System.Text.Json;
using LandeNo.Player.Core;
namespace LandeNo.Player.Protocol;

/// <summary>
/// Each part falls back to N/A, and 44100 Hz renders as "44.1 kHz" whatever the current culture.
/// </summary>
public sealed record SourceInfo(string Format,int SampleRate,int? BitDepth,bool DepthApplicable,int Channels){public string Summary=>$"{(string.IsNullOrWhiteSpace(Format)||Format=="Unknown"?"N/A":Format)} · {(SampleRate>0?(SampleRate/1000d).ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)+" kHz":"N/A")} · {(BitDepth is {} b&&b>0?b+"-bit":"N/A")}";}

public sealed record Command(string Action,string? Path=null,double Value=0);

public sealed record SpectrumFrame(double[] Amplitudes,double LowHz,double HighHz,int SampleRate,int FftSize);

public sealed record AudioLevels(double Left,double Right,double[] Waveform,double[]? Minimum=null,double[]? Maximum=null,SpectrumFrame? Spectrum=null);

using LandeNo.Player.Core;
namespace LandeNo.Player.Protocol;

/// <summary>
/// The worker's answer to every Command. State is Empty, Ready, Playing, Paused, Ended or Faulted;
/// Error carries the reason of a Faulted state; Position and Duration are seconds.
/// </summary>
public sealed record Snapshot(string State,string? Path,double Position,double Duration,string? Error,SourceInfo? Source,TrackTags? Tags,AudioLevels? Levels);

/// <summary>Duration is in seconds; empty text means the source names no value.</summary>
public sealed record TrackTags(string Title,string Artist,string Album,double Duration);

public sealed record QueueEntry(Guid Id,string Path){public string Name=>System.IO.Path.GetFileName(Path);}

public static class SourceProbe{
 /// <summary>Throws IOException (missing, unreadable or malformed), ArgumentException or NotSupportedException (not integer PCM WAV).</summary>
 public static AudioInfo Read(string path){using var stream=File.OpenRead(path);try{return PcmWaveProbe.Read(stream);}catch(InvalidDataException malformed){throw new IOException(malformed.Message,malformed);}}
}

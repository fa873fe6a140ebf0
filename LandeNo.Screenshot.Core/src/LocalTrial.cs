/*
 * Tracks a seven-day trial in a directory with primary and checkpoint JSON copies, and also reads
 * any leftover .pending files. An exclusive lock file serialises the work. When a valid record
 * exists, Check and Start both merge the copies, stamp the current time and rewrite both copies.
 * Only Start creates a record when none exists.
 */
using System.IO;
using System.Text.Json;
namespace LandeNo.Screenshot.Core;
public readonly record struct TrialAccess(TrialStatus Status,DateTimeOffset? ExpiresUtc=null);
public sealed class LocalTrial(string directory,TimeProvider clock){
  public TrialAccess Check()=>Evaluate(false);
  public TrialAccess Start()=>Evaluate(true);
  private TrialAccess Evaluate(bool start){
    try{
      Directory.CreateDirectory(directory);
      // FileShare.None makes other processes fail here until the evaluation returns; that failure
      // is reported as Unavailable.
      using var guard=new FileStream(Path.Combine(directory,"trial.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
      var primary=Path.Combine(directory,"trial.json");var secondary=Path.Combine(directory,"trial.checkpoint.json");
      // Pending files are read so that a write cut off before its move is still counted.
      var reads=new[]{Read(primary),Read(secondary),Read(primary+".pending"),Read(secondary+".pending")};
      var states=reads.Where(entry=>entry.State is not null).Select(entry=>entry.State!).ToArray();
      var now=clock.GetUtcNow();
      State current;
      if(states.Length==0){
        // Existing but invalid main files give Unavailable rather than a fresh trial.
        if(reads[0].Exists||reads[1].Exists)return new(TrialStatus.Unavailable);
        if(!start)return new(TrialStatus.Available);
        current=new State(1,now,now);
      }else current=new State(1,states.Min(item=>item.StartedUtc),states.Max(item=>item.LastSeenUtc));
      var expires=current.StartedUtc.AddDays(7);
      // A clock earlier than the last-seen time returns ClockError without writing.
      if(now<current.LastSeenUtc)return new(TrialStatus.ClockError,expires);
      current=current with{LastSeenUtc=now};
      Write(secondary,current);Write(primary,current);
      return new(now<expires?TrialStatus.Active:TrialStatus.Expired,expires);
    }catch(Exception exception)when(exception is IOException or UnauthorizedAccessException){
      return new(TrialStatus.Unavailable);
    }
  }
  private static (bool Exists,State? State) Read(string path){
    try{
      using var stream=File.OpenRead(path);if(stream.Length>4096)return(true,null);
      var result=JsonSerializer.Deserialize<State>(stream);
      // The start must allow AddDays(7) without overflow.
      return(true,result is {Version:1,StartedUtc:var started,LastSeenUtc:var seen} && started!=default && seen>=started &&
        started<=DateTimeOffset.MaxValue.AddDays(-7)?result:null);
    }catch(FileNotFoundException){return(false,null);
    }catch(JsonException){return(true,null);
    }
  }
  private static void Write(string path,State state){
    var pending=path+".pending";
    using(var stream=new FileStream(pending,FileMode.Create,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(stream,state);stream.Flush(true);}
    // The pending file is flushed to disk before it replaces the target.
    File.Move(pending,path,true);
  }
  private sealed record State(int Version,DateTimeOffset StartedUtc,DateTimeOffset LastSeenUtc);
}

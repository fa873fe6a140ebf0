/*
 * Serialises playback commands sent through a worker client alongside edits to a play queue.
 * Public operations go through Run, which holds a single-slot semaphore, so queue changes and
 * worker commands never interleave. Each worker reply replaces Snapshot, and Changed fires after
 * every operation. The traversal object must be synchronised or reset whenever the queue changes.
 * Poll advances to the next track when one ends. CaptureForClose and DisposeAsync set closing so
 * that later commands return without doing anything.
 */
namespace LandeNo.Player.Controller;
using LandeNo.Player.Protocol;
public sealed class PlaybackCoordinator : IAsyncDisposable
{
  /// <summary>
  /// The semaphore has one slot, so only one command or poll runs against the worker and queue at a
  /// time.
  /// </summary>
  private WorkerClient worker; private readonly SemaphoreSlim commands;
  private bool closing; private readonly PlaybackTraversal traversal;
  public PlaybackCoordinator(WorkerClient client, PlaybackMode mode=PlaybackMode.Sequential){ worker=client; commands=new(1,1); traversal=new(mode); Queue=new(); Snapshot=new("Empty",null,0,0,null,null,null,null); Volume=.65; }
  public PlaybackMode PlaybackMode=>traversal.Mode; public bool CanMove(int direction)=>traversal.CanMove(Queue,direction);
  public Task SetPlaybackMode(PlaybackMode value)=>Run(()=>{ traversal.SetMode(value,Queue); return Task.CompletedTask; });
  public PlayQueue Queue { get; } public Snapshot Snapshot { get; private set; } public double Volume { get; private set; } public bool Muted { get; private set; }
  public int LastRejectedCount { get; private set; } public bool RestoreFallback { get; private set; }
  public event Action? Changed;
  /// <summary>
  /// Once closing is set, calls return without acting; closing is checked again after the wait
  /// because a close may start while this call is waiting. A timeout throws before anything runs
  /// and skips Changed. Any exception from the action does not reach the caller: it becomes a
  /// Faulted snapshot, and Changed still fires.
  /// </summary>
  private async Task Run(Func<Task> action){ if(closing)return; if(!await commands.WaitAsync(TimeSpan.FromSeconds(5))) throw new TimeoutException("Audio command queue is busy."); try{ if(!closing)await action(); }catch(Exception e){ Snapshot=new("Faulted",null,0,0,e.Message,null,null,null); }finally{ commands.Release(); Changed?.Invoke(); } }
  /// <summary>
  /// The whole Snapshot is replaced by the reply, so later State checks always read the outcome of
  /// the last command.
  /// </summary>
  private async Task Apply(Command command){ Snapshot=await worker.Send(command); }
  /// <summary>
  /// Volume is clamped, so 1.4 becomes 1, and the worker receives 0 while muted. The saved current
  /// track is played only if it loads Ready. Otherwise RestoreFallback is set, and the first other
  /// entry is loaded and its volume sent, but it is not played. If there is no other entry or it
  /// also fails, the player unloads and deselects and shows a Ready state with no track. With no
  /// saved current track, the first entry is loaded but not played. The empty-session check throws
  /// inside Run, so it surfaces as Faulted.
  /// </summary>
  public Task Restore(IEnumerable<QueueEntry> entries,Guid? currentId,double volume,bool muted)=>Run(async()=>{ if(Queue.Items.Count>0)throw new InvalidOperationException("Restore requires an empty session."); Queue.Items.AddRange(QueueContract.Normalize(entries,out var rejected)); LastRejectedCount=rejected; Volume=Math.Clamp(volume,0,1); Muted=muted; if(currentId is Guid id && Queue.Items.Find(x=>x.Id==id) is QueueEntry entry){ Queue.Select(id); await Apply(new("Load",entry.Path,0)); if(Snapshot.State=="Ready"){await Apply(new("Volume",null,Muted?0:Volume));await Apply(new("Play",null,0));}else{RestoreFallback=true;var fallback=Queue.Items.FirstOrDefault(x=>x.Id!=id);if(fallback is not null){Queue.Select(fallback.Id);await Apply(new("Load",fallback.Path,0));}if(fallback is null||Snapshot.State!="Ready"){await Apply(new("Unload",null,0));Queue.Deselect();Snapshot=new("Ready",null,0,0,null,null,null,null);}else await Apply(new("Volume",null,Muted?0:Volume));}}else if(Queue.Items.Count>0){Queue.Select(Queue.Items[0].Id);await Apply(new("Load",Queue.Items[0].Path,0));if(Snapshot.State=="Ready")await Apply(new("Volume",null,Muted?0:Volume));else{await Apply(new("Unload",null,0));Queue.Deselect();Snapshot=new("Ready",null,0,0,null,null,null,null);RestoreFallback=true;}}traversal.Reset(Queue); });
  /// <summary>
  /// Volume and Play are sent only when Load reports Ready; on failure the Load reply stays as the
  /// snapshot.
  /// </summary>
  private async Task SelectCore(QueueEntry entry){ Queue.Select(entry.Id); await Apply(new("Load",entry.Path,0)); if(Snapshot.State=="Ready"){await Apply(new("Volume",null,Muted?0:Volume));await Apply(new("Play",null,0));} }
  /// <summary>
  /// New paths are appended after the existing items before normalising, so LastRejectedCount
  /// covers the whole combined queue. The first item is auto-selected only when nothing is current.
  /// </summary>
  public Task Add(IEnumerable<string> paths)=>Run(async()=>{var entries=paths.Select(path=>new QueueEntry(Guid.NewGuid(),path));var normalized=QueueContract.Normalize(Queue.Items.Concat(entries),out var rejected);LastRejectedCount=rejected;Queue.Items.Clear();Queue.Items.AddRange(normalized);traversal.Synchronize(Queue);if(Queue.Current is null&&Queue.Items.Count>0){await SelectCore(Queue.Items[0]);traversal.Reset(Queue);}});
  public Task Select(Guid id)=>Run(async()=>{if(Queue.Items.Find(x=>x.Id==id) is QueueEntry entry)await SelectCore(entry);traversal.Reset(Queue);});
  /// <summary>
  /// A null result from the traversal means there is nowhere to move, and nothing is sent.
  /// </summary>
  public Task Next(int direction)=>Run(async()=>{var entry=traversal.Move(Queue,direction);if(entry is not null)await SelectCore(entry);});
  /// <summary>
  /// A Faulted or Empty state reloads the current entry instead of toggling pause.
  /// </summary>
  public Task PlayPause()=>Run(async()=>{if(Queue.Current is null){if(Queue.Items.Count>0) { await SelectCore(Queue.Items[0]); traversal.Reset(Queue); }return;}if(Snapshot.State is "Faulted" or "Empty")await SelectCore(Queue.Current);else await Apply(new(Snapshot.State=="Playing"?"Pause":"Play",null,0));});
  public Task Stop()=>Run(async()=>{ if(Queue.Current is not null)await Apply(new("Stop",null,0)); });
  public Task Seek(double seconds)=>Run(async()=>{ if(Queue.Current is not null)await Apply(new("Seek",null,seconds)); });
  public Task SetVolume(double volume,bool? mute=null)=>Run(async()=>{ Volume=Math.Clamp(volume,0,1); if(mute is not null)Muted=mute.Value; if(Queue.Current is not null&&Snapshot.State!="Faulted")await Apply(new("Volume",null,Muted?0:Volume)); });
  /// <summary>
  /// The current track is unloaded before its entry is removed from the queue.
  /// </summary>
  public Task Remove(Guid id)=>Run(async()=>{ if(id==Queue.CurrentId){await Apply(new("Unload",null,0));Snapshot=new("Empty",null,0,0,null,null,null,null);} Queue.Remove(id);traversal.Synchronize(Queue); });
  public Task RemoveMany(IEnumerable<Guid> selection)=>Run(async()=>{var ids=selection.ToHashSet(); if(Queue.CurrentId is Guid current&&ids.Contains(current)){await Apply(new("Unload",null,0));Snapshot=new("Empty",null,0,0,null,null,null,null);}foreach(var id in ids)Queue.Remove(id);traversal.Synchronize(Queue);});
  /// <summary>
  /// Moved items keep their queue order, not the order of the selection. With A B C D, moving {B}
  /// before D leaves A C D, finds D at index 2 and gives A C B D. A missing or null anchor appends
  /// the items at the end. An anchor that is itself in the selection leaves the queue unchanged.
  /// </summary>
  public Task Reorder(IEnumerable<Guid> selection,Guid?before)=>Run(()=>{var ids=selection.ToHashSet();var moved=Queue.Items.Where(x=>ids.Contains(x.Id)).ToArray();if(moved.Length==0||before is Guid anchor&&ids.Contains(anchor))return Task.CompletedTask;Queue.Items.RemoveAll(x=>ids.Contains(x.Id));var index=before is Guid beforeId?Queue.Items.FindIndex(x=>x.Id==beforeId):-1;Queue.Items.InsertRange(index<0?Queue.Items.Count:index,moved);traversal.Synchronize(Queue);return Task.CompletedTask;});
  public Task Clear()=>Run(async()=>{ if(Queue.Current is not null)await Apply(new("Unload",null,0)); foreach(var e in Queue.Items.ToArray())Queue.Remove(e.Id); Snapshot=new("Empty",null,0,0,null,null,null,null);traversal.Reset(Queue); });
  public Task Suspend()=>Run(async()=>{ if(Snapshot.State=="Playing")await Apply(new("Pause",null,0)); });
  /// <summary>
  /// WaitAsync(0) skips the poll instead of queueing it behind a running command. When the track
  /// has Ended, the traversal picks the next entry, or the player is stopped if there is none.
  /// </summary>
  public async Task Poll(){ if(closing||Snapshot.State=="Faulted"||Queue.Current is null||!await commands.WaitAsync(0))return; try{ if(closing)return;await Apply(new("Status",null,0)); if(Snapshot.State=="Ended") { var next=traversal.Move(Queue,1,true);if(next is not null)await SelectCore(next);else await Apply(new("Stop",null,0)); } }catch(Exception e){Snapshot=new("Faulted",null,0,0,e.Message,null,null,null);}finally{commands.Release();Changed?.Invoke();} }
  public async ValueTask DisposeAsync(){ closing=true;await worker.DisposeAsync(); }
  /// <summary>
  /// Setting closing first stops new commands from starting; the wait lets a running command
  /// finish. The queue is returned as a copied array.
  /// </summary>
  public async Task<(QueueEntry[] Queue,Guid? CurrentId,double Volume,bool Muted)> CaptureForClose(){ closing=true; if(!await commands.WaitAsync(TimeSpan.FromSeconds(2)))throw new TimeoutException("Session capture timed out."); try{return (Queue.Items.ToArray(),Queue.CurrentId,Volume,Muted);}finally{commands.Release();} }
}

/*
 * Picks the next or previous queue entry for sequential, repeat and shuffle playback. Shuffle
 * keeps a bag of ids not yet drawn and a history of drawn ids with a cursor into it, so stepping
 * back replays earlier picks in order. Reset rebuilds this state from the queue, and Move first
 * calls Synchronize so that queue edits are applied before an entry is chosen.
 */
namespace LandeNo.Player.Controller;

using LandeNo.Player.Protocol;

/// <summary>Shuffle/Repeat traversal over the play queue.</summary>
public sealed class PlaybackTraversal{
 Random rng=new();
 HashSet<Guid> known=new();
 /// <summary>
 /// The bag holds ids still to be drawn in shuffle order. The history holds drawn ids, and cursor
 /// indexes the entry now playing in it, with -1 meaning none.
 /// </summary>
 List<Guid> bag=new(),history=new();
 int cursor=-1;
 public PlaybackMode Mode{get;private set;}
 public PlaybackTraversal(PlaybackMode mode=PlaybackMode.Sequential)=>Mode=mode;
 public void SetMode(PlaybackMode value,PlayQueue queue){
  if(!Enum.IsDefined(value))throw new ArgumentOutOfRangeException(nameof(value));
  if(Mode==value)return;
  Mode=value;Reset(queue);
 }
 public void Reset(PlayQueue queue){
  known=queue.Items.Select(x=>x.Id).ToHashSet();
  bag.Clear();
  history.Clear();
  cursor=-1;
  if(queue.CurrentId is{} current){history.Add(current);cursor=0;}
  bag.AddRange(known.Where(x=>!queue.CurrentId.HasValue||x!=queue.CurrentId.Value));
  Shuffle();
 }
 void Shuffle(){
  for(var i=bag.Count-1;i>0;i--){
   var j=rng.Next(i+1);
   (bag[i],bag[j])=(bag[j],bag[i]);
  }
 }
 public void Synchronize(PlayQueue queue){
  var live=queue.Items.Select(x=>x.Id).ToHashSet();
  // Walks backwards so RemoveAt keeps the lower indices valid. Removing an id at or before the
  // cursor shifts the cursor down so it keeps pointing at the same entry.
  for(var i=history.Count-1;i>=0;i--)if(!live.Contains(history[i])){history.RemoveAt(i);if(i<=cursor)cursor--;}
  bag.RemoveAll(x=>!live.Contains(x));
  // New ids go to random bag positions, so they join the current shuffle cycle instead of waiting
  // for a refill.
  foreach(var added in live.Except(known))bag.Insert(rng.Next(bag.Count+1),added);
  known=live;
  if(queue.CurrentId is null){history.Clear();cursor=-1;}
 }
 public bool CanMove(PlayQueue queue,int direction){
  if(queue.Items.Count==0)return false;
  return Mode==PlaybackMode.Shuffle?direction>0||cursor>0:queue.Adjacent(direction)is not null||Mode==PlaybackMode.RepeatQueue&&queue.Current is not null;
 }
 public QueueEntry? Move(PlayQueue queue,int direction,bool naturalEnd=false){
  Synchronize(queue);
  if(queue.Items.Count==0)return null;
  if(naturalEnd&&Mode==PlaybackMode.RepeatOne)return queue.Current;
  if(Mode!=PlaybackMode.Shuffle){
   return queue.Adjacent(direction)??(Mode==PlaybackMode.RepeatQueue?queue.Items[direction>0?0:queue.Items.Count-1]:null);
  }
  if(direction<0){
   if(cursor<=0)return null;
   cursor--;
   var previous=history[cursor];
   return queue.Items.Find(x=>x.Id==previous);
  }
  // If the user stepped back earlier, forward replays the recorded history before drawing anything
  // new.
  if(cursor+1<history.Count){cursor++;var forward=history[cursor];return queue.Items.Find(x=>x.Id==forward);}
  if(bag.Count==0){
   bag.AddRange(queue.Items.Select(x=>x.Id));
   Shuffle();
   // For example, with items A, B and C and A current, a shuffle of [A,C,B] swaps index 0 with
   // index 1 or 2, so A is not picked twice in a row.
   if(bag.Count>1&&bag[0]==queue.CurrentId){
    var swap=rng.Next(1, bag.Count);
    (bag[0],bag[swap])=(bag[swap],bag[0]);
   }
  }
  var id=bag[0];
  bag.RemoveAt(0);
  history.Add(id);
  cursor=history.Count-1;
  // Caps history at 4096 ids by dropping the oldest one and shifting the cursor down with it.
  if(history.Count>4096){history.RemoveAt(0);cursor--;}
  return queue.Items.Find(x=>x.Id==id);
 }
}

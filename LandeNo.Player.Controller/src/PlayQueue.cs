namespace LandeNo.Player.Controller;

using LandeNo.Player.Protocol;

/// <summary>The ordered queue and the id of the entry that is loaded, if any.</summary>
public sealed class PlayQueue{
 public List<QueueEntry> Items{get;}=new();
 public Guid? CurrentId{get;private set;}
 public QueueEntry? Current=>CurrentId is Guid id?Items.Find(x=>x.Id==id):null;
 public void Select(Guid id){if(Items.Exists(x=>x.Id==id))CurrentId=id;}
 public void Deselect()=>CurrentId=null;
 public void Remove(Guid id){Items.RemoveAll(x=>x.Id==id);if(CurrentId==id)CurrentId=null;}
 /// <summary>The entry beside the current one in the given direction; null at either end or without a current entry.</summary>
 public QueueEntry? Adjacent(int direction){var index=CurrentId is Guid id?Items.FindIndex(x=>x.Id==id):-1;if(index<0)return null;index+=Math.Sign(direction);return index>=0&&index<Items.Count?Items[index]:null;}
}

public static class QueueContract{
 /// <summary>
 /// Keeps the first of each id and of each path (paths compare ignoring case, as on Windows) and
 /// drops entries without an id, or whose path names no existing file; rejected counts the drops.
 /// </summary>
 public static QueueEntry[] Normalize(IEnumerable<QueueEntry> entries,out int rejected){
  var ids=new HashSet<Guid>();var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var kept=new List<QueueEntry>();rejected=0;
  foreach(var entry in entries){if(entry is not null&&entry.Id!=Guid.Empty&&!string.IsNullOrWhiteSpace(entry.Path)&&File.Exists(entry.Path)&&ids.Add(entry.Id)&&paths.Add(Path.GetFullPath(entry.Path)))kept.Add(entry);else rejected++;}
  return kept.ToArray();
 }
}

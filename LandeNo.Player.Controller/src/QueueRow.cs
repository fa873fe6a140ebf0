/*
 * Wraps a queue entry and its one-based position as a bindable display row. Tag-derived text falls
 * back to the entry name or a dash, and each row is equal only to itself.
 */
namespace LandeNo.Player.Controller;

using LandeNo.Player.Protocol;

/// <summary>
/// A display row for one queue position. Row identity is by reference, not by value.
/// </summary>
public sealed record QueueRow(QueueEntry Entry,int Position):System.ComponentModel.INotifyPropertyChanged{
 public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
 public TrackTags Tags{
  get;
  set{
   // Every displayed property derives from Tags, so one assignment raises change notices for all
   // of them.
   field=value;
   foreach(var name in new[]{nameof(Title),nameof(Artist),nameof(Album),nameof(Details),nameof(DisplayDuration)})
    PropertyChanged?.Invoke(this,new System.ComponentModel.PropertyChangedEventArgs(name));
  }
 }=new("","","",0);
 public string Title=>string.IsNullOrWhiteSpace(Tags.Title)?Entry.Name:Tags.Title;
 public string Artist=>string.IsNullOrWhiteSpace(Tags.Artist)?"—":Tags.Artist;
 public string Album=>string.IsNullOrWhiteSpace(Tags.Album)?"—":Tags.Album;
 /// <summary>
 /// A set DurationText wins. Otherwise 125 seconds shows as 2:05, 3725 shows as 1:02:05, and 0
 /// shows as a dash.
 /// </summary>
 public string DisplayDuration=>DurationText!="—"?DurationText:Tags.Duration>0?TimeSpan.FromSeconds(Tags.Duration).ToString(Tags.Duration>=3600?@"h\:mm\:ss":@"m\:ss"):"—";
 public string Details=>$"{Title}\n{Artist}\n{Album}\n{DisplayDuration}\n{Path}";
 public bool IsCurrent{get;init;}
 public string DurationText{get;init;}="—";
 public Guid Id=>Entry.Id;
 public string Path=>Entry.Path;
 /// <summary>
 /// Reference equality keeps two rows with equal entries and positions distinct, which the value
 /// equality of the record would merge.
 /// </summary>
 public bool Equals(QueueRow? other)=>ReferenceEquals(this,other);
 public override int GetHashCode()=>System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
 public override string ToString()=>Name;
 public string Name=>$"{Position}. {Entry.Name}";
 /// <summary>
 /// Index 0 becomes position 1. IsCurrent is true for the row whose id matches CurrentId.
 /// </summary>
 public static QueueRow[] From(PlayQueue queue)=>[..queue.Items.Select((entry,index)=>new QueueRow(entry,index+1){IsCurrent=entry.Id==queue.CurrentId})];
}

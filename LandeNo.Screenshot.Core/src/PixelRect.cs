/*
 * Integer rectangle whose right and bottom edges are exclusive, as Contains shows.
 */
namespace LandeNo.Screenshot.Core;
public readonly record struct PixelRect(int X,int Y,int Width,int Height){
  public int Right=>X+Width;public int Bottom=>Y+Height;
  public bool Contains(int x,int y)=>x>=X&&y>=Y&&x<Right&&y<Bottom;
  /// <summary>
  /// Without overlap, the width or height becomes 0: (0,0,10,10) and (20,0,5,5) give (20,0,0,5).
  /// </summary>
  public PixelRect Intersect(PixelRect other){var x=Math.Max(X,other.X);var y=Math.Max(Y,other.Y);return new(x,y,Math.Max(0,Math.Min(Right,other.Right)-x),Math.Max(0,Math.Min(Bottom,other.Bottom)-y));}
  /// <summary>
  /// Corners may come in any order: (5,8) and (2,3) give (2,3,3,5).
  /// </summary>
  public static PixelRect Between(int x1,int y1,int x2,int y2)=>new(Math.Min(x1,x2),Math.Min(y1,y2),Math.Abs(x2-x1),Math.Abs(y2-y1));
}

/*
 * Shows an ImageDocument as a WPF element and turns left-button drags into drawn marks or into
 * moves, scales and rotations of inserted images. A press picks the mode: with the Image tool it
 * hit-tests handles or images and keeps the original placement in before; otherwise it starts a
 * point list. While the mouse is captured, moves update preview or points. Release commits through
 * UpdateImage or Add and raises Changed, and its finally block resets all gesture state. Escape,
 * CancelStroke and lost capture discard the gesture without committing.
 */
using System.Windows; using System.Windows.Input; using System.Windows.Media; using LandeNo.Screenshot.Core;
namespace LandeNo.Screenshot.App;
public sealed class EditorSurface:FrameworkElement{
public ImageDocument Document{get;}public Tool SelectedTool{get;set;}=Tool.Rectangle;public bool EnglishInterface{get;set;}public Func<bool> ImageEditingAllowed{get;set;}=() => false;public string TextValue{get;set;}="";public Guid? SelectedImageId{get;private set;}
ImagePlacement?before,preview;Point start;public event Action? Changed;
/// <summary>
/// gesture is -1 to drag the whole image, 0 to 3 for the corner being scaled, and 4 for the rotate
/// handle.
/// </summary>
readonly List<Point>points=new();int gesture=-1;
/// <summary>
/// Delete acts only with the Image tool and a selected image. Losing capture drops the stroke or
/// preview without saving it.
/// </summary>
public EditorSurface(ImageDocument document){Document=document;Width=document.Width;Height=document.Height;Cursor=Cursors.Cross;Focusable=true;MouseLeftButtonDown+=Down;MouseMove+=Move;MouseLeftButtonUp+=Up;KeyDown+=(_,e)=>{if(e.Key==Key.Escape){CancelStroke();SelectedImageId=null;InvalidateVisual();e.Handled=true;}if(e.Key==Key.Delete&&SelectedTool==Tool.Image&&SelectedImageId is {} removeId){if(ImageEditingAllowed()){Document.DeleteImage(removeId);SelectedImageId=null;Changed?.Invoke();InvalidateVisual();}else Denied();e.Handled=true;}};LostMouseCapture+=(_,_)=>{points.Clear();before=preview=null;InvalidateVisual();};}
void Denied()=>Error?.Invoke(EnglishInterface?"Image editing requires Premium or an active trial.":"插入及编辑图片需要 Premium 或有效试用。");
public event Action<string>? Error;
public void SelectImage(Guid id){SelectedTool=Tool.Image;SelectedImageId=id;Focus();InvalidateVisual();}
public void ClearImageSelection(){SelectedImageId=null;InvalidateVisual();}
/// <summary>
/// Keeps handles about 8 screen pixels at any zoom by dividing by the on-screen length of one
/// horizontal unit. At scale 2 that length is 2, so the result is 4. Max stops a division by zero.
/// </summary>
double HandleSize{get{var window=Window.GetWindow(this);if(window==null)return 8;var transform=TransformToAncestor(window);return 8/Math.Max(.001,(transform.Transform(new Point(1,0))-transform.Transform(new Point())).Length);}}
/// <summary>
/// Placed in the image's own frame, so the handle turns with the image and sits three handle sizes
/// above its top edge.
/// </summary>
Point RotateHandle(ImagePlacement image)=>image.Matrix.Transform(new Point(0,-image.Height/2-HandleSize*3));
/// <summary>
/// Only the selected image's handles are tested, and the rotate handle is tested first. Otherwise
/// Images is searched in reverse, so the last listed image wins. A miss clears the selection and
/// does not capture the mouse.
/// </summary>
void Down(object sender,MouseButtonEventArgs e){Focus();start=e.GetPosition(this);if(SelectedTool==Tool.Image){if(!ImageEditingAllowed()){Denied();e.Handled=true;return;}var selected=SelectedImageId is {} sid?Document.FindImage(sid):null;gesture=-1;if(selected!=null){if((RotateHandle(selected)-start).Length<=HandleSize)gesture=4;else for(int h=0;h<4;h++)if((selected.Corner(h)-start).Length<=HandleSize){gesture=h;break;}}var hit=gesture<0?Document.Images.Reverse().FirstOrDefault(i=>i.Contains(start)):selected;SelectedImageId=hit?.Id;before=preview=hit;if(hit!=null)CaptureMouse();InvalidateVisual();e.Handled=true;return;}points.Clear();points.Add(Clamp(start));CaptureMouse();e.Handled=true;}
/// <summary>
/// Rotation adds the change in pointer angle around the center: center (0,0), start (10,0), pointer
/// (0,10) adds 90 degrees. Freehand keeps up to 20000 points, and other tools keep only the first
/// and latest point.
/// </summary>
void Move(object sender,MouseEventArgs e){if(!IsMouseCaptured)return;var p=e.GetPosition(this);if(before!=null){if(gesture==4){var angle=(Math.Atan2(p.Y-before.Center.Y,p.X-before.Center.X)-Math.Atan2(start.Y-before.Center.Y,start.X-before.Center.X))*180/Math.PI;preview=before with{Angle=(before.Angle+angle)%360};}else if(gesture>=0)preview=before.ScaleFromCorner(gesture,p);else preview=before with{Center=before.Center+(p-start)};InvalidateVisual();return;}if(points.Count==0)return;p=Clamp(p);if(SelectedTool==Tool.FreeHand){if(points.Count<20000)points.Add(p);}else{if(points.Count>1)points.RemoveAt(1);points.Add(p);}InvalidateVisual();}
/// <summary>
/// Move runs once more so the release position counts. Permission is checked again before commit.
/// Argument and invalid-operation errors from the document become one Error message.
/// </summary>
void Up(object sender,MouseButtonEventArgs e){if(!IsMouseCaptured)return;try{if(before!=null){Move(sender,e);if(!ImageEditingAllowed()){Denied();return;}if(preview!=null)Document.UpdateImage(preview);Changed?.Invoke();return;}if(points.Count==0)return;if(SelectedTool!=Tool.FreeHand){var first=points[0];points.Clear();points.Add(first);points.Add(Clamp(e.GetPosition(this)));}if(SelectedTool==Tool.Text&&string.IsNullOrWhiteSpace(TextValue)){Error?.Invoke(EnglishInterface?"Enter text in the toolbar, then click the image.":"先在工具栏输入文字，再点击图片放置。");return;}Document.Add(new Mark(SelectedTool,points.ToArray(),TextValue));Changed?.Invoke();}catch(Exception ex) when(ex is ArgumentException or InvalidOperationException){Error?.Invoke(EnglishInterface?"Unable to apply this edit. Check the image and history limits.":"无法应用此编辑，请检查图片和编辑历史限制。");}finally{points.Clear();before=preview=null;ReleaseMouseCapture();InvalidateVisual();}}
/// <summary>
/// Keeps points inside pixel indexes 0 to Width-1 and 0 to Height-1.
/// </summary>
Point Clamp(Point p)=>new(Math.Clamp(p.X,0,Document.Width-1),Math.Clamp(p.Y,0,Document.Height-1));
public void CancelStroke(){points.Clear();before=preview=null;ReleaseMouseCapture();InvalidateVisual();}
/// <summary>
/// While dragging an image, PreviewImage draws the edit before it is committed, and handles appear
/// only with the Image tool.
/// </summary>
protected override void OnRender(DrawingContext dc){base.OnRender(dc);dc.PushClip(new RectangleGeometry(new Rect(0,0,Width,Height)));dc.DrawImage(preview==null?Document.Flatten():Document.PreviewImage(preview),new Rect(0,0,Width,Height));if(IsMouseCaptured&&points.Count>0)ImageDocument.DrawMark(dc,new Mark(SelectedTool,points.ToArray(),TextValue));var selected=preview??(SelectedImageId is {} id?Document.FindImage(id):null);if(selected!=null&&SelectedTool==Tool.Image){var size=HandleSize;var pen=new Pen(TryFindResource("RO.accent") as Brush??Brushes.DarkOrange,size/5);for(int i=0;i<4;i++)dc.DrawLine(pen,selected.Corner(i),selected.Corner((i+1)%4));var top=selected.Matrix.Transform(new Point(0,-selected.Height/2));var rotate=RotateHandle(selected);dc.DrawLine(pen,top,rotate);foreach(var p in Enumerable.Range(0,4).Select(selected.Corner))dc.DrawRectangle(Brushes.White,pen,new Rect(p.X-size/2,p.Y-size/2,size,size));dc.DrawEllipse(Brushes.White,pen,rotate,size*.65,size*.65);}dc.Pop();}
}

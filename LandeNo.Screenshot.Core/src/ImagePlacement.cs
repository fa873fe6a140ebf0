/*
 * Loads PNG or JPEG files into frozen 96-DPI Bgra32 bitmaps and places them in document
 * coordinates as images that can be rotated and scaled. Create fits a bitmap into the document and
 * validates the result. Matrix maps local space, whose origin is the image centre, into world
 * space. ToLocal, Corner, Contains, ScaleFromCorner and Draw all work through that matrix.
 * ScaleFromCorner returns a new record instead of changing this one.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace LandeNo.Screenshot.Core;
public sealed record ImagePlacement(Guid Id, BitmapSource Bitmap, Point Center, double Width, double Height, double Angle) {
  public static BitmapSource Load(string path) {
    var extension=Path.GetExtension(path).ToLowerInvariant();
    // The extension is only a first filter; the decoder type is checked again below because file
    // content may not match its name.
    if(extension is not ".png" and not ".jpg" and not ".jpeg")throw new ArgumentException("仅支持 PNG、JPG 和 JPEG。 / Choose PNG, JPG or JPEG.");
    using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
    if(stream.Length>32L*1024*1024)throw new ArgumentException("图片文件不能超过 32 MB。 / Image file exceeds 32 MB.");
    var decoder=BitmapDecoder.Create(stream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.Default);
    if(decoder is not PngBitmapDecoder and not JpegBitmapDecoder)throw new ArgumentException("图片内容与支持格式不匹配。 / Unsupported image content.");
    var frame=decoder.Frames[0];
    // Dimensions are checked before the pixel buffer is allocated, so the checked multiplication
    // stays within the 16M-pixel cap.
    ValidateDimensions(frame);
    // Pixels are copied into a new bitmap while the stream is still open, so the result no longer
    // needs the stream that the using disposes.
    var converted=new FormatConvertedBitmap(frame,PixelFormats.Bgra32,null,0);
    var pixels=new byte[checked(frame.PixelWidth*frame.PixelHeight*4)];
    converted.CopyPixels(pixels,frame.PixelWidth*4,0);
    var result=BitmapSource.Create(frame.PixelWidth,frame.PixelHeight,96,96,PixelFormats.Bgra32,null,pixels,frame.PixelWidth*4);
    result.Freeze();
    return result;
  }
  private static void ValidateDimensions(BitmapSource bitmap) {
    // Both sides and their product are capped: 4096x4096 passes, but 8192x4096 fails even though
    // each side is under 16384.
    if(bitmap.PixelWidth<1||bitmap.PixelHeight<1||bitmap.PixelWidth>16384||bitmap.PixelHeight>16384||(long)bitmap.PixelWidth*bitmap.PixelHeight>16L*1024*1024)
      throw new ArgumentException("图片尺寸超过限制。 / Image dimensions exceed the limit.");
  }

  public static ImagePlacement Create(BitmapSource bitmap,int documentWidth,int documentHeight) {
    ValidateDimensions(bitmap);
    var frozen=bitmap.Clone(); frozen.Freeze();
    // The image is never enlarged. For a 1000x800 document and a 2000x500 bitmap, the ratios are
    // 0.3 and 0.96, so the fit is 0.3 and the size is 600x150.
    var fit=Math.Min(1.0,Math.Min(documentWidth*.6/bitmap.PixelWidth,documentHeight*.6/bitmap.PixelHeight));
    var result=new ImagePlacement(Guid.NewGuid(),frozen,new Point(documentWidth/2.0,documentHeight/2.0),bitmap.PixelWidth*fit,bitmap.PixelHeight*fit,0);
    result.Validate(); return result;
  }
  public void Validate() {
    if(Id==Guid.Empty||!Bitmap.IsFrozen||!double.IsFinite(Center.X)||!double.IsFinite(Center.Y)||!double.IsFinite(Width)||!double.IsFinite(Height)||!double.IsFinite(Angle)
       ||Width<=0||Height<=0||Width>65536||Height>65536||Math.Abs(Center.X)>131072||Math.Abs(Center.Y)>131072)throw new ArgumentException("无效图片变换。 / Invalid image transform.");
    // ScaleFromCorner multiplies both sides by one factor, so it keeps this ratio check true.
    if(Math.Abs((Width/Height)-((double)Bitmap.PixelWidth/Bitmap.PixelHeight))>1e-6)throw new ArgumentException("图片必须保持原始比例。 / Image aspect ratio must be preserved.");
  }
  /// <summary>
  /// A local point is rotated about the image centre first and then moved to Center.
  /// </summary>
  public Matrix Matrix {get{var m=Matrix.Identity;m.Rotate(Angle);m.Translate(Center.X,Center.Y);return m;}}
  public Point ToLocal(Point world){var m=Matrix;m.Invert();return m.Transform(world);}
  /// <summary>
  /// Before rotation, index 0 is top-left, 1 top-right, 2 bottom-right and 3 bottom-left; (i+2)%4
  /// gives the opposite corner.
  /// </summary>
  public Point Corner(int index){var m=Matrix;return m.Transform(new Point((index==0||index==3?-1:1)*Width/2,(index<2?-1:1)*Height/2));}
  public bool Contains(Point world)=>new Rect(-Width/2,-Height/2,Width,Height).Contains(ToLocal(world));
  public ImagePlacement ScaleFromCorner(int corner,Point world){
    var anchor=Corner((corner+2)%4);var vector=Corner(corner)-anchor;
    // The pointer is projected onto the corner's diagonal, so dragging the corner to the
    // diagonal's midpoint gives a scale of 0.5.
    var scale=Vector.Multiply(world-anchor,vector)/vector.LengthSquared;
    // For a 200x100 image, the scale is clamped to between 0.02 (longer side 4) and 327.68 (longer
    // side 65536).
    scale=Math.Clamp(scale,Math.Min(1,4/Math.Max(Width,Height)),65536/Math.Max(Width,Height));
    // The opposite corner stays fixed while the centre moves along the line to it.
    return this with {Center=anchor+(Center-anchor)*scale,Width=Width*scale,Height=Height*scale};
  }
  public void Draw(DrawingContext dc){dc.PushTransform(new MatrixTransform(Matrix));dc.DrawImage(Bitmap,new Rect(-Width/2,-Height/2,Width,Height));dc.Pop();}
}

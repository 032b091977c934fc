/*
 * Renders the app icon resource into PNG files at several square sizes and packs the sizes up to
 * 256 into a multi-image ICO. It then draws a wide lockup of the icon beside brand text in
 * transparent, light and dark variants. Every image goes through Png, which rasterizes a
 * DrawingVisual at 96 DPI.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace DalvaRo.Desktop;
internal static class BrandExport
{
 public static void Export(string directory)
 {
  Directory.CreateDirectory(directory);
  var icon=(DrawingImage)Application.Current.FindResource("SamsungSyncIcon");
  var images=new List<(int size,byte[] data)>();
  foreach(var size in new[]{16,24,32,48,64,128,256,1024})
  {
   var visual=new DrawingVisual();
   using(var c=visual.RenderOpen())c.DrawImage(icon,new Rect(0,0,size,size));
   // Only sizes up to 256 go into the ICO, because an ICO entry stores width and height in one
   // byte each.
   var png=Png(visual,size,size); File.WriteAllBytes(Path.Combine(directory,$"SamsungSync-{size}.png"),png); if(size<=256)images.Add((size,png));
  }
  using var ico=new BinaryWriter(File.Create(Path.Combine(directory,"AppIcon.ico")));
  // ICO header of reserved 0, type 1 for icon, then the image count; data starts after this 6-byte
  // header and one 16-byte entry per image, so seven images start at 6 + 112 = 118.
  ico.Write((ushort)0);ico.Write((ushort)1);ico.Write((ushort)images.Count);int offset=6+16*images.Count;
  foreach(var (size,data)in images)
  {
   // In the ICO format a stored 0 means 256, so the 256 entry writes 0 for both width and height.
   ico.Write((byte)(size==256?0:size));ico.Write((byte)(size==256?0:size));ico.Write((byte)0);ico.Write((byte)0);
   ico.Write((ushort)1);ico.Write((ushort)32);ico.Write(data.Length);ico.Write(offset);offset+=data.Length;
  }
  // Data is written in the same order as the entries, so each precomputed offset points at its own
  // image.
  foreach(var(_,data)in images)ico.Write(data);
  foreach(var theme in new[]{"transparent","light","dark"})
  {
   var visual=new DrawingVisual();bool dark=theme=="dark";
   using(var c=visual.RenderOpen())
   {
    // The transparent variant skips the background fill.
    if(theme!="transparent")c.DrawRectangle(new SolidColorBrush(dark?Color.FromRgb(12,20,34):Color.FromRgb(247,250,255)),null,new Rect(0,0,1120,260));
    c.DrawImage(icon,new Rect(25,20,220,220));
    c.DrawText(new FormattedText("ZALDEREN Phone Sync",CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,FontWeights.SemiBold,FontStretches.Normal),70,new SolidColorBrush(dark?Color.FromRgb(242,248,255):Color.FromRgb(23,35,56)),1),new Point(290,50));
    c.DrawText(new FormattedText("YOUR MEMORIES. MORE ROOM.",CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),22,new SolidColorBrush(dark?Color.FromRgb(113,207,224):Color.FromRgb(83,126,166)),1),new Point(296,160));
   }
   string name=theme=="transparent"?"SamsungSync-lockup.png":"SamsungSync-lockup-"+theme+".png";
   File.WriteAllBytes(Path.Combine(directory,name),Png(visual,1120,260));
  }
 }
 static byte[] Png(Visual visual,int width,int height){var bitmap=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var stream=new MemoryStream();encoder.Save(stream);return stream.ToArray();}
}

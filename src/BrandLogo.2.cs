using System; using System.Drawing; using System.Drawing.Drawing2D; using System.IO; using System.Reflection; using System.Windows.Forms;

namespace DalsaRio.Desktop {
 internal sealed class BrandLogo:Control {
  /// <summary>
  /// The logo is copied into a new Bitmap so the stream and decoded image can be disposed; a GDI+
  /// image from a stream needs that stream kept open.
  /// </summary>
  static Image LoadLogo(){using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("DalsaRio.Brand.Logo")) using(var image=Image.FromStream(stream)) return new Bitmap(image);}
  static readonly Image Logo=LoadLogo();
  public BrandLogo(){Size=new Size(96,96);DoubleBuffered=true;}
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);
   e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;e.Graphics.PixelOffsetMode=PixelOffsetMode.HighQuality;
   // Fits the logo inside the control keeping its aspect ratio, e.g. a 200x100 logo in 96x96 gives
   // ratio 0.48, 96x48, centred 24 pixels from the top.
   float ratio=Math.Min((float)Width/Logo.Width,(float)Height/Logo.Height);int w=(int)(Logo.Width*ratio),h=(int)(Logo.Height*ratio);
   e.Graphics.DrawImage(Logo,new Rectangle((Width-w)/2,(Height-h)/2,w,h));
  }
 }
}

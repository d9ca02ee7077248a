/*
 * Draws an embedded logo centred in the control, scaled to fit while keeping its proportions, with
 * high-quality interpolation.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DalsaRio.Desktop {
    internal sealed class BrandLogo : Control {
        /// <summary>
        /// Loaded once when the class is first used and shared by every instance.
        /// </summary>
        readonly static Image Logo = LoadLogo();

        static Image LoadLogo() {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DalsaRio.Brand.Logo"))
            using (Image image = Image.FromStream(stream)) return new Bitmap(image);
        }
        public BrandLogo() { Size = new Size(96, 96); DoubleBuffered = true; }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Example: a 96x96 control and a 200x100 logo give scale min(0.48, 0.96) = 0.48, so it
            // is drawn 96x48 at y offset 24.
            float scale = Math.Min((float)Width / Logo.Width, (float)Height / Logo.Height);
            int width = (int)(Logo.Width * scale), height = (int)(Logo.Height * scale);
            e.Graphics.DrawImage(Logo, new Rectangle((Width - width) / 2, (Height - height) / 2, width, height));
        }
    }
}

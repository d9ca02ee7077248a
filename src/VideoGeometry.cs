/*
 * Computes capture sizes from monitor bounds. Native mode allows up to 8192 per side and
 * 16,777,216 pixels; otherwise the frame fits within 1920×1080, and quality step 3 shrinks both
 * sides further.
 */
using System;
using System.Drawing;
using System.IO;

namespace DalsaRio.Desktop;
/// <summary>Geometria pura dei quality steps video.</summary>
internal static class VideoGeometry
{
    internal const int MaximumPixels = 16_777_216;
    /// <summary>
    /// The product is computed as a long, so 8192×8192 cannot overflow an int.
    /// </summary>
    internal static bool Valid(int width, int height, bool native) =>
        width > 0 && height > 0 && width <= (native ? 8192 : 1920) &&
        height <= (native ? 8192 : 1080) && (long)width * height <= MaximumPixels;
    /// <summary>
    /// Example: a non-native 3840×2160 monitor gives scale 0.5, so 1920×1080; at quality 3 the
    /// scale becomes 0.333, so 1280×720. It never upscales, and each side is at least 1.
    /// </summary>
    internal static Size CaptureSize(Rectangle bounds, bool native, int quality = 0)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
            throw new InvalidDataException("Dimensioni monitor non valide.");
        // Quality step 3: -1/3 in entrambi gli assi, stessa aspect ratio.
        double scale = native
            ? Math.Min(1, Math.Min(Math.Min(8192d / bounds.Width, 8192d / bounds.Height),
                Math.Sqrt(MaximumPixels / ((double)bounds.Width * bounds.Height))))
            : Math.Min(1, Math.Min(1920d / bounds.Width, 1080d / bounds.Height));
        if (quality == 3)
            scale *= 0.6666666666666666d;
        return new Size(Math.Max(1, (int)(bounds.Width * scale)),
            Math.Max(1, (int)(bounds.Height * scale)));
    }
}

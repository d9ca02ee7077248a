/*
 * Small types of the remote session: the technician's input events, the customer's monitor list,
 * the local mouse priority and the grouped video patches that DeltaScreenDecoder applies.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop;

/// <summary>One mouse or keyboard event: move, button, wheel, key, release or monitor.</summary>
internal sealed record InputCommand(string Kind, int X, int Y, int Key, int Button, int Delta, bool Pressed)
{
    public InputCommand() : this("", 0, 0, 0, 0, 0, false) { }
}

/// <summary>One customer monitor as offered to the technician.</summary>
internal sealed record MonitorInfo(int Index, string Name, int Left, int Top, int Width, int Height)
{
    public MonitorInfo() : this(0, "", 0, 0, 0, 0) { }
}

/// <summary>
/// The customer's own mouse keeps priority: a physical movement seen by the local hook holds remote
/// pointer input back for a short while. Injected events carry the injected flag and are ignored.
/// </summary>
internal sealed class MousePriority
{
    const uint Injected = 0x01;
    readonly long holdTicks = Stopwatch.Frequency * 3 / 4;
    long lastLocal = long.MinValue / 2;

    public void Observe(int message, uint flags)
    {
        if (message == 0x0200 && (flags & Injected) == 0) Interlocked.Exchange(ref lastLocal, Stopwatch.GetTimestamp());
    }

    public bool RemoteAllowed => Stopwatch.GetTimestamp() - Interlocked.Read(ref lastLocal) >= holdTicks;
}

/// <summary>
/// Type-4 packet: type, sequence, monitor and count, then count rectangles of left, top, width,
/// height and PNG length followed by the PNG, all applied to the current canvas as one frame.
/// </summary>
internal static class GroupedVideo
{
    internal static void Apply(byte[] packet, Bitmap canvas, int monitor, int sequence)
    {
        if (packet.Length < 16 || Binary.ReadInt32LittleEndian(packet, 4) != sequence || Binary.ReadInt32LittleEndian(packet, 8) != monitor)
            throw new InvalidDataException("Gruppo video non valido.");
        int count = Binary.ReadInt32LittleEndian(packet, 12), offset = 16;
        if (count <= 0 || count > 4096) throw new InvalidDataException("Gruppo video non valido.");
        using var graphics = Graphics.FromImage(canvas);
        graphics.CompositingMode = CompositingMode.SourceCopy;
        for (int i = 0; i < count; i++)
        {
            int left = Binary.ReadInt32LittleEndian(packet, offset), top = Binary.ReadInt32LittleEndian(packet, offset + 4);
            int width = Binary.ReadInt32LittleEndian(packet, offset + 8), height = Binary.ReadInt32LittleEndian(packet, offset + 12);
            int length = Binary.ReadInt32LittleEndian(packet, offset + 16);
            offset += 20;
            if (left < 0 || top < 0 || width <= 0 || height <= 0 || width > canvas.Width - left || height > canvas.Height - top || length <= 0 || length > packet.Length - offset)
                throw new InvalidDataException("Rettangolo video non valido.");
            using (var stream = new MemoryStream(packet, offset, length))
            using (var image = Image.FromStream(stream))
            {
                if (image.Width != width || image.Height != height) throw new InvalidDataException("Dimensioni video incoerenti.");
                graphics.DrawImage(image, new Rectangle(left, top, width, height), 0, 0, width, height, GraphicsUnit.Pixel);
            }
            offset += length;
        }
        if (offset != packet.Length) throw new InvalidDataException("Gruppo video non valido.");
    }
}

/// <summary>Appends one line per event to diagnostics.log in the user's DalsaRio folder.</summary>
internal static class ConnectionDiagnostics
{
    static readonly object gate = new();

    internal static void Write(string name, Exception? exception = null)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalsaRio");
            Directory.CreateDirectory(folder);
            string line = DateTimeOffset.UtcNow.ToString("o") + " " + name + (exception == null ? "" : " " + exception.GetType().Name + ": " + exception.Message) + Environment.NewLine;
            lock (gate) File.AppendAllText(Path.Combine(folder, "diagnostics.log"), line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

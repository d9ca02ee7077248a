/*
 * One remote-assistance session on top of the SecureChannel. The customer side sends its monitor
 * list, its input permission and full-screen rectangles (type-2 packets read by
 * DeltaScreenDecoder), paced by the viewer's acknowledgements through AdaptiveVideo, and applies
 * the technician's InputCommand values while its own mouse keeps priority. The operator side
 * decodes frames for the viewer and sends input. Chat, status, local input lock and clipboard
 * (ClipboardExchange) run both ways. Screen grab and input injection use the desktop APIs, and on
 * a system without them the session goes on with a status message.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop;

internal sealed class DesktopSession : IDisposable
{
    readonly SecureChannel channel;
    readonly bool isOperator, interactive, laboratory;
    readonly CancellationTokenSource lifetime = new();
    readonly IClipboardBackend? clipboard;
    readonly ClipboardExchange? exchange;
    readonly DeltaScreenDecoder decoder = new();
    readonly AdaptiveVideo video = new();
    readonly MousePriority priority = new();
    LocalMouseMonitor? mouse;
    MonitorInfo[] monitors = Array.Empty<MonitorInfo>();
    readonly System.Collections.Generic.HashSet<int> pressedKeys = new(), pressedButtons = new();
    volatile int monitor;
    int sequence, disposed, failed;

    public event Action<Bitmap, int>? FrameReceived;
    public event Action<MonitorInfo[]>? MonitorsReceived;
    public event Action<bool>? PermissionChanged;
    public event Action<string>? ChatReceived;
    public event Action<string>? Status;
    public event Action<bool, bool, string?>? InputBlockChanged;
    public event Action<InputCommand>? InputReceived;
    public event Action<Exception>? DiagnosticFailure;
    public event Action? Failed;

    public DesktopSession(SecureChannel channel, bool isOperator, bool interactive, IClipboardBackend? clipboard, bool clipboardEnabled, string? clipboardCache, bool laboratory = false)
    {
        this.channel = channel; this.isOperator = isOperator; this.interactive = interactive; this.laboratory = laboratory; this.clipboard = clipboard;
        if (clipboardEnabled && clipboard != null)
        {
            exchange = new ClipboardExchange(clipboard, (kind, data, ct) => channel.SendAsync(kind, data, ct), clipboardCache);
            exchange.Status += value => Status?.Invoke(value);
        }
    }

    public void Start()
    {
        _ = Task.Run(ReceiveLoopAsync);
        if (isOperator) return;
        if (interactive && !laboratory)
        {
            try { mouse = new LocalMouseMonitor(priority); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { DiagnosticFailure?.Invoke(ex); }
        }
        _ = Task.Run(CustomerStartAsync);
    }

    async Task CustomerStartAsync()
    {
        try
        {
            monitors = Screen.AllScreens.Select((screen, index) => new MonitorInfo(index, screen.Primary ? "Schermo principale" : "Schermo " + (index + 1), screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height)).ToArray();
            await channel.SendAsync(PayloadKind.Monitors, Json.SerializeToUtf8Bytes(monitors), lifetime.Token).ConfigureAwait(false);
            await channel.SendAsync(PayloadKind.Permissions, new byte[] { 1 }, lifetime.Token).ConfigureAwait(false);
            await SetClipboardAsync(true).ConfigureAwait(false);
            await CaptureLoopAsync().ConfigureAwait(false);
        }
        catch (Exception ex) { Fail(ex); }
    }

    MonitorInfo Shown => monitors.FirstOrDefault(item => item.Index == monitor) ?? monitors[0];

    async Task CaptureLoopAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            var target = Shown;
            var size = VideoGeometry.CaptureSize(new Rectangle(target.Left, target.Top, target.Width, target.Height), false);
            byte[] png;
            try { png = Grab(target, size, video.ReducedColors); }
            catch (Exception ex) when (ex is ExternalException or ArgumentException or NotSupportedException or InvalidOperationException)
            {
                DiagnosticFailure?.Invoke(ex);
                Status?.Invoke("Acquisizione dello schermo non disponibile su questo sistema.");
                await Task.Delay(2000, lifetime.Token).ConfigureAwait(false);
                continue;
            }
            var packet = new byte[44 + png.Length];
            int next = ++sequence;
            int[] header = { 2, next, size.Width, size.Height, target.Index, 1, 0, 0, size.Width, size.Height, png.Length };
            for (int i = 0; i < header.Length; i++) Binary.WriteInt32LittleEndian(packet, header[i], i * 4);
            Buffer.BlockCopy(png, 0, packet, 44, png.Length);
            var clock = Stopwatch.StartNew();
            var acknowledged = video.Begin(next);
            await channel.SendAsync(PayloadKind.Screen, packet, lifetime.Token).ConfigureAwait(false);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                await Compat.WaitAsync(acknowledged, timeout.Token).ConfigureAwait(false);
            }
            video.Completed(clock.Elapsed.TotalMilliseconds, packet.Length);
            await Task.Delay(video.IntervalMilliseconds, lifetime.Token).ConfigureAwait(false);
        }
    }

    static byte[] Grab(MonitorInfo target, Size size, bool reducedColors)
    {
        using var screen = new Bitmap(target.Width, target.Height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(screen)) graphics.CopyFromScreen(target.Left, target.Top, 0, 0, new Size(target.Width, target.Height));
        using var image = new Bitmap(size.Width, size.Height, reducedColors ? PixelFormat.Format16bppRgb565 : PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(image)) graphics.DrawImage(screen, 0, 0, size.Width, size.Height);
        using var output = new MemoryStream();
        image.Save(output, ImageFormat.Png);
        return output.ToArray();
    }

    async Task ReceiveLoopAsync()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                var packet = await channel.ReceiveAsync(lifetime.Token).ConfigureAwait(false);
                if (packet == null) throw new EndOfStreamException("Sessione chiusa dall'altra parte.");
                await HandleAsync(packet.Value.Kind, packet.Value.Data).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { Fail(ex); }
    }

    async Task HandleAsync(PayloadKind kind, byte[] data)
    {
        switch (kind)
        {
            case PayloadKind.Screen when isOperator:
                var (frame, index, shown) = decoder.Decode(data, true);
                var ack = new byte[4];
                Binary.WriteInt32LittleEndian(ack, shown, 0);
                await channel.SendAsync(PayloadKind.ScreenAck, ack, lifetime.Token).ConfigureAwait(false);
                if (FrameReceived != null) FrameReceived(frame, index); else frame.Dispose();
                break;
            case PayloadKind.ScreenAck when !isOperator:
                video.Acknowledge(Binary.ReadInt32LittleEndian(data, 0));
                break;
            case PayloadKind.Monitors when isOperator:
                MonitorsReceived?.Invoke(Json.Deserialize<MonitorInfo[]>(data) ?? Array.Empty<MonitorInfo>());
                break;
            case PayloadKind.Permissions when isOperator:
                PermissionChanged?.Invoke(data.Length == 1 && data[0] == 1);
                break;
            case PayloadKind.Input when !isOperator:
                Apply(Json.Deserialize<InputCommand>(data) ?? throw new InvalidDataException("Comando vuoto."));
                break;
            case PayloadKind.InputLock when !isOperator:
                bool wanted = data.Length == 1 && data[0] == 1;
                string? error = null; bool blocked = false, available = true;
                try { blocked = BlockInput(wanted) && wanted; if (!blocked && wanted) error = "Blocco dei comandi del cliente non riuscito."; }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { available = false; error = "Blocco dei comandi disponibile solo su Windows."; }
                InputBlockChanged?.Invoke(blocked, available, error);
                await channel.SendAsync(PayloadKind.InputLockState, Encoding.UTF8.GetBytes((blocked ? "1" : "0") + (available ? "1" : "0") + (error ?? "")), lifetime.Token).ConfigureAwait(false);
                break;
            case PayloadKind.InputLockState when isOperator && data.Length >= 2:
                InputBlockChanged?.Invoke(data[0] == '1', data[1] == '1', data.Length > 2 ? Encoding.UTF8.GetString(data, 2, data.Length - 2) : null);
                break;
            case PayloadKind.Chat:
                ChatReceived?.Invoke(Encoding.UTF8.GetString(data));
                break;
            case PayloadKind.Status:
                Status?.Invoke(Encoding.UTF8.GetString(data));
                break;
            case PayloadKind.ClipboardOffer or PayloadKind.ClipboardChunk or PayloadKind.ClipboardCommit or PayloadKind.ClipboardResult or PayloadKind.ClipboardCancel:
                if (exchange != null) await exchange.HandleAsync(kind, data).ConfigureAwait(false);
                break;
            default:
                throw new InvalidDataException("Pacchetto sessione non previsto.");
        }
    }

    /// <summary>Applies one technician command on the customer desktop.</summary>
    void Apply(InputCommand command)
    {
        InputReceived?.Invoke(command);
        if (command.Kind == "monitor") { monitor = command.Key; return; }
        // The customer's own mouse keeps priority over remote pointer input.
        if (command.Kind is "move" or "button" or "wheel" && !priority.RemoteAllowed) return;
        try
        {
            switch (command.Kind)
            {
                // X and Y run 0..65535 across the shown image, so they map back onto that monitor.
                case "move": var target = Shown; SetCursorPos(target.Left + (int)(command.X * (target.Width - 1L) / 65535), target.Top + (int)(command.Y * (target.Height - 1L) / 65535)); break;
                case "button": Button(command.Button, command.Pressed); break;
                case "wheel": mouse_event(0x0800, 0, 0, command.Delta, UIntPtr.Zero); break;
                case "key": Key(command.Key, command.Pressed); break;
                // Lifts every key and button that this session pressed.
                case "release":
                    foreach (var key in pressedKeys.ToArray()) Key(key, false);
                    foreach (var button in pressedButtons.ToArray()) Button(button, false);
                    break;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Status?.Invoke("Controllo remoto di mouse e tastiera disponibile solo su Windows.");
        }
    }

    void Key(int key, bool pressed)
    {
        keybd_event((byte)key, 0, pressed ? 0u : 2u, UIntPtr.Zero);
        if (pressed) pressedKeys.Add(key); else pressedKeys.Remove(key);
    }

    void Button(int button, bool pressed)
    {
        mouse_event(button switch { 1 => pressed ? 0x02u : 0x04u, 2 => pressed ? 0x08u : 0x10u, _ => pressed ? 0x20u : 0x40u }, 0, 0, 0, UIntPtr.Zero);
        if (pressed) pressedButtons.Add(button); else pressedButtons.Remove(button);
    }

    public Task SendInputAsync(InputCommand command) => channel.SendAsync(PayloadKind.Input, Json.SerializeToUtf8Bytes(command), lifetime.Token);

    public Task SendChatAsync(string text) => channel.SendAsync(PayloadKind.Chat, Encoding.UTF8.GetBytes(text), lifetime.Token);

    public Task SetLocalInputBlockedAsync(bool blocked) => channel.SendAsync(PayloadKind.InputLock, new[] { (byte)(blocked ? 1 : 0) }, lifetime.Token);

    /// <summary>Sends the operator's clipboard before a paste, so the customer pastes the same content.</summary>
    public Task PreparePasteAsync() => SendClipboardAsync();

    public Task SendClipboardAsync() => exchange == null ? Task.FromException(new IOException("Copia/incolla non disponibile in questa sessione.")) : exchange.FlushAsync(lifetime.Token);

    public Task SetClipboardAsync(bool enabled)
    {
        exchange?.SetAllowed(enabled);
        clipboard?.SetEnabled(enabled);
        return Task.CompletedTask;
    }

    void Fail(Exception exception)
    {
        if (lifetime.IsCancellationRequested || Interlocked.Exchange(ref failed, 1) != 0) return;
        DiagnosticFailure?.Invoke(exception);
        Failed?.Invoke();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel();
        mouse?.Dispose();
        exchange?.Dispose();
        clipboard?.Dispose();
        channel.Dispose();
        decoder.Dispose();
    }

    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern void mouse_event(uint flags, int x, int y, int data, UIntPtr extra);
    [DllImport("user32.dll")] static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extra);
    [DllImport("user32.dll", SetLastError = true)] static extern bool BlockInput(bool block);
}

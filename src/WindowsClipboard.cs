/*
 * Bridges the Windows clipboard to the session. A background STA thread owns a hidden control with
 * its own message loop, and InvokeAsync marshals every clipboard read and write onto it. The
 * control listens for clipboard updates, debounces them with a timer and raises Changed with the
 * captured content. A revision counter rises whenever a new local change is captured or a remote
 * one is applied, which lets ApplyAsync refuse to overwrite a local copy the caller hasn't seen.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalsaRio.Protocol;
using Message = System.Windows.Forms.Message;
namespace DalsaRio.Desktop;

internal interface IChangedClipboardBackend
{
    Task<ClipboardContent?> CaptureChangedAsync(CancellationToken ct);
}
internal interface IClipboardBackend : IDisposable
{
    event Action<ClipboardContent> Changed;
    void SetEnabled(bool enabled);
    Task<ClipboardContent?> CaptureAsync(CancellationToken ct);
    Task ApplyAsync(ClipboardContent content, long expectedRevision, CancellationToken ct);
    long Revision { get; }
}
internal sealed class WindowsClipboard : IClipboardBackend, IChangedClipboardBackend
{
    public long Revision => Interlocked.Read(ref revision);
    private readonly Thread thread;
    private readonly TaskCompletionSource<ClipboardWindow> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// These flags are volatile because caller threads set them while the STA thread reads them.
    /// </summary>
    private volatile bool enabled, disposed;
    /// <summary>
    /// Updated with Interlocked because the STA thread changes it while other threads read
    /// Revision.
    /// </summary>
    private long revision;
    public event Action<ClipboardContent>? Changed;
    public event Action<string>? Status;
    public WindowsClipboard()
    {
        thread = new Thread(Run) { IsBackground = true, Name = "DalsaRio Clipboard STA" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
    private void Run()
    {
        // ready completes before Application.Run, so callers receive the window as soon as it
        // exists. If the constructor throws, ready faults and every InvokeAsync fails with that
        // exception; when the loop ends, the using disposes the window.
        try { using var window = new ClipboardWindow(this); ready.TrySetResult(window); Application.Run(); }
        catch (Exception ex) { ready.TrySetException(ex); Status?.Invoke("Appunti Windows non disponibili."); }
    }
    /// <summary>
    /// Resets after every toggle, so a change made while sharing was off counts as already seen and
    /// is not forwarded later.
    /// </summary>
    public void SetEnabled(bool value) { enabled = value; ResetAsync(); }
    internal Task InitializeAsync(CancellationToken ct) => InvokeAsync(window => true, ct);
    /// <summary>
    /// Because this is async void, failures are handled here: they turn sharing off and report a
    /// status unless the object is disposed.
    /// </summary>
    private async void ResetAsync()
    {
        try
        {
            await InvokeAsync(window => { window.Reset(); return true; }, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is Win32Exception || ex is IOException || ex is InvalidOperationException)
        {
            enabled = false;
            if (!disposed)
                Status?.Invoke("Gli appunti Windows non sono disponibili.");
        }
    }
    /// <summary>
    /// Returns null when sharing is off or when the sequence number hasn't moved since the last
    /// capture or reset.
    /// </summary>
    public Task<ClipboardContent?> CaptureChangedAsync(CancellationToken ct) =>
        InvokeAsync(window => enabled && window.HasChanged ? window.CaptureContent() : null, ct);
    public Task<ClipboardContent?> CaptureAsync(CancellationToken ct) =>
        InvokeAsync(window => enabled ? window.CaptureContent() : null, ct);
    public Task ApplyAsync(ClipboardContent content, long expectedRevision, CancellationToken ct) => InvokeAsync(window =>
    {
        // Refuses when the local clipboard has moved on since the caller's capture, so remote
        // content never replaces a newer local copy.
        if (!enabled || expectedRevision != Revision || window.HasChanged)
            throw new OperationCanceledException("Gli appunti locali sono cambiati.");
        var data = new DataObject();
        // Text must be valid UTF-8; the strict decoder throws otherwise.
        if (content.Kind == "text")
            data.SetText(new UTF8Encoding(false, true).GetString(content.Bytes), TextDataFormat.UnicodeText);
        else if (content.Kind == "image")
            using (var image = ClipboardContent.DecodeImage(content.Bytes))
            {
                data.SetImage(image);
                // Published inside the using block, so the image stays alive while SetDataObject
                // copies it.
                Publish(data, ct, expectedRevision, window);
                // Marks this write as seen so the listener doesn't echo it back, and bumps the
                // revision so older expected revisions stop matching.
                window.Reset(true);
                return true;
            }
        else
        {
            var list = new StringCollection(); list.AddRange(content.Paths); data.SetFileDropList(list);
            // Adds a 4-byte Preferred DropEffect entry with value 1 next to the file list.
            data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1)));
        }
        Publish(data, ct, expectedRevision, window);
        window.Reset(true);
        return true;
    }, ct);
    private void Publish(DataObject data, CancellationToken ct, long expectedRevision, ClipboardWindow window)
    {
        // Makes up to six attempts, 40 ms apart, while another process holds the clipboard, and
        // the sixth failure propagates. Each attempt re-checks cancellation and the revision,
        // since the clipboard may change while waiting.
        for (int attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            if (!enabled || expectedRevision != Revision || window.HasChanged)
                throw new OperationCanceledException("Gli appunti locali sono cambiati.");
            // copy is true, so the data outlives this process; SetDataObject's own retries are
            // turned off in favour of this loop.
            try { Clipboard.SetDataObject(data, true, 0, 0); return; }
            catch (ExternalException) when (attempt < 5) { Thread.Sleep(40); }
        }
    }
    private async Task<T> InvokeAsync<T>(Func<ClipboardWindow, T> action, CancellationToken ct)
    {
        if (disposed)
            throw new ObjectDisposedException(nameof(WindowsClipboard));
        var window = await Compat.WaitAsync(ready.Task, ct).ConfigureAwait(false);
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancels the returned task even if the queued delegate has not run yet; that delegate
        // then sees the cancelled token and does nothing.
        using var cancellation = ct.Register(() => result.TrySetCanceled());
        try
        {
            // BeginInvoke throws InvalidOperationException once the handle is gone, and that
            // exception becomes the task's failure.
            window.BeginInvoke(new Action(() =>
            {
                try
                {
                    ct.ThrowIfCancellationRequested();
                    if (disposed)
                        throw new ObjectDisposedException(nameof(WindowsClipboard));
                    result.TrySetResult(action(window));
                }
                catch (Exception ex) { result.TrySetException(ex); }
            }));
        }
        catch (InvalidOperationException ex) { result.TrySetException(ex); }
        return await result.Task.ConfigureAwait(false);
    }
    public void Dispose()
    {
        if (disposed) return;
        disposed = true; enabled = false;
        // Once the window exists, posts ExitThread to the STA loop, which ends Application.Run so
        // the using in Run disposes the window. Nothing is posted if startup failed.
        ready.Task.ContinueWith(task =>
        {
            if (task.Status == TaskStatus.RanToCompletion)
                try { task.Result.BeginInvoke(new Action(Application.ExitThread)); }
                catch (InvalidOperationException) { }
        }, TaskScheduler.Default);
    }
    private sealed class ClipboardWindow : Control
    {
        private readonly WindowsClipboard owner;
        /// <summary>
        /// A Forms timer created on the STA thread, so Tick runs there; its 120 ms interval
        /// debounces bursts of update messages.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new() { Interval = 120 };
        private uint seen; private int retries;
        public ClipboardWindow(WindowsClipboard owner)
        {
            this.owner = owner;
            // Reading Handle creates the window on the STA thread before the clipboard listener is
            // registered for it.
            if (!AddClipboardFormatListener(Handle)) throw new Win32Exception();
            Reset();
            timer.Tick += (_, _) =>
            {
                if (!owner.enabled || owner.disposed) { timer.Stop(); return; }
                var previous = seen;
                try
                {
                    if (GetClipboardSequenceNumber() != seen)
                    {
                        var content = CaptureContent();
                        if (content is not null) owner.Changed?.Invoke(content);
                    }
                    // One successful pass stops the timer, which keeps ticking only while the
                    // clipboard is busy.
                    timer.Stop();
                }
                catch (ExternalException)
                {
                    // A busy clipboard is retried on each tick, giving up after 8 tries, about one
                    // second. The copy stays unseen so the next tick captures it.
                    seen = previous;
                    if (++retries >= 8)
                    {
                        timer.Stop();
                        owner.Status?.Invoke("Appunti occupati: ripeti Copia o usa Invia appunti.");
                    }
                }
                catch (Exception ex) when (ex is IOException ||
                    ex is InvalidDataException || ex is NotSupportedException ||
                    ex is ArgumentException || ex is OutOfMemoryException ||
                    ex is SecurityException)
                {
                    // Rejected content is marked as seen so later ticks don't retry it.
                    Reset();
                    owner.Status?.Invoke(ex is InvalidDataException
                        ? ex.Message : "Impossibile condividere questi appunti.");
                }
            };
        }
        public bool HasChanged { get { return GetClipboardSequenceNumber() != seen; } }
        public void Reset(bool invalidate = false)
        {
            seen = GetClipboardSequenceNumber();
            if (invalidate) Interlocked.Increment(ref owner.revision);
            timer.Stop(); retries = 0;
        }
        public ClipboardContent? CaptureContent()
        {
            // A new sequence number bumps the revision, so content captured here carries the
            // revision that ApplyAsync later compares.
            uint current = GetClipboardSequenceNumber();
            if (current != seen) Interlocked.Increment(ref owner.revision);
            seen = current;
            long capturedRevision = owner.Revision;
            // Files take priority over images, and images over text; returns null when none of
            // them is present.
            if (Clipboard.ContainsFileDropList())
                return ClipboardContent.Files(Clipboard.GetFileDropList().Cast<string>().ToArray(), capturedRevision);
            if (Clipboard.ContainsImage())
                using (var image = Clipboard.GetImage())
                {
                    if (image is null) return null;
                    // Caps images at 16,000,000 pixels, computed as a long, before PNG encoding.
                    if ((long)image.Width * image.Height > 16_000_000)
                        throw new InvalidDataException("Immagine oltre il limite di 16 megapixel.");
                    using var stream = new MemoryStream();
                    image.Save(stream, ImageFormat.Png);
                    var content = ClipboardContent.FromBytes("image", stream.ToArray(),
                        capturedRevision);
                    ClipboardContent.Validate(content.Kind, content.Entries);
                    return content;
                }
            if (Clipboard.ContainsText(TextDataFormat.UnicodeText))
            {
                var text = ClipboardContent.Text(Clipboard.GetText(TextDataFormat.UnicodeText),
                    capturedRevision);
                ClipboardContent.Validate(text.Kind, text.Entries);
                return text;
            }
            return null;
        }
        protected override void WndProc(ref Message message)
        {
            // The listened-for message only starts the debounce timer; the capture itself happens
            // on Tick.
            if (message.Msg == 0x031D && owner.enabled) { retries = 0; timer.Start(); }
            base.WndProc(ref message);
        }
        [DllImport("user32.dll", SetLastError = true)] private static extern bool AddClipboardFormatListener(IntPtr window);
        [DllImport("user32.dll")] private static extern bool RemoveClipboardFormatListener(IntPtr window);
        [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
        /// <summary>
        /// Removes the listener and stops the timer; this runs on the STA thread when Run's using
        /// ends.
        /// </summary>
        protected override void Dispose(bool disposing)
        { if (disposing) { timer.Dispose(); RemoveClipboardFormatListener(Handle); } base.Dispose(disposing); }
    }
}

/*
 * End-to-end check of the clipboard exchange between a customer session and a technician session,
 * each backed by an in-memory clipboard. It first confirms the native clipboard listener starts.
 * Then, in both directions, it copies accented text, a small PNG and two files (one empty),
 * sending each explicitly and comparing what lands on the other side. Finally it revokes
 * permission during a large file copy, expects that copy to fail, re-enables, and checks that a
 * text copy works again and that no partial files remain in the customer cache.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaRio.Desktop
{
    internal static class ClipboardVerification
    {
        /// <summary>
        /// Temporary folder for one run, named with a fresh GUID so runs do not collide, and
        /// deleted with all its contents on Dispose.
        /// </summary>
        internal sealed class Files : IDisposable
        {
            public string CustomerCache { get { return Path.Combine(root, "customer"); } }
            public string OperatorCache { get { return Path.Combine(root, "operator"); } }
            /// <summary>
            /// The accented name checks that non-ASCII file names survive the move into the
            /// receiver's ready folder.
            /// </summary>
            public string Source { get { return Path.Combine(root, "verifica è.bin"); } }
            public string Empty { get { return Path.Combine(root, "vuoto.txt"); } }
            public string Large { get { return Path.Combine(root, "grande.bin"); } }
            public byte[] Bytes { get; } = new byte[180000];
            private readonly string root;
            public Files(string parent)
            {
                root = Path.Combine(parent, "clipboard-verification-" + Guid.NewGuid().ToString("N"));
                // A fixed Random seed gives the same 180000 bytes each run, and the empty file
                // exercises a zero-length entry.
                Directory.CreateDirectory(root); new Random(42).NextBytes(Bytes); File.WriteAllBytes(Source, Bytes); File.WriteAllBytes(Empty, Array.Empty<byte>());
            }
            public void Dispose() { Directory.Delete(root, true); }
        }

        /// <summary>
        /// Clipboard backend held in memory; Changed never fires, so copies travel only when the
        /// test calls SendClipboardAsync.
        /// </summary>
        internal sealed class MemoryClipboard : IClipboardBackend, IDisposable
        {
            private readonly object gate = new object();
            private bool enabled;
            private long revision;
            public event Action<ClipboardContent> Changed { add { } remove { } }
            public long Revision { get { lock (gate) return revision; } }
            public ClipboardContent Current;
            public void SetEnabled(bool value) { lock (gate) enabled = value; }
            /// <summary>
            /// Each copy gets the next revision, like a real clipboard change.
            /// </summary>
            public void Copy(ClipboardContent value) { lock (gate) { value.Revision = ++revision; Current = value; } }
            public Task<ClipboardContent> CaptureAsync(CancellationToken ct) { lock (gate) return Task.FromResult(Current); }
            public Task ApplyAsync(ClipboardContent value, long expectedRevision, CancellationToken ct)
            {
                lock (gate)
                {
                    ct.ThrowIfCancellationRequested();
                    // Applying is refused when disabled or when the clipboard changed since the
                    // offer's revision; on success the applied content takes the next revision.
                    if (!enabled || revision != expectedRevision) throw new OperationCanceledException();
                    Current = value;
                    value.Revision = ++revision;
                    return Task.CompletedTask;
                }
            }
            public void Dispose() { SetEnabled(false); }
        }

        public static async Task RunAsync(DesktopSession customer, DesktopSession technician, MemoryClipboard customerClipboard, MemoryClipboard operatorClipboard, Files files, CancellationToken ct, Action<string> progress)
        {
            // The native clipboard is initialized and toggled on and off once, then disposed; the
            // exchange checks below use the memory clipboards.
            using (var nativeClipboard = new WindowsClipboard()) { await nativeClipboard.InitializeAsync(ct); progress("ClipboardListenerReady"); nativeClipboard.SetEnabled(true); nativeClipboard.SetEnabled(false); }
            await Ready(customer, technician, ct);
            progress("ClipboardPermissionsReady");
            foreach (bool fromOperator in new[] { true, false })
            {
                progress(fromOperator ? "ClipboardOperatorSending" : "ClipboardCustomerSending");
                var sender = fromOperator ? technician : customer;
                var origin = fromOperator ? operatorClipboard : customerClipboard;
                var target = fromOperator ? customerClipboard : operatorClipboard;
                origin.Copy(ClipboardContent.Text("DalsaRio àèìòù € verifica"));
                await sender.SendClipboardAsync();
                if (Encoding.UTF8.GetString(target.Current.Bytes) != "DalsaRio àèìòù € verifica") throw new InvalidDataException("Testo appunti diverso.");
                using (var bitmap = new Bitmap(19, 11))
                {
                    bitmap.SetPixel(3, 4, Color.CornflowerBlue);
                    using (var png = new MemoryStream())
                    {
                        bitmap.Save(png, ImageFormat.Png);
                        origin.Copy(ClipboardContent.FromBytes("image", png.ToArray()));
                    }
                    await sender.SendClipboardAsync();
                    using (var decoded = ClipboardContent.DecodeImage(target.Current.Bytes)) if (decoded.GetPixel(3, 4).ToArgb() != Color.CornflowerBlue.ToArgb()) throw new InvalidDataException("Immagine appunti diversa.");
                }
                origin.Copy(ClipboardContent.Files(new[] { files.Source, files.Empty }));
                await sender.SendClipboardAsync();
                // There must be exactly two received files: the first byte-for-byte equal to the
                // source, the second empty.
                if (target.Current.Paths.Length != 2 || !File.ReadAllBytes(target.Current.Paths[0]).SequenceEqual(files.Bytes) || new FileInfo(target.Current.Paths[1]).Length != 0) throw new InvalidDataException("File appunti diversi.");
            }
            progress("ClipboardRevocation");
            // A 2 MiB file of zeros is sent and the customer revokes permission 180 ms later; the
            // pending send must then end in IOException or a cancellation.
            File.WriteAllBytes(files.Large, new byte[2097152]);
            operatorClipboard.Copy(ClipboardContent.Files(new[] { files.Large }));
            var pending = technician.SendClipboardAsync();
            await Task.Delay(180, ct);
            await customer.SetClipboardAsync(false);
            bool canceled = false;
            try { await pending; } catch (Exception ex) when (ex is IOException || ex is OperationCanceledException) { canceled = true; }
            if (!canceled) throw new InvalidDataException("Revoca appunti non rispettata.");
            // After re-enabling, waits until both sides report the clipboard available before the
            // next copy.
            await customer.SetClipboardAsync(true);
            await Ready(customer, technician, ct);
            operatorClipboard.Copy(ClipboardContent.Text("Clipboard riabilitata")); await technician.SendClipboardAsync();
            if (Encoding.UTF8.GetString(customerClipboard.Current.Bytes) != "Clipboard riabilitata") throw new InvalidDataException("Appunti non ripristinati.");
            // Any .part file left in the customer cache means the revoked copy was not cleaned up.
            if (Directory.GetFiles(files.CustomerCache, "*.part", SearchOption.AllDirectories).Any()) throw new InvalidDataException("Copia incompleta non rimossa.");
        }

        /// <summary>
        /// Polls every 25 ms until both sessions report the clipboard available; only ct ends it
        /// early.
        /// </summary>
        private static async Task Ready(DesktopSession customer, DesktopSession technician, CancellationToken ct)
        {
            while (!customer.ClipboardAvailable || !technician.ClipboardAvailable) await Task.Delay(25, ct);
        }
    }
}

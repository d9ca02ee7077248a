/*
 * Moves clipboard content between two connected desktops as a chunked, SHA-256-checked transfer
 * over a caller-supplied send delegate, and applies what arrives to a local clipboard backend.
 * Outgoing copies start from backend change events or FlushAsync and go through BeginSend. They
 * then run in SendContentAsync one at a time behind a semaphore: offer, wait for "ready", stream
 * chunks, commit with hashes, wait for "ok". HandleAsync is the receiving side; it keeps at most
 * one Incoming copy, whose files are staged under a per-copy cache folder. The gate lock guards
 * incoming, outgoing and cacheBytes, and allowed and disposed are checked before a new copy
 * starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop
{
    internal sealed partial class ClipboardExchange : IDisposable
    {
        public event Action<string> Status;
        /// <summary>
        /// True while a received copy is staged or the current outgoing copy has not reached its
        /// finally block; Done is set only there, so a failed copy still counts until its cleanup
        /// runs.
        /// </summary>
        public bool Busy { get { lock (gate) return incoming != null || (outgoing != null && !outgoing.Done); } }
        public bool Allowed { get { return allowed; } }
        internal string CacheRoot { get { return cache; } }
        private readonly IClipboardBackend backend;
        /// <summary>
        /// Sends one framed message to the peer; JSON metadata and binary chunks both go through
        /// it, always with the lifetime token.
        /// </summary>
        private readonly Func<PayloadKind, byte[], CancellationToken, Task> send;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly object gate = new object();
        /// <summary>
        /// Lets only one outgoing copy talk to the peer at a time; a newer copy waits here until
        /// the older one has sent its cancel and released it.
        /// </summary>
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private readonly string cache;
        private Incoming incoming;
        private Outgoing outgoing;
        private volatile bool allowed;
        private volatile bool disposed;
        /// <summary>
        /// Bytes held in the cache folder, checked against the 2 GiB receive limit; DropIncoming
        /// subtracts a copy's share unless its files were kept.
        /// </summary>
        private long cacheBytes;
        /// <summary>
        /// Periodic check that drops a received copy that has gone quiet.
        /// </summary>
        private readonly Timer expiry;

        /// <summary>
        /// One outgoing copy: Ready completes when the peer answers "ready" to the offer,
        /// Completion when it answers "ok" or the copy fails, and Cancel is linked to the exchange
        /// lifetime so Dispose stops it too.
        /// </summary>
        private sealed class Outgoing
        {
            /// <summary>
            /// The 32-digit hex id travels in every JSON message of this copy and, as 16 raw bytes,
            /// at the start of each chunk.
            /// </summary>
            public readonly string Id = Guid.NewGuid().ToString("N");
            public readonly long Revision;
            public readonly CancellationTokenSource Cancel;
            public readonly TaskCompletionSource<bool> Ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource<bool> Completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            public volatile bool Done;

            public Outgoing(long revision, CancellationToken ct)
            {
                Revision = revision;
                Cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
            }

            /// <summary>
            /// Cancel may already be disposed by the finally block in SendContentAsync, so a late
            /// Stop is ignored.
            /// </summary>
            public void Stop()
            {
                try { Cancel.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// One received copy, staged in a fresh GUID-named folder under the cache root; each entry
        /// has its own stream, running SHA-256 and expected next offset, so chunks must arrive in
        /// order within an entry.
        /// </summary>
        private sealed class Incoming : IDisposable
        {
            public readonly ClipboardOffer Offer;
            public readonly long Revision;
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
            /// <summary>
            /// Set once a files copy has been applied, so Dispose leaves the ready folder in place
            /// for the paths handed to the clipboard.
            /// </summary>
            public bool Preserve;
            public DateTime LastActivity = DateTime.UtcNow;
            private readonly string folder;
            private readonly Stream[] streams;
            private readonly SHA256[] hashes;
            private readonly long[] offsets;
            private bool finished;
            [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

            public Incoming(ClipboardOffer offer, string root, long revision)
            {
                Offer = offer;
                Revision = revision;
                folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(folder, "data"));
                streams = new Stream[offer.Entries.Length];
                hashes = new SHA256[streams.Length];
                offsets = new long[streams.Length];
                try
                {
                    for (int i = 0; i < streams.Length; i++)
                    {
                        // Files entries go to numbered .part files created with CreateNew, which
                        // fails rather than overwrite; text and image use an in-memory buffer.
                        streams[i] = offer.Kind == "files"
                            ? new FileStream(Path.Combine(folder, "data", i + ".part"), FileMode.CreateNew, FileAccess.Write, FileShare.None)
                            : (Stream)new MemoryStream();
                        hashes[i] = SHA256.Create();
                    }
                }
                catch { Dispose(); throw; }
            }

            public void Write(byte[] packet)
            {
                if (finished) throw new InvalidDataException("Copia già terminata.");
                // Chunk layout: 16-byte copy id, 4-byte entry index at 16, 8-byte offset at 20,
                // payload from 28; a 1028-byte packet carries 1000 payload bytes.
                int index = Binary.ReadInt32LittleEndian(packet, 16), length = packet.Length - 28;
                long position = BitConverter.ToInt64(packet, 20);
                // The offset must equal the bytes already written to that entry and the payload
                // must not run past the declared length; with 1000 bytes written only offset 1000
                // is accepted, so gaps, repeats and overruns all fail.
                if (index < 0 || index >= streams.Length || position != offsets[index] || position + length > Offer.Entries[index].Length)
                    throw new InvalidDataException("Frammenti file non coerenti.");
                streams[index].Write(packet, 28, length);
                hashes[index].TransformBlock(packet, 28, length, packet, 28);
                offsets[index] += length; LastActivity = DateTime.UtcNow;
            }

            public ClipboardContent Finish(string[] expectedHashes)
            {
                // Needs exactly one expected hash per entry, and a second Finish is refused.
                if (finished || expectedHashes == null || expectedHashes.Length != streams.Length) throw new InvalidDataException("Integrità copia non valida.");
                for (int i = 0; i < streams.Length; i++)
                {
                    // Each entry must have received exactly its declared length before its digest
                    // is compared with the sender's uppercase hex string.
                    if (offsets[i] != Offer.Entries[i].Length) throw new InvalidDataException("Copia incompleta.");
                    hashes[i].TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    if (!string.Equals(expectedHashes[i], Hex(hashes[i].Hash), StringComparison.Ordinal)) throw new InvalidDataException("Impronta file diversa.");
                    streams[i].Flush();
                }
                // Marked finished before files are moved, so later chunks are refused even if a
                // move fails.
                finished = true;
                var content = new ClipboardContent { Kind = Offer.Kind, Entries = Offer.Entries };
                if (Offer.Kind == "files")
                {
                    // Each .part file is closed, renamed to its offered name inside ready and
                    // tagged with a Zone.Identifier stream before its path is returned.
                    Directory.CreateDirectory(Path.Combine(folder, "ready"));
                    content.Paths = new string[streams.Length];
                    for (int i = 0; i < streams.Length; i++)
                    {
                        streams[i].Dispose(); string final = Path.Combine(folder, "ready", Offer.Entries[i].Name);
                        File.Move(Path.Combine(folder, "data", i + ".part"), final); WriteZoneIdentifier(final); content.Paths[i] = final;
                    }
                }
                else
                {
                    // Text and image arrive as a single entry; decoding the bytes here, as an
                    // image or as strict UTF-8 that throws on invalid sequences, rejects malformed
                    // content before it reaches the clipboard.
                    content.Bytes = ((MemoryStream)streams[0]).ToArray();
                    if (content.Kind == "image") using (ClipboardContent.DecodeImage(content.Bytes)) { }
                    else new UTF8Encoding(false, true).GetString(content.Bytes);
                }
                return content;
            }

            public void Dispose()
            {
                // Cancel signals a commit that is still applying this copy; the folder is deleted
                // unless Preserve was set.
                Cancel.Cancel(); foreach (var stream in streams) stream?.Dispose(); foreach (var hash in hashes) hash?.Dispose();
                if (!Preserve) DeleteCache(folder);
            }

            private static void WriteZoneIdentifier(string target)
            {
                // Creates the Zone.Identifier alternate data stream beside the file through the
                // \\?\ prefix, so the full path reaches the API unchanged; a failed create throws
                // with the Win32 error attached.
                using (var handle = CreateFile(@"\\?\" + Path.GetFullPath(target) + ":Zone.Identifier", 0x40000000, 1, IntPtr.Zero, 2, 128, IntPtr.Zero))
                {
                    if (handle.IsInvalid) throw new IOException("Impossibile completare la ricezione del file.", new Win32Exception());
                    using (var stream = new FileStream(handle, FileAccess.Write))
                    {
                        byte[] zone = Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n"); stream.Write(zone, 0, zone.Length);
                    }
                }
            }
        }

        /// <summary>
        /// The cache defaults to a folder under the user's local application data. Leftover folders
        /// are removed only when named as a 32-digit GUID, not a reparse point and created over 24
        /// hours ago; the files that remain are summed into cacheBytes.
        /// </summary>
        public ClipboardExchange(IClipboardBackend backend, Func<PayloadKind, byte[], CancellationToken, Task> send, string cacheRoot = null)
        {
            this.backend = backend; this.send = send;
            cache = cacheRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalsaRio", "Clipboard");
            Directory.CreateDirectory(cache);
            foreach (string orphan in Directory.GetDirectories(cache))
                if (Guid.TryParseExact(Path.GetFileName(orphan), "N", out _) && (File.GetAttributes(orphan) & FileAttributes.ReparsePoint) == 0 && Directory.GetCreationTimeUtc(orphan) < DateTime.UtcNow.AddHours(-24))
                    DeleteCache(orphan);
            cacheBytes = Directory.EnumerateFiles(cache, "*", SearchOption.AllDirectories).Sum(path => new FileInfo(path).Length);
            backend.Changed += Changed;
            // Every 5 seconds, drops the received copy if no chunk has arrived for 30 seconds, so
            // a peer that stops mid-copy does not keep holding the cache.
            expiry = new Timer(_ =>
            {
                lock (gate)
                {
                    if (incoming != null && DateTime.UtcNow - incoming.LastActivity > TimeSpan.FromSeconds(30))
                    {
                        DropIncoming();
                    }
                }
            }, null, 5000, 5000);
        }

        /// <summary>
        /// Sends the current clipboard on demand and waits for the peer's confirmation; validation,
        /// unsupported-content and security failures reach the caller as IOException.
        /// </summary>
        public async Task FlushAsync(CancellationToken ct)
        {
            try
            {
                if (!allowed) throw new IOException("Il cliente non ha abilitato il copia/incolla, oppure l'altra versione non lo supporta.");
                var content = await backend.CaptureAsync(ct).ConfigureAwait(false); if (content == null) throw new IOException("Gli appunti non contengono testo, un'immagine o file locali supportati.");
                // If a copy of the same revision is already running, this waits on that copy
                // instead of starting another.
                await Compat.WaitAsync(BeginSend(content), ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is NotSupportedException || ex is SecurityException) { throw new IOException(ex.Message, ex); }
        }

        /// <summary>
        /// Clipboard changes start a copy in the background, and Observe reports its failure
        /// through Status.
        /// </summary>
        private void Changed(ClipboardContent content) { Observe(BeginSend(content)); }
        private async void Observe(Task operation)
        {
            try { await operation.ConfigureAwait(false); }
            catch (Exception ex) { if (allowed && !disposed && !(ex is OperationCanceledException)) Status?.Invoke(ex.Message); }
        }

        /// <summary>
        /// Under the gate, returns a cancelled task when disabled, reuses a live copy of the same
        /// revision, or stops the current copy and starts a new one on the thread pool; the
        /// returned task is the copy's Completion.
        /// </summary>
        private Task<bool> BeginSend(ClipboardContent content)
        {
            Outgoing transfer;
            lock (gate)
            {
                if (!allowed || disposed) return Task.FromCanceled<bool>(new CancellationToken(true));
                // A copy counts as live while neither cancelled nor faulted, so a failed copy of
                // the same revision is started again.
                if (outgoing != null && !outgoing.Cancel.IsCancellationRequested && !outgoing.Completion.Task.IsFaulted && outgoing.Revision == content.Revision)
                    return outgoing.Completion.Task;
                outgoing?.Stop();
                transfer = new Outgoing(content.Revision, lifetime.Token); outgoing = transfer;
                Task.Run(() => SendContentAsync(transfer, content));
                return transfer.Completion.Task;
            }
        }

        private async Task SendContentAsync(Outgoing transfer, ClipboardContent content)
        {
            bool offered = false, entered = false;
            try
            {
                // Validation runs before the semaphore, so invalid content fails without waiting
                // behind an older copy.
                ClipboardContent.Validate(content.Kind, content.Entries);
                var ct = transfer.Cancel.Token;
                // entered records that the semaphore was taken, so finally releases it only when
                // held. offered is set only after the cancellation check, so a copy cancelled
                // while queued sends no cancel message.
                await sending.WaitAsync(ct).ConfigureAwait(false); entered = true; ct.ThrowIfCancellationRequested(); offered = true;
                await SendJsonAsync(PayloadKind.ClipboardOffer, new ClipboardOffer { Id = transfer.Id, Kind = content.Kind, Entries = content.Entries }).ConfigureAwait(false);
                // Waits up to 30 seconds for "ready"; a refusal arrives as a fault on Ready
                // through Fail.
                await WaitReply(transfer.Ready.Task, ct).ConfigureAwait(false);
                // total, the sum of entry lengths, is used only for the progress percentage.
                var hashes = new List<string>(); long total = content.Entries.Sum(entry => entry.Length), sent = 0; var progress = System.Diagnostics.Stopwatch.StartNew();
                for (int index = 0; index < content.Entries.Length; index++)
                {
                    using (var source = content.Kind == "files" ? new FileStream(content.Paths[index], FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true) : (Stream)new MemoryStream(content.Bytes, false))
                    using (var hash = SHA256.Create())
                    {
                        // Reads no more than the declared length of each entry, so a source that
                        // grew is caught by the ReadByte check after the loop.
                        byte[] buffer = new byte[FrameCodec.MaximumPayload]; long offset = 0, expected = content.Entries[index].Length;
                        while (offset < expected)
                        {
                            ct.ThrowIfCancellationRequested(); int read = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, expected - offset), ct).ConfigureAwait(false);
                            // A source shorter than its declared length ends the copy.
                            if (read == 0) throw new IOException("Il file sorgente è cambiato durante la copia. Ripeti Copia.");
                            hash.TransformBlock(buffer, 0, read, buffer, 0);
                            byte[] packet = new byte[28 + read];
                            // Builds the header that Incoming.Write reads back: copy id bytes,
                            // entry index and this payload's offset within its entry.
                            Buffer.BlockCopy(Guid.ParseExact(transfer.Id, "N").ToByteArray(), 0, packet, 0, 16); Binary.WriteInt32LittleEndian(packet, index, 16); Buffer.BlockCopy(BitConverter.GetBytes(offset), 0, packet, 20, 8);
                            Buffer.BlockCopy(buffer, 0, packet, 28, read);
                            // Chunks are sent with the lifetime token, so cancelling only this
                            // copy stops it between chunks rather than during a send.
                            await send(PayloadKind.ClipboardChunk, packet, lifetime.Token).ConfigureAwait(false);
                            offset += read; sent += read;
                            // Files chunks are spaced 65 ms apart, and the wait also observes
                            // cancellation.
                            if (content.Kind == "files") await Task.Delay(65, ct).ConfigureAwait(false);
                            // Progress at most every 700 ms: 90000 of 180000 bytes sent shows 50%,
                            // and Max keeps a copy of only empty entries from dividing by zero.
                            if (progress.ElapsedMilliseconds >= 700) { Status?.Invoke("Invio appunti: " + (sent * 100 / Math.Max(1L, total)) + "% · attendi prima di incollare"); progress.Restart(); }
                        }
                        if (source.ReadByte() != -1) throw new IOException("Il file sorgente è cambiato durante la copia.");
                        hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0); hashes.Add(Hex(hash.Hash));
                    }
                }
                ct.ThrowIfCancellationRequested();
                // The commit carries one hash per entry in entry order, matched by
                // Incoming.Finish.
                await SendJsonAsync(PayloadKind.ClipboardCommit, new ClipboardOffer { Id = transfer.Id, Hashes = hashes.ToArray() }).ConfigureAwait(false);
                await WaitReply(transfer.Completion.Task, ct).ConfigureAwait(false);
                Status?.Invoke("Appunti trasferiti · puoi incollare sull'altro computer");
            }
            catch (Exception ex)
            {
                // A failure cancels Ready and faults Completion so BeginSend's callers see the
                // error; the peer is told to cancel only if the offer was sent and the exchange is
                // not shutting down.
                transfer.Stop(); transfer.Ready.TrySetCanceled(); transfer.Completion.TrySetException(ex);
                if (offered && !lifetime.IsCancellationRequested) { try { await SendJsonAsync(PayloadKind.ClipboardCancel, new ClipboardOffer { Id = transfer.Id }).ConfigureAwait(false); } catch (Exception inner) when (inner is IOException || inner is OperationCanceledException || inner is ObjectDisposedException) { } }
            }
            finally { transfer.Done = true; transfer.Cancel.Dispose(); if (entered) sending.Release(); }
        }

        /// <summary>Fails the wait for "ready", or the wait for the result once "ready" has come.</summary>
        private static void Fail(Outgoing transfer, Exception error)
        {
            if (!transfer.Ready.TrySetException(error)) transfer.Completion.TrySetException(error);
        }

        private static async Task WaitReply(Task<bool> task, CancellationToken ct)
        {
            // The wait ends after 30 seconds or when ct is cancelled, whichever comes first.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct)) { timeout.CancelAfter(TimeSpan.FromSeconds(30)); await Compat.WaitAsync(task, timeout.Token).ConfigureAwait(false); }
        }

        /// <summary>Enables or disables the exchange; disabling drops any copy in progress.</summary>
        public void SetAllowed(bool value)
        {
            allowed = value;
            if (value) return;
            lock (gate) { DropIncoming(); outgoing?.Stop(); }
        }

        public void Dispose()
        {
            // allowed is cleared first so Observe and BeginSend stay quiet during shutdown;
            // cancelling lifetime reaches every outgoing copy, since each is linked to it, and
            // every send.
            if (disposed) return;
            disposed = true; allowed = false;
            backend.Changed -= Changed;
            expiry.Dispose(); lifetime.Cancel();
            lock (gate) { DropIncoming(); outgoing?.Stop(); }
        }

        /// <summary>
        /// Handles one message from the peer; any failure drops the received copy and, unless it is
        /// a cancellation, is reported through Status instead of being thrown.
        /// </summary>
        public async Task HandleAsync(PayloadKind kind, byte[] data)
        {
            try
            {
                switch (kind)
                {
                    case PayloadKind.ClipboardOffer:
                    {
                        var offer = ReadMetadata(data);
                        // A repeated offer with the same id replaces the staged copy.
                        Drop(offer.Id);
                        // The backend revision is taken when the offer arrives and passed to
                        // ApplyAsync at commit, so the backend can refuse a clipboard that changed
                        // in between.
                        long revision = backend.Revision, bytes;
                        // Only files copies count toward the 2 GiB (2147483648-byte) limit: with
                        // 1.5 GiB cached, a 600 MiB files offer totals 2239758336 bytes and is
                        // answered "full".
                        lock (gate) bytes = cacheBytes + (offer.Kind == "files" ? offer.Entries.Sum(entry => entry.Length) : 0);
                        if (!allowed || bytes > 2147483648L)
                        {
                            await Reply(offer.Id, allowed ? "full" : "denied").ConfigureAwait(false);
                        }
                        else { ClipboardContent.Validate(offer.Kind, offer.Entries); lock (gate) { incoming = new Incoming(offer, cache, revision); cacheBytes += offer.Entries.Sum(entry => entry.Length); } await Reply(offer.Id, "ready").ConfigureAwait(false); }
                        break;
                    }
                    case PayloadKind.ClipboardResult:
                    {
                        var reply = ReadMetadata(data);
                        // Replies for any id other than the current outgoing copy are ignored.
                        lock (gate) if (outgoing != null && outgoing.Id == reply.Id)
                            switch (reply.Result)
                            {
                                case "ready": outgoing.Ready.TrySetResult(true); break;
                                case "ok": outgoing.Completion.TrySetResult(true); break;
                                case "full": Fail(outgoing, new IOException("Memoria ricezione appunti esaurita.")); break;
                                case "invalid": Fail(outgoing, new IOException("Il computer remoto ha trovato l'area appunti modificata. Ripeti Copia.")); break;
                                case "stale": Fail(outgoing, new IOException("Gli appunti sono cambiati prima dell'arrivo: ripeti Copia.")); break;
                                // Any other result, including "denied", fails the copy as refused
                                // by the remote operator.
                                default: Fail(outgoing, new IOException("Accesso appunti negato dall'operatore remoto.")); break;
                            }
                        break;
                    }
                    case PayloadKind.ClipboardChunk:
                    {
                        // A chunk needs the 28-byte header plus at least one payload byte, and no
                        // more payload than one frame holds.
                        if (data.Length < 29 || data.Length > 28 + FrameCodec.MaximumPayload) throw new InvalidDataException("Frammento appunti non valido.");
                        string id = new Guid(data.Take(16).ToArray()).ToString("N"); Incoming transfer;
                        // Write runs under the gate, so a chunk cannot interleave with a drop of
                        // the same copy.
                        lock (gate) { if (incoming == null || incoming.Offer.Id != id) throw new InvalidDataException("Copia appunti non richiesta."); transfer = incoming; transfer.Write(data); }
                        break;
                    }
                    case PayloadKind.ClipboardCommit:
                    {
                        var done = ReadMetadata(data); Incoming transfer;
                        lock (gate) { if (incoming == null || incoming.Offer.Id != done.Id) throw new InvalidDataException("Copia appunti non valida."); transfer = incoming; }
                        // Finish runs outside the gate because hashing and moving files can take
                        // time; the check after it catches a copy dropped, cancelled or disabled
                        // meanwhile.
                        var content = transfer.Finish(done.Hashes);
                        lock (gate)
                        {
                            if (incoming != transfer || transfer.Cancel.IsCancellationRequested || !allowed)
                            {
                                content.Dispose();
                                throw new OperationCanceledException();
                            }
                        }
                        // A cancellation goes to the outer catch, which drops the copy without a
                        // status message.
                        try { await backend.ApplyAsync(content, transfer.Revision, transfer.Cancel.Token).ConfigureAwait(false); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            content.Dispose();
                            // An InvalidOperationException from the backend is answered "stale",
                            // any other failure "invalid"; the reply is not awaited.
                            var stale = ex is InvalidOperationException;
                            Ignore(Reply(transfer.Offer.Id, stale ? "stale" : "invalid"));
                            lock (gate) if (incoming == transfer) DropIncoming();
                            throw new IOException(stale ? "Gli appunti del computer remoto sono cambiati durante la copia." : ex.Message, ex);
                        }
                        lock (gate)
                        {
                            // Files copies are preserved so their ready folder survives the drop,
                            // and their bytes stay counted in cacheBytes.
                            transfer.Preserve = content.Kind == "files";
                            if (incoming == transfer) DropIncoming();
                        }
                        await Reply(transfer.Offer.Id, "ok").ConfigureAwait(false);
                        break;
                    }
                    case PayloadKind.ClipboardCancel:
                        var cancel = ReadMetadata(data);
                        // A cancel from the peer stops our outgoing copy with that id and drops a
                        // received copy with that id; either may be absent.
                        if (outgoing != null && outgoing.Id == cancel.Id) outgoing.Stop();
                        Drop(cancel.Id);
                        break;
                }
            }
            catch (Exception ex)
            {
                Drop();
                if (!(ex is OperationCanceledException)) Status?.Invoke(ex.Message);
            }
        }

        private static ClipboardOffer ReadMetadata(byte[] data)
        {
            // Metadata over 64000 bytes is refused before parsing, and the id must be 32 hex
            // digits with no dashes.
            if (data.Length > 64000) throw new InvalidDataException("Metadati appunti troppo grandi.");
            var value = Json.Deserialize<ClipboardOffer>(data); if (value == null) throw new InvalidDataException("Metadati appunti mancanti.");
            if (!Guid.TryParseExact(value.Id, "N", out _)) throw new InvalidDataException("Identificativo copia non valido.");
            return value;
        }

        private Task Reply(string id, string result) { return SendJsonAsync(PayloadKind.ClipboardResult, new ClipboardOffer { Id = id, Result = result }); }
        private Task SendJsonAsync(PayloadKind kind, ClipboardOffer value) { return send(kind, Json.SerializeToUtf8Bytes(value), lifetime.Token); }
        /// <summary>
        /// Uppercase hex with no separators, the form compared in Finish.
        /// </summary>
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }

        /// <summary>Drops the incoming copy, only the one with this id when an id is given.</summary>
        private void Drop(string id = null)
        {
            lock (gate) if (incoming != null && (id == null || incoming.Offer.Id == id)) DropIncoming();
        }

        /// <summary>Lets a best-effort reply finish in the background; a failed send is dropped.</summary>
        private static async void Ignore(Task operation)
        {
            try { await operation.ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException) { }
        }

        /// <summary>
        /// Callers hold the gate. The copy is detached first, then its share of cacheBytes is
        /// subtracted unless preserved, then it is disposed.
        /// </summary>
        private void DropIncoming()
        {
            if (incoming == null) return;
            var old = incoming; incoming = null;
            if (!old.Preserve) cacheBytes -= old.Offer.Entries.Sum(entry => entry.Length);
            old.Dispose();
        }

        /// <summary>
        /// Deletes a copy folder and one level of subfolders such as data and ready; a folder that
        /// is a reparse point is not entered, and IO or access errors leave whatever remains in
        /// place.
        /// </summary>
        private static void DeleteCache(string directory)
        {
            try
            {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                {
                    return;
                }
                foreach (string nested in Directory.GetDirectories(directory))
                {
                    if ((File.GetAttributes(nested) & FileAttributes.ReparsePoint) == 0)
                    {
                        foreach (string file in Directory.GetFiles(nested)) File.Delete(file);
                        Directory.Delete(nested, false);
                    }
                }
                foreach (string file in Directory.GetFiles(directory)) File.Delete(file);
                // The non-recursive delete fails on a folder that still holds something, such as a
                // skipped link, and that error is swallowed.
                Directory.Delete(directory, false);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
    }
}

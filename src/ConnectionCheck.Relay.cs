/*
 * Runs end-to-end checks against the relay and writes a JSON report to reportPath, overwriting it
 * with RUNNING stages as it goes and with PASS at the end. Any failure ends a check with an
 * exception. RunUiTransportAsync connects under a synchronization context whose queued work runs
 * only when drained, then stops draining to test whether the heartbeat still works.
 * RunPresenceAsync checks that a customer gets a fixed code, is listed for an operator, and keeps
 * that code when it reconnects. RunAsync hands off to RunProtocolAsync, which drives a whole
 * session: request, consent, inner TLS, chat, frames, monitors, control toggles and disconnect.
 * ReadAsync is the shared helper that waits for one expected message type.
 */
namespace DalsaRio.Desktop
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;

    using DalsaRio.Protocol;
    internal static class ConnectionCheck
    {
        /// <summary>
        /// Acts like a UI thread whose message pump can be paused: Post only queues callbacks, and
        /// nothing runs until Drain is called, so continuations captured on this context wait while
        /// draining stops.
        /// </summary>
        private sealed class PausedUiContext : SynchronizationContext
        {
            /// <summary>
            /// Locked on itself because Post may be called from any thread while Drain runs on
            /// another.
            /// </summary>
            private readonly Queue<Action> work = new Queue<Action>();
            public int Pending { get { lock (work) return work.Count; } }
            public override void Post(SendOrPostCallback callback, object state)
            { lock (work) work.Enqueue(() => callback(state)); }
            /// <summary>
            /// Runs callbacks in FIFO order until the queue is empty, including callbacks that
            /// earlier callbacks queue; the lock is released before each call, so a callback can
            /// Post without blocking itself.
            /// </summary>
            public void Drain()
            {
                while (true)
                {
                    Action next; lock (work) { if (work.Count == 0) break; next = work.Dequeue(); }
                    // Installing this context while a callback runs lets awaits inside it capture
                    // the context again, as on a real UI thread; the finally clears it so the
                    // pumping thread does not keep it afterwards.
                    SetSynchronizationContext(this);
                    try { next(); } finally { SetSynchronizationContext(null); }
                }
            }
        }

        public static async Task RunUiTransportAsync(string reportPath)
        {
            var context = new PausedUiContext();
            using var customer = new LinkConnection();
            // The context is current only around the ConnectAsync call, so only continuations
            // captured inside the connect are posted to the queue; the test's own awaits use
            // ConfigureAwait(false) and never touch it.
            Task connecting; SynchronizationContext.SetSynchronizationContext(context);
            try { connecting = customer.ConnectAsync("wss://relay.example", false, "", false); }
            finally { SynchronizationContext.SetSynchronizationContext(null); }
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            // Pumps the queue about every 10 ms while connecting; without Drain, posted
            // continuations never run and the loop would spin until the 45 s deadline cancels
            // Task.Delay.
            while (!connecting.IsCompleted) { context.Drain(); await Task.Delay(10, deadline.Token).ConfigureAwait(false); }
            // A final drain runs callbacks posted just before the connect task completed.
            context.Drain(); await connecting.ConfigureAwait(false);
            File.WriteAllText(reportPath, Json.Serialize(new { Status = "RUNNING", Stage = "UiPumpPausedFor30Seconds" }));
            // Drain is not called again from here, so the pump stays paused for 30 s; the delay
            // shares the 45 s deadline, so a connect that took over 15 s makes it throw on
            // cancellation.
            await Task.Delay(30000, deadline.Token).ConfigureAwait(false);
            // Fails if the heartbeat went unhealthy or if anything was posted to the paused
            // context during the pause.
            if (!customer.IsHealthy || context.Pending > 0) throw new IOException("Il trasporto attende il thread grafico: heartbeat bloccato con interfaccia occupata.");
            File.WriteAllText(reportPath, Json.Serialize(new { Status = "PASS", HeartbeatHealthy = true, PausedUiSeconds = 30, PendingUiWork = false }));
        }

        public static async Task RunPresenceAsync(string reportPath)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var identity = OperatorIdentity.Load();
            using var first = new LinkConnection();
            using var technician = new LinkConnection();
            using var reopened = new LinkConnection();
            // One queue per connection; the Received handlers buffer messages, so those arriving
            // before a ReadAsync call are not lost.
            var firstMessages = new AsyncQueue<Message>(); var operatorMessages = new AsyncQueue<Message>(); var reopenedMessages = new AsyncQueue<Message>();
            first.Received += value => firstMessages.TryWrite(value);
            technician.Received += value => operatorMessages.TryWrite(value);
            reopened.Received += value => reopenedMessages.TryWrite(value);
            await first.ConnectAsync("wss://relay.example", false, "", true);
            var registration = await ReadAsync(firstMessages, "registered", timeout.Token);
            // A registration with no ExpiresIn and exactly 9 characters counts as a fixed code; a
            // null Code gives a null length, which fails the check.
            if (registration.ExpiresIn != null || registration.Code?.Length != 9) throw new IOException("Codice fisso non disponibile.");
            await technician.ConnectAsync("wss://relay.example", true, identity.Token, true);
            await ReadAsync(operatorMessages, "ready", timeout.Token);
            // The operator gets "ready" first and then a "clients" list; because "clients" is the
            // requested type here, ReadAsync returns the first one instead of skipping it.
            var clients = (await ReadAsync(operatorMessages, "clients", timeout.Token)).Clients;
            // The entry must match both the registered code and this machine's name.
            if (clients == null || !clients.Any(c => c.Code == registration.Code && c.ComputerName == Environment.MachineName)) throw new IOException("Computer assente dalla lista operatore.");
            // A second customer connection opens while the first is still open; both stay alive
            // until the method ends.
            await reopened.ConnectAsync("wss://relay.example", false, "", true);
            var secondRegistration = await ReadAsync(reopenedMessages, "registered", timeout.Token);
            if (secondRegistration.Code != registration.Code) throw new IOException("Il codice è cambiato alla riapertura.");
            // Confirms the reopened link answers a ping; ReadAsync returns the first "pong".
            await reopened.SendAsync(new Message("ping", null, null, null, null, null, null, null, null, null)); await ReadAsync(reopenedMessages, "pong", timeout.Token);
            File.WriteAllText(reportPath, Json.Serialize(new { Status = "PASS", Relay = "wss://relay.example", At = DateTimeOffset.UtcNow.ToString("O"), NameRegistered = true, FixedCode = true, OperatorListed = true, StableAfterReopen = true, Heartbeat = true, ConsentRequired = false, InputOnlyAfterConsent = false, ConnectionAutomaticallyLimitedTo30Seconds = false }));
        }
        public static Task RunAsync(string reportPath, bool checkIdle = false, bool checkClipboard = false, int activeSeconds = 0)
        { return RunProtocolAsync(reportPath, checkIdle, checkClipboard, activeSeconds); }

        /// <summary>
        /// Waits for the given type and drops "pong" and "clients" messages that come first, unless
        /// one of them is the requested type; any other type throws. Example: asking for "ready"
        /// and getting pong, clients, ready returns ready, while getting "pending" first throws
        /// InvalidDataException. Cancellation comes from queue.ReadAsync.
        /// </summary>
        private static async Task<Message> ReadAsync(AsyncQueue<Message> queue, string type, CancellationToken ct)
        { Message value; do { value = await queue.ReadAsync(ct); } while (value.Type != type && (value.Type == "pong" || value.Type == "clients")); if (value.Type != type) throw new InvalidDataException("Atteso " + type + ", ricevuto " + value.Type + "."); return value; }
        private static async Task RunProtocolAsync(string reportPath, bool checkIdle, bool checkClipboard, int activeSeconds)
        {
            // Each stage overwrites the report, so a run that fails or hangs leaves the last stage
            // it reached.
            void Mark(string stage) => File.WriteAllText(reportPath, Json.Serialize(new { Status = "RUNNING", Stage = stage, Runtime = ".NET Framework 4.8" }));
            Mark("Start");
            // The budget is 45 s, or 100 s when the idle or clipboard check runs, plus
            // activeSeconds. For example, activeSeconds = 60 with the idle check gives 160 s.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(activeSeconds + (checkIdle || checkClipboard ? 100 : 45)));
            var ct = timeout.Token;
            var identity = OperatorIdentity.Load();
            using var customer = new LinkConnection();
            using var operatorLink = new LinkConnection();
            var customerMessages = new AsyncQueue<Message>(); var technicianMessages = new AsyncQueue<Message>();
            customer.Received += value => customerMessages.TryWrite(value);
            operatorLink.Received += value => technicianMessages.TryWrite(value);
            await customer.ConnectAsync("wss://relay.example", false, "", false);
            Mark("CustomerConnected");
            await operatorLink.ConnectAsync("wss://relay.example", true, identity.Token, true);
            Mark("OperatorConnected");
            // Both queues buffer, so reading the customer's "registered" before the operator's
            // "ready" works whichever arrived first.
            var registered = await ReadAsync(customerMessages, "registered", ct);
            await ReadAsync(technicianMessages, "ready", ct);
            Mark("Registered");
            // With the idle check, the link sits unused for 45 s after registration before the
            // request; the 100 s budget covers it.
            if (checkIdle) await Task.Delay(TimeSpan.FromSeconds(45), ct);
            // The operator requests the session by the customer's registered code.
            await operatorLink.SendAsync(new Message("request", registered.Code, null, null, null, null, "Verifica tecnica DalsaRio", null, null, null));
            // The SessionId from the operator's "pending" reply is echoed in the customer's
            // consent, with true as the answer.
            var pending = await ReadAsync(technicianMessages, "pending", ct);
            await ReadAsync(customerMessages, "consent_required", ct);
            Mark("ConsentRequested");
            await customer.SendAsync(new Message("consent", null, null, pending.SessionId, true, null, null, null, null, null));
            await ReadAsync(customerMessages, "connected", ct);
            await ReadAsync(technicianMessages, "connected", ct);
            Mark("RelayConnected");
            using var certificate = identity.LoadCertificate();
            const string Fingerprint = ServiceTrust.OperatorCertificateHash;
            // Both handshakes start before either is awaited, since each side needs the other to
            // respond; only the operator side passes the certificate, and both get the same
            // fingerprint constant.
            var serverTask = SecureChannel.OpenAsync(customer.Tunnel, false, null, Fingerprint, ct);
            var clientTask = SecureChannel.OpenAsync(operatorLink.Tunnel, true, certificate, Fingerprint, ct);
            await Task.WhenAll(serverTask, clientTask);
            Mark("InnerTlsEstablished");
            // The clipboard objects exist only when checkClipboard is set; otherwise they are
            // null, and a using declaration with null is allowed.
            using var cacheDirectory = checkClipboard ? new ClipboardVerification.Files(Path.GetDirectoryName(Path.GetFullPath(reportPath))) : null;
            using var customerCache = checkClipboard ? new ClipboardVerification.MemoryClipboard() : null;
            using var operatorCache = checkClipboard ? new ClipboardVerification.MemoryClipboard() : null;
            // serverTask and clientTask have already completed, so awaiting them again just
            // returns the channels.
            using var customerSession = new DesktopSession(await serverTask, false, true, customerCache, checkClipboard, cacheDirectory == null ? null : cacheDirectory.CustomerCache);
            using var technicianSession = new DesktopSession(await clientTask, true, false, operatorCache, checkClipboard, cacheDirectory == null ? null : cacheDirectory.OperatorCache);
            var frames = new AsyncQueue<(Size size, int monitor)>(8, true);
            var chatCustomer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var chatOperator = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var permissions = new AsyncQueue<bool>();
            var monitorsReceived = new TaskCompletionSource<MonitorInfo[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Each frame bitmap is disposed at once; only its size and monitor index are queued.
            technicianSession.FrameReceived += (bitmap, monitor) => { var size = bitmap.Size; bitmap.Dispose(); frames.TryWrite((size, monitor)); };
            technicianSession.PermissionChanged += value => permissions.TryWrite(value);
            technicianSession.MonitorsReceived += value => monitorsReceived.TrySetResult(value);
            // Completing the frame queue on failure makes a waiting ReadAsync end with
            // EndOfStreamException instead of running to the timeout.
            customerSession.Failed += () => frames.Complete();
            technicianSession.Failed += () => frames.Complete();
            // Keeps the last diagnostic exception from either session, so the catch below rethrows
            // it instead of a generic error.
            Exception? failure = null;
            customerSession.DiagnosticFailure += ex => failure = ex;
            technicianSession.DiagnosticFailure += ex => failure = ex;
            customerSession.ChatReceived += value => chatCustomer.TrySetResult(value);
            technicianSession.ChatReceived += value => chatOperator.TrySetResult(value);
            technicianSession.Start();
            customerSession.Start();
            await technicianSession.SendChatAsync("DalsaRio verifica operatore");
            await customerSession.SendChatAsync("DalsaRio verifica cliente");
            Mark("ChatSent");
            var bitmapSize = default(Size);
            // The first decoded frame gives the bitmap size written to the report.
            try { bitmapSize = (await frames.ReadAsync(ct)).size; }
            catch (EndOfStreamException) { throw failure ?? new IOException("Flusso schermo terminato."); }
            Mark("ScreenDecoded");
            int continuousFrames = 0; double continuousSeconds = 0;
            // In the active phase each frame must arrive within 8 s, and both links must stay
            // healthy after each one; for example, 600 frames over 60 s gives ActiveAverageFps 10.
            if (activeSeconds > 0)
            {
                var active = Stopwatch.StartNew(); int received = 0;
                while (active.Elapsed.TotalSeconds < activeSeconds)
                {
                    using var frameDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    frameDeadline.CancelAfter(TimeSpan.FromSeconds(8));
                    await frames.ReadAsync(frameDeadline.Token);
                    received++; if (!customer.IsHealthy || !operatorLink.IsHealthy) throw new IOException("Heartbeat perso durante il flusso schermo.");
                }
                Mark("ContinuousScreenVerified-" + received.ToString() + "-frames"); continuousFrames = received; continuousSeconds = active.Elapsed.TotalSeconds;
            }
            // The first permission change must be true, meaning consent enabled control.
            if (!await permissions.ReadAsync(ct)) throw new InvalidDataException("Il consenso alla sessione non ha abilitato il controllo.");
            var monitors = await monitorsReceived.Task.WaitAsync(ct);
            if (monitors.Length == 0) throw new InvalidDataException("Elenco monitor vuoto.");
            var monitorChanged = false;
            // With more than one monitor, the operator asks for the last one and frames are
            // discarded until one from that monitor arrives, bounded only by ct; with a single
            // monitor monitorChanged stays false.
            if (monitors.Length > 1)
            {
                var target = monitors[monitors.Length - 1].Index;
                await technicianSession.SendInputAsync(new InputCommand("monitor", 0, 0, target, 0, 0, false));
                while ((await frames.ReadAsync(ct)).monitor != target) { }
                monitorChanged = true;
            }
            if (checkClipboard)
            {
                Mark("ClipboardVerification");
                await ClipboardVerification.RunAsync(customerSession, technicianSession, customerCache!, operatorCache!, cacheDirectory!, ct, Mark);
            }
            // Control goes off, on, then off; the permission queue is FIFO, so each read must see
            // the matching value in that order.
            await customerSession.SetControlAsync(false);
            if (await permissions.ReadAsync(ct)) throw new InvalidDataException("Revoca del controllo non ricevuta.");
            await customerSession.SetControlAsync(true);
            if (!await permissions.ReadAsync(ct)) throw new InvalidDataException("Consenso al controllo non ricevuto.");
            await customerSession.SetControlAsync(false);
            if (await permissions.ReadAsync(ct)) throw new InvalidDataException("Revoca del controllo non ricevuta.");
            // The check is crosswise: the customer must have received the operator's text and the
            // operator the customer's. Each TaskCompletionSource keeps only the first message.
            if (await chatCustomer.Task.WaitAsync(ct) != "DalsaRio verifica operatore" || await chatOperator.Task.WaitAsync(ct) != "DalsaRio verifica cliente") throw new InvalidDataException("Messaggi non corrispondenti.");
            customerSession.Dispose(); technicianSession.Dispose();
            // The customer ends the session, and both sides must then receive "ended".
            await customer.SendAsync(new Message("disconnect", null, null, null, null, null, null, null, null, null));
            await ReadAsync(customerMessages, "ended", ct);
            await ReadAsync(technicianMessages, "ended", ct);
            // ActiveAverageFps is rounded to two decimals and is 0 when the active phase did not
            // run.
            File.WriteAllText(reportPath, Json.Serialize(new
            {
                Status = "PASS",
                Relay = "wss://relay.example",
                At = DateTimeOffset.UtcNow.ToString("O"),
                Runtime = ".NET Framework 4.8",
                InnerTls = true,
                RelayConnected = true,
                ControlConnected = true,
                ScreenReceived = true,
                BitmapWidth = bitmapSize.Width,
                BitmapHeight = bitmapSize.Height,
                ChatAcknowledged = true,
                PermissionReceived = true,
                MultiMonitorEnumerated = true,
                MonitorsCount = monitors.Length,
                RequestedMonitorChanged = monitorChanged,
                ControlEnabledAndConfirmed = true,
                ControlRevocationConfirmed = true,
                ConsentRequiredForEveryControlChange = false,
                IdleSeconds = checkIdle ? 45 : 0,
                ClipboardVerification = checkClipboard,
                ClipboardCacheWrites = checkClipboard,
                ClipboardCacheSurvivedProcesses = false,
                ClipboardCopiedBetweenApplications = checkClipboard,
                ActiveSeconds = activeSeconds,
                ActiveFramesReceived = continuousFrames,
                ActiveAverageFps = continuousSeconds > 0 ? Math.Round(continuousFrames / continuousSeconds, 2) : 0
            }));
        }
    }
}

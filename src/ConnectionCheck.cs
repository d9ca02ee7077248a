/*
 * Runs diagnostic checks of the desktop client and writes each outcome as JSON to the given report
 * path. Long checks overwrite the file with RUNNING stages and end with a PASS object, and any
 * failed expectation throws, so a failed run leaves the last stage written. VerifyLaboratoryTray
 * drives the main form off-screen. The other checks open LinkConnection instances to Endpoint and
 * push each connection's Received messages into a bounded AsyncQueue, which ReadAsync consumes in
 * order. RunAsync stacks two DesktopSession objects on SecureChannel tunnels to play both ends of
 * one session, and RunUiTransportAsync uses PausedUiContext to hold back work posted to a UI-like
 * context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop
{
    // Diagnostic verifier for the tray, the transport and a full relay session.
    // It records no session content.
    internal static class ConnectionCheck
    {
        /// <summary>
        /// Recomputed on every read from LaboratoryProfile.Enabled, so reports and connections
        /// within one run agree only while that flag stays unchanged.
        /// </summary>
        private static string Endpoint => LaboratoryProfile.Enabled
            ? "wss://10.0.0.33:5444"
            : ServiceTrust.ServerUrl;

        /// <summary>
        /// Pumps the form with DoEvents instead of a message loop, so each visibility check sees
        /// the state left by the handlers that the preceding call queued.
        /// </summary>
        internal static void VerifyLaboratoryTray(string reportPath)
        {
            if (!LaboratoryProfile.Enabled)
                throw new InvalidOperationException("Richiede il client laboratorio.");
            // Every check below expects this argument set to produce a form that starts hidden in
            // the tray rather than as a taskbar window.
            using (var form = new MainForm(false, false, true, false, null, null, null))
            {
                form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                // Placing the form at -32000,-32000 keeps it off every screen, so a run does not
                // flash a window even if Show briefly displays it.
                form.Location = new Point(-32000, -32000);
                form.Show();
                // Lets the startup handling queued by Show run, so any hiding into the tray has
                // happened before the first check.
                System.Windows.Forms.Application.DoEvents();
                // The expected startup state is hidden, absent from the taskbar, with the tray
                // icon present; any other combination fails.
                if (form.Visible || form.ShowInTaskbar || !form.LaboratoryTrayVisible)
                    throw new IOException("Avvio tray non riuscito.");
                // This is the tray's reopen path, and it must make the form visible again.
                form.ShowLaboratoryPanel();
                System.Windows.Forms.Application.DoEvents();
                if (!form.Visible)
                    throw new IOException("Pannello tray non riapribile.");
                // Close follows the same path as the operator's X button.
                form.Close();
                // After Close and a pump, the form must still exist, be hidden and keep its tray
                // icon, which shows that closing was turned into hiding.
                System.Windows.Forms.Application.DoEvents();
                if (form.IsDisposed || form.Visible || !form.LaboratoryTrayVisible)
                    throw new IOException("La X termina il processo anziche ridurlo nella tray.");
                // The explicit Dispose is what really tears the form down, and the tray icon must
                // be gone right after it.
                form.Dispose();
                if (form.LaboratoryTrayVisible)
                    throw new IOException("Icona tray non eliminata alla chiusura.");
                // Every true value here was proven by a throw above; ServiceInstalledForTest
                // records that this check installs no service.
                File.WriteAllText(reportPath, Json.Serialize(new
                {
                    Result = "PASS",
                    StartsInTray = true,
                    PanelCanReopen = true,
                    CloseHidesWithoutStopping = true,
                    TrayDisposed = true,
                    ServiceInstalledForTest = false
                }));
            }
        }

        // Verifies that the transport heartbeat keeps working while the
        // UI-like synchronization context it was started on is not pumped.
        public static async Task RunUiTransportAsync(string reportPath)
        {
            var context = new PausedUiContext();
            using (var customer = new LinkConnection())
            {
                Task connecting;
                // The paused context is current only around ConnectAsync, so any continuation the
                // transport captures while connecting is posted to it and shows up in Pending.
                SynchronizationContext.SetSynchronizationContext(context);
                try { connecting = customer.ConnectAsync(Endpoint, false, "", LaboratoryProfile.Enabled); }
                finally { SynchronizationContext.SetSynchronizationContext(null); }
                // One 45-second deadline covers both connecting and the 30-second pause; if it
                // runs out, Task.Delay throws TaskCanceledException.
                using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                {
                    // While connecting, the context is drained every 10 ms like a pumping UI
                    // thread, so the connect can finish even if it posts back.
                    while (!connecting.IsCompleted)
                    {
                        context.Drain();
                        await Task.Delay(10, deadline.Token).ConfigureAwait(false);
                    }
                    // Runs anything posted between the last drain and the moment the connect
                    // completed.
                    context.Drain();
                    // Rethrows any connect failure before the pause begins.
                    await connecting.ConfigureAwait(false);

                    File.WriteAllText(reportPath, Json.Serialize(new
                    {
                        Result = "RUNNING",
                        Stage = "UiPumpPausedFor30Seconds"
                    }));
                    // Transport must use its own thread while this context is busy.
                    await Task.Delay(30000, deadline.Token).ConfigureAwait(false);
                    // Fails if the link went unhealthy or any work reached the context during the
                    // pause; either means the transport waited on the UI-like context.
                    if (!customer.IsHealthy || context.Pending > 0)
                        throw new IOException("Il trasporto attende il thread grafico: heartbeat bloccato con interfaccia occupata.");
                    File.WriteAllText(reportPath, Json.Serialize(new
                    {
                        Result = "PASS",
                        TransportIndependentOfUi = true,
                        HeartbeatHealthyAfterSeconds = 30,
                        AssistanceStarted = false
                    }));
                }
            }
        }

        /// <summary>
        /// Shows that a customer link gets a fixed nine-character code with no expiry, that an
        /// authenticated technician lists it with this machine's name, and that a second customer
        /// link from the same machine gets the same code. The 30-second token limits only the
        /// reads; ConnectAsync and SendAsync get no token.
        /// </summary>
        public static async Task RunPresenceAsync(string reportPath)
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                var identity = OperatorIdentity.Load();
                using (var first = new LinkConnection())
                using (var technician = new LinkConnection())
                using (var reopened = new LinkConnection())
                {
                    // Handlers are attached before any connect, so messages that arrive right
                    // after connecting are already queued when ReadAsync looks for them.
                    var firstMessages = new AsyncQueue<Message>(64);
                    var operatorMessages = new AsyncQueue<Message>(64);
                    var reopenedMessages = new AsyncQueue<Message>(64);
                    first.Received += value => firstMessages.TryWrite(value);
                    technician.Received += value => operatorMessages.TryWrite(value);
                    reopened.Received += value => reopenedMessages.TryWrite(value);

                    // The customer role is a false second argument and an empty token; the
                    // technician below passes true and the operator token.
                    await first.ConnectAsync(Endpoint, false, "", true);
                    var registration = await ReadAsync(firstMessages, "registered", timeout.Token);
                    // A null ExpiresIn means the code does not expire; a null Code also fails,
                    // because null?.Length is never 9.
                    if (registration.ExpiresIn != null || registration.Code?.Length != 9)
                        throw new IOException("Codice fisso non disponibile.");

                    await technician.ConnectAsync(Endpoint, true, identity.Token, true);
                    await ReadAsync(operatorMessages, "ready", timeout.Token);
                    // A missing list becomes empty, which then fails the membership check rather
                    // than throwing a null error.
                    var clients = (await ReadAsync(operatorMessages, "clients", timeout.Token)).Clients
                        ?? Array.Empty<OnlineClient>();
                    // An entry must match both the code and Environment.MachineName.
                    if (!clients.Any(c => c.Code == registration.Code
                        && c.ComputerName == Environment.MachineName))
                        throw new IOException("Computer assente dalla lista operatore.");

                    // The second customer registers while the first is still connected, and must
                    // still receive the same code.
                    await reopened.ConnectAsync(Endpoint, false, "", true);
                    var reopenedRegistration = await ReadAsync(reopenedMessages, "registered", timeout.Token);
                    if (reopenedRegistration.Code != registration.Code)
                        throw new IOException("Il codice è cambiato alla riapertura.");
                    // A ping answered by pong proves the heartbeat round trip on the reopened
                    // link; here pong is the awaited type, so ReadAsync returns it rather than
                    // skipping it.
                    await reopened.SendAsync(new Message("ping"));
                    await ReadAsync(reopenedMessages, "pong", timeout.Token);

                    File.WriteAllText(reportPath, Json.Serialize(new
                    {
                        Result = "PASS",
                        Server = Endpoint,
                        Timestamp = DateTimeOffset.UtcNow.ToString("O"),
                        StableWindowsMachineIdentity = true,
                        CodePreservedAcrossConnections = true,
                        AuthenticatedOperatorDirectory = true,
                        ComputerNameVisible = true,
                        HeartbeatAcknowledged = true,
                        AssistanceStarted = false,
                        RemoteInputInjected = false,
                        SystemClipboardModified = false
                    }));
                }
            }
        }

        /// <summary>
        /// The timeout is activeSeconds plus 45 seconds, or plus 100 when any optional long check
        /// is on. For example, activeSeconds 60 with checkClipboard gives 160 s, and with no
        /// options and no active phase it gives 45 s.
        /// </summary>
        public static async Task RunAsync(string reportPath, bool checkIdle = false,
            bool checkClipboard = false, int activeSeconds = 0,
            bool checkProtectedDesktop = false)
        {
            // Each stage overwrites the report, so a hung or failed run shows the last stage it
            // reached.
            Action<string> checkpoint = value =>
            {
                File.WriteAllText(reportPath, Json.Serialize(new
                {
                    Result = "RUNNING",
                    Stage = value,
                    Runtime = ".NET Framework 4.8"
                }));
            };
            checkpoint("Start");
            using (var timeout =
                new CancellationTokenSource(TimeSpan.FromSeconds(activeSeconds +
                    (checkIdle || checkClipboard || checkProtectedDesktop ? 100 : 45))))
            {
            var ct = timeout.Token;
            var identity = OperatorIdentity.Load();
            // In laboratory mode the customer gets a fresh 64-character key made of two
            // 32-character N-format GUIDs, so no run reuses the key of an earlier one.
            using (var customer = new LinkConnection
            {
                DiagnosticDeviceKey = LaboratoryProfile.Enabled
                    ? Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N")
                    : null
            })
            using (var technician = new LinkConnection())
            {
                var customerMessages = new AsyncQueue<Message>(64);
                var technicianMessages = new AsyncQueue<Message>(64);
                customer.Received += value => customerMessages.TryWrite(value);
                technician.Received += value => technicianMessages.TryWrite(value);

                await customer.ConnectAsync(Endpoint, false, "", LaboratoryProfile.Enabled);
                checkpoint("CustomerConnected");
                await technician.ConnectAsync(Endpoint, true, identity.Token, true);
                checkpoint("OperatorConnected");
                // Both connects finish before any read, which is fine because the queues buffer
                // messages from the moment the handlers were attached.
                var registration = await ReadAsync(customerMessages, "registered", ct);
                await ReadAsync(technicianMessages, "ready", ct);
                checkpoint("Registered");
                // Holds both registered links idle for 45 seconds with no session, so keep-alive
                // must carry an idle registration; the report then gives IdleKeepAliveSeconds as
                // 45.
                if (checkIdle)
                {
                    await Task.Delay(TimeSpan.FromSeconds(45), ct);
                }

                // The technician asks for a session by the customer's code; the pending reply
                // supplies the SessionId that consent must quote.
                await technician.SendAsync(new Message("request", registration.Code,
                    computerName: "Verifica tecnica DalsaRio"));
                var pending = await ReadAsync(technicianMessages, "pending", ct);
                // Outside laboratory mode the customer must receive consent_required and accept;
                // in laboratory mode both sides go straight to connected.
                if (!LaboratoryProfile.Enabled)
                {
                    await ReadAsync(customerMessages, "consent_required", ct);
                    checkpoint("ConsentRequested");
                    await customer.SendAsync(new Message("consent", accepted: true,
                        sessionId: pending.SessionId));
                }
                await ReadAsync(customerMessages, "connected", ct);
                await ReadAsync(technicianMessages, "connected", ct);
                checkpoint("RelayConnected");

                // The operator certificate is disposed in the outermost finally, after everything
                // that uses it.
                var certificate = identity.LoadCertificate();
                try
                {
                const string evaluationThumbprint = ServiceTrust.OperatorCertificateHash;
                // Both ends of the inner TLS handshake start before either is awaited, because
                // each handshake needs its peer running to complete; both pin the same thumbprint
                // constant.
                var customerChannel = SecureChannel.OpenAsync(customer.Tunnel, false, null,
                    evaluationThumbprint, ct);
                var operatorChannel = SecureChannel.OpenAsync(technician.Tunnel, true, certificate,
                    evaluationThumbprint, ct);
                await Task.WhenAll(customerChannel, operatorChannel);
                checkpoint("InnerTlsEstablished");
                // Always use private staging directories rather than the
                // operator's actual pasteboard.
                var clipboardFiles = checkClipboard
                    ? new ClipboardVerification.Files(Path.GetDirectoryName(Path.GetFullPath(reportPath)))
                    : null;
                // The nested try/finally blocks dispose in reverse order of creation: operator
                // clipboard, customer clipboard, staging files, then certificate.
                try
                {
                var customerClipboard = checkClipboard
                    ? new ClipboardVerification.MemoryClipboard() : null;
                try
                {
                var operatorClipboard = checkClipboard
                    ? new ClipboardVerification.MemoryClipboard() : null;
                try
                {
                // Both channel tasks have already completed through WhenAll, so these awaits only
                // take their results; each session gets the cache for its own side.
                using (var desktop = new DesktopSession(
                        await customerChannel, false, true, customerClipboard, checkClipboard,
                        clipboardFiles?.CustomerCache, LaboratoryProfile.Enabled))
                using (var operatorDesktop = new DesktopSession(
                        await operatorChannel, true, false, operatorClipboard, checkClipboard,
                        clipboardFiles?.OperatorCache, false))
                {
                    // The timeline for the protected desktop check: available before 2 s,
                    // unavailable from 2 to 32 s, available again from 32 s.
                    var desktopSwitch = Stopwatch.StartNew();
                    int simulatedCaptureErrors = 0;
                    long lastFrameTicks = 0;
                    if (checkProtectedDesktop)
                    {
                        // The desktop counts as available only outside the 2-to-32-second window,
                        // and then still needs the real NativeInput check, which simulates 30
                        // seconds of a protected desktop.
                        desktop.DesktopAvailableOverride =
                            () => (desktopSwitch.Elapsed.TotalSeconds < 2
                                || desktopSwitch.Elapsed.TotalSeconds >= 32)
                                && NativeInput.DesktopAvailable(null);
                        // From 32 s, the first two capture calls throw Win32Exception code 5 and
                        // later calls return normally, so a recovered capture leaves
                        // simulatedCaptureErrors at exactly 2.
                        desktop.CaptureFrameOverride = () =>
                        {
                            if (desktopSwitch.Elapsed.TotalSeconds >= 32
                                && simulatedCaptureErrors < 2)
                            {
                                Interlocked.Increment(ref simulatedCaptureErrors);
                                throw new Win32Exception(5,
                                    "Simulated secure desktop transition");
                            }
                        };
                    }
                    // Only size and monitor are kept; with capacity 8 and dropOldest, a slow
                    // reader sees recent frames instead of blocking the sender.
                    var frames = new AsyncQueue<(Size Size, int Monitor)>(8, dropOldest: true);
                    // Asynchronous continuations keep test code from running inline on the session
                    // thread that completes the task from an event.
                    var chatAtCustomer = new TaskCompletionSource<string>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    var chatAtOperator = new TaskCompletionSource<string>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    var permissions = new AsyncQueue<bool>(64);
                    var monitorsReceived = new TaskCompletionSource<MonitorInfo[]>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    // The handler records each frame's arrival time for the recovery check and
                    // disposes the bitmap at once, since only its size is needed.
                    operatorDesktop.FrameReceived += (bitmap, monitor) =>
                    {
                        Interlocked.Exchange(ref lastFrameTicks, Stopwatch.GetTimestamp());
                        var size = bitmap.Size;
                        bitmap.Dispose();
                        frames.TryWrite((size, monitor));
                    };
                    operatorDesktop.PermissionChanged += value => permissions.TryWrite(value);
                    operatorDesktop.MonitorsReceived += value => monitorsReceived.TrySetResult(value);
                    // A failure on either side completes the queue, so a waiting read ends with
                    // EndOfStreamException instead of waiting for the timeout.
                    desktop.Failed += () => frames.Complete();
                    operatorDesktop.Failed += () => frames.Complete();
                    // Holds the last diagnostic exception from either session; it is rethrown in
                    // place of the generic messages below.
                    Exception failure = null;
                    desktop.DiagnosticFailure += ex => failure = ex;
                    operatorDesktop.DiagnosticFailure += ex => failure = ex;
                    desktop.ChatReceived += value => chatAtCustomer.TrySetResult(value);
                    operatorDesktop.ChatReceived += value => chatAtOperator.TrySetResult(value);
                    operatorDesktop.Start();
                    desktop.Start();
                    await operatorDesktop.SendChatAsync("DalsaRio verifica operatore");
                    await desktop.SendChatAsync("DalsaRio verifica cliente");
                    checkpoint("ChatSent");
                    (Size Size, int Monitor) frame;
                    int frameCount = 0;
                    double activeElapsed = 0;
                    // The first decoded frame supplies the width and height written to the report.
                    try { frame = await frames.ReadAsync(ct); }
                    catch (EndOfStreamException) { throw failure ?? new IOException("Flusso schermo terminato."); }
                    checkpoint("ScreenDecoded");
                    if (checkProtectedDesktop)
                    {
                        checkpoint("SimulatedProtectedDesktopFor30Seconds");
                        // Polls every 200 ms until 35 s, three seconds past the simulated window,
                        // and stops on any session failure or lost heartbeat.
                        while (desktopSwitch.Elapsed.TotalSeconds < 35)
                        {
                            await Task.Delay(200, ct);
                            if (failure != null) throw failure;
                            if (!customer.IsHealthy || !technician.IsHealthy)
                                throw new IOException("Connessione persa durante il desktop protetto simulato.");
                        }
                        // Seconds since the last frame, from Stopwatch ticks: a gap of
                        // 1.5×Frequency ticks gives 1.5 s and passes, while more than 2 s fails.
                        var recoveryAge = (Stopwatch.GetTimestamp()
                            - Interlocked.Read(ref lastFrameTicks)) / (double)Stopwatch.Frequency;
                        if (recoveryAge > 2 || simulatedCaptureErrors != 2)
                            throw new IOException("La cattura non e ripresa dopo il cambio desktop simulato.");
                        checkpoint("ProtectedDesktopPauseAndCaptureErrorsRecovered");
                    }
                    // Each frame must arrive within 8 seconds through a linked token, and the
                    // overall timeout still applies; a longer gap throws
                    // OperationCanceledException.
                    if (activeSeconds > 0)
                    {
                        var active = Stopwatch.StartNew();
                        while (active.Elapsed.TotalSeconds < activeSeconds)
                        {
                            using (var frameCancellation = CancellationTokenSource
                                .CreateLinkedTokenSource(ct))
                            {
                                frameCancellation.CancelAfter(TimeSpan.FromSeconds(8));
                                await frames.ReadAsync(frameCancellation.Token);
                                frameCount++;
                                if (!customer.IsHealthy || !technician.IsHealthy)
                                    throw new IOException("Heartbeat perso durante il flusso schermo.");
                            }
                        }
                        checkpoint("ContinuousScreenVerified-" + frameCount + "-frames");
                        // The measured duration feeds the average rate: for example, 300 frames
                        // over 60.0 s reports 5 frames per second.
                        activeElapsed = active.Elapsed.TotalSeconds;
                    }
                    // The queue keeps order, so the first permission event must be true, showing
                    // the initial consent granted control; later reads see the following changes.
                    if (!await permissions.ReadAsync(ct))
                        throw new InvalidDataException("Il consenso alla sessione non ha abilitato il controllo.");
                    var monitors = await monitorsReceived.Task.WaitAsync(ct);
                    if (monitors.Length == 0) throw new InvalidDataException("Elenco monitor vuoto.");
                    var switchedMonitor = false;
                    // With several monitors, the last listed monitor is selected and frames are
                    // discarded until one comes from it; with a single monitor the switch is
                    // reported as false.
                    if (monitors.Length > 1)
                    {
                        var monitorIndex = monitors[monitors.Length - 1].Index;
                        await operatorDesktop.SendInputAsync(new InputCommand("monitor",
                            monitorIndex: monitorIndex));
                        while ((await frames.ReadAsync(ct)).Monitor != monitorIndex)
                        {
                        }
                        switchedMonitor = true;
                    }
                    if (checkClipboard)
                    {
                        checkpoint("ClipboardVerification");
                        await ClipboardVerification.RunAsync(desktop, operatorDesktop,
                            customerClipboard, operatorClipboard, clipboardFiles, ct, checkpoint);
                    }
                    // Revoke, grant, revoke: each call must produce the matching operator-side
                    // event in order, and the session ends with control off.
                    await desktop.SetControlAsync(false);
                    if (await permissions.ReadAsync(ct))
                        throw new InvalidDataException("Revoca del controllo non ricevuta.");
                    await desktop.SetControlAsync(true);
                    if (!await permissions.ReadAsync(ct))
                        throw new InvalidDataException("Consenso al controllo non ricevuto.");
                    await desktop.SetControlAsync(false);
                    if (await permissions.ReadAsync(ct))
                        throw new InvalidDataException("Revoca del controllo non ricevuta.");
                    // Each task holds the first chat message its side received, and it must equal
                    // exactly the text the other side sent.
                    if (await chatAtCustomer.Task.WaitAsync(ct) != "DalsaRio verifica operatore"
                        || await chatAtOperator.Task.WaitAsync(ct) != "DalsaRio verifica cliente")
                        throw new InvalidDataException("Messaggi non corrispondenti.");
                    // The sessions are disposed before the relay disconnect, and both links must
                    // then report ended.
                    desktop.Dispose();
                    operatorDesktop.Dispose();
                    await customer.SendAsync(new Message("disconnect"));
                    await ReadAsync(customerMessages, "ended", ct);
                    await ReadAsync(technicianMessages, "ended", ct);
                    // Constant true or false fields were established by the checks above; the
                    // measured fields come from this run.
                    File.WriteAllText(reportPath, Json.Serialize(new
                    {
                        Result = "PASS",
                        Server = Endpoint,
                        Timestamp = DateTimeOffset.UtcNow.ToString("O"),
                        Runtime = ".NET Framework 4.8",
                        TransportIdentityVerified = true,
                        OperatorIdentityVerified = true,
                        EndToEndTls = true,
                        ScreenReceivedAndDecoded = true,
                        Width = frame.Size.Width,
                        Height = frame.Size.Height,
                        ChatBidirectional = true,
                        ControlDisabled = true,
                        PermissionRevocationVerified = true,
                        MonitorCount = monitors.Length,
                        MonitorSwitchVerified = switchedMonitor,
                        SessionRevoked = true,
                        RemoteInputInjected = false,
                        ScreenshotSaved = false,
                        IdleKeepAliveSeconds = checkIdle ? 45 : 0,
                        ClipboardTextImagesFilesBidirectional = checkClipboard,
                        ClipboardRevocationVerified = checkClipboard,
                        SystemClipboardModified = false,
                        InitialSessionConsentEnabledControl = true,
                        ContinuousScreenSeconds = activeSeconds,
                        ContinuousFrames = frameCount,
                        AverageFramesPerSecond = activeElapsed > 0
                            ? Math.Round(frameCount / activeElapsed, 2) : 0,
                        SimulatedProtectedDesktopSeconds = checkProtectedDesktop ? 30 : 0,
                        TransientCaptureFailuresRecovered = simulatedCaptureErrors,
                        ActualUacPromptTriggered = false
                    }));
                }
                }
                finally { operatorClipboard?.Dispose(); }
                }
                finally { customerClipboard?.Dispose(); }
                }
                finally { clipboardFiles?.Dispose(); }
                }
                finally { certificate?.Dispose(); }
            }
            }
        }

        // Reads until the exact expected message; "pong" and "clients"
        // messages arriving first are skipped.
        private static async Task<Message> ReadAsync(AsyncQueue<Message> queue, string type,
            CancellationToken ct)
        {
            // Skips only pong and clients messages that come before the wanted one. For example,
            // waiting for connected while pong, clients and connected arrive returns connected,
            // whereas an ended message throws with both types named; when the wanted type is pong
            // itself, the first pong is returned.
            var value = await queue.ReadAsync(ct);
            while (value.Type != type &&
                (value.Type == "pong" || value.Type == "clients"))
                value = await queue.ReadAsync(ct);
            if (value.Type != type)
                throw new InvalidDataException("Atteso " + type + ", ricevuto " + value.Type + ".");
            return value;
        }

        // Stands in for a UI synchronization context whose message pump is
        // paused; queued work runs only when Drain is called.
        private sealed class PausedUiContext : SynchronizationContext
        {
            private readonly Queue<Action> work = new Queue<Action>();
            /// <summary>
            /// Read under the same lock as Post, because Post can be called from any thread.
            /// </summary>
            public int Pending { get { lock (work) return work.Count; } }
            /// <summary>
            /// Only Post is intercepted; Send keeps the base SynchronizationContext behavior of
            /// running the callback at once.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state)
            {
                lock (work) work.Enqueue(() => callback(state));
            }
            /// <summary>
            /// Items are taken one at a time under the lock but run outside it, so a callback can
            /// post more work without deadlocking; the loop also runs anything posted during the
            /// drain.
            /// </summary>
            public void Drain()
            {
                while (true)
                {
                    Action item;
                    lock (work) { if (work.Count == 0) return; item = work.Dequeue(); }
                    // The context is made current while each item runs, so an await inside the
                    // callback posts back here as on a UI thread, and it is reset to null
                    // afterwards.
                    SynchronizationContext.SetSynchronizationContext(this);
                    try { item(); }
                    finally { SynchronizationContext.SetSynchronizationContext(null); }
                }
            }
        }
    }
}

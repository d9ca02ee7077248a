/*
 * Drives one window of the remote-support client in three roles: the customer window that shows
 * its code and answers consent requests, the operator hub that lists online clients and open
 * sessions, and the per-customer operator session window that the hub creates. Server traffic
 * arrives through a LinkConnection and is marshalled onto the UI thread, then OnMessage moves
 * shared fields such as registered, sessionId and session through request, consent and connection.
 * A one-second ticker handles reconnecting, heartbeats, duration display and consent timeouts.
 * EndLocalSession is the single teardown path, and LoseConnection adds dropping the link and
 * scheduling a reconnect.
 */
using DalsaRio.Protocol;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using Message = DalsaRio.Protocol.Message;

namespace DalsaRio.Desktop;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// True for both the operator hub and operator session windows, and false for the customer
    /// window.
    /// </summary>
    readonly bool isOperator;
    /// <summary>
    /// Guards read by RequestAssistanceAsync: registered is set by "registered" or "ready" and
    /// cleared when the link is lost, and requesting and detailsOpen block a second request while
    /// one is in flight or its details dialog is open.
    /// </summary>
    bool registered, connecting, requesting, detailsOpen, temporaryCode;
    readonly bool autoReconnect;
    /// <summary>
    /// reconnectAt is set five seconds ahead by LoseConnection and checked by the ticker.
    /// consentExpiry is the deadline for the open consent dialog, and default means no deadline.
    /// </summary>
    DateTimeOffset reconnectAt, consentExpiry;
    LinkConnection? connection;
    DesktopSession? session;
    RemoteViewer? viewer;
    SessionBanner? banner;
    ConsentDialog? consentDialog;
    OperatorIdentity? identity;
    string? sessionId;
    /// <summary>
    /// Re-entrancy flag for EndLocalSession, so nested teardown calls return at once.
    /// </summary>
    bool closingLink;
    /// <summary>
    /// Seconds already counted for this assistance before the local stopwatch started, taken from
    /// the server's ElapsedSeconds.
    /// </summary>
    long carriedSeconds;
    bool hotkeyRegistered;
    /// <summary>
    /// Non-null only while an operator assistance is being timed. The ticker and
    /// RefreshOperatorSessions use it to choose between live and last-known duration.
    /// </summary>
    DateTimeOffset? assistanceStart;
    DateTimeOffset nextHeartbeat;
    /// <summary>
    /// Completed by "assistance_started", faulted by "accounting_error" or "error", and cancelled
    /// by EndLocalSession, so whoever awaits the start is never left hanging.
    /// </summary>
    TaskCompletionSource<DateTimeOffset>? assistanceStarted;
    /// <summary>
    /// finalClose lets the second Close pass through FormClosing. localSessionConsent records the
    /// customer's last answer, which the "connected" check needs.
    /// </summary>
    bool finalClose, laboratorySession, localSessionConsent;
    readonly bool laboratoryServiceAgent, laboratoryManagement;
    /// <summary>
    /// True only for an operator window opened for a single target code. Such a window has an owner
    /// hub and does not show the online list.
    /// </summary>
    readonly bool operatorSessionWindow;
    readonly string? operatorTarget;
    readonly MainForm? operatorOwner;
    /// <summary>
    /// Ensures the automatic request on the first "ready" fires only once per session window, not
    /// again after every reconnect.
    /// </summary>
    bool initialOperatorRequest;
    /// <summary>
    /// closingForm stops a second async shutdown from starting. networkClosing lets a laboratory
    /// agent really close instead of hiding to the tray.
    /// </summary>
    bool closingForm, networkClosing;
    /// <summary>
    /// Held by a customer for the whole session and released in EndLocalSession. When it cannot be
    /// acquired, the session is refused.
    /// </summary>
    UpdateLease? sessionUpdateLease;
    /// <summary>
    /// Duration frozen at session end, so the hub list still shows it after assistanceStart is
    /// cleared.
    /// </summary>
    long lastSessionSeconds;
    NotifyIcon? laboratoryTray;

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(IntPtr window, int id);

    /// <summary>
    /// Eleven characters fit nine digits plus the two spaces added on registration, as in "123 456
    /// 789".
    /// </summary>
    readonly TextBox code = new TextBox { Dock = DockStyle.Fill, Font = new Font("Consolas", 30, FontStyle.Bold), MaxLength = 11, BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center };
    readonly Label status = new Label { Text = "Collegamento non attivo", AutoSize = true, MaximumSize = new Size(590, 0), Padding = new Padding(0, 8, 0, 8) };
    readonly Label expiry = new Label { AutoSize = true, ForeColor = Color.DimGray };
    readonly Button connect = Button("Avvia assistenza", true);
    readonly Button request = Button("Collegati al cliente", true);
    readonly Button stop = Button("Interrompi assistenza", false);
    readonly Button copy = Button("Copia codice", false);
    readonly Button sendClipboard = Button("Invia appunti", false);
    readonly Label consentText = new Label { AutoSize = true, MaximumSize = new Size(560, 0) };
    readonly TableLayoutPanel consentPanel = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, BackColor = BrandTheme.Tint, Padding = new Padding(10), ColumnCount = 1, Visible = false };
    readonly TextBox chat = new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
    readonly TextBox chatText = new TextBox { Dock = DockStyle.Fill, MaxLength = 2000 };
    readonly Button chatSend = Button("Invia", false);
    /// <summary>
    /// One-second UI-thread timer that drives readiness, reconnects, heartbeats, duration text and
    /// consent timeout.
    /// </summary>
    readonly System.Windows.Forms.Timer ticker = new System.Windows.Forms.Timer { Interval = 1000 };
    readonly Label readiness = new Label { Text = "●  Non pronto alla connessione", AutoSize = true, MaximumSize = new Size(185, 0), ForeColor = Color.Firebrick, Font = new Font("Segoe UI", 9, FontStyle.Bold), Margin = new Padding(8, 14, 0, 0) };
    readonly ListView online = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Height = 170, Dock = DockStyle.Fill, AccessibleName = "Clienti con DalsaRio aperto" };
    /// <summary>
    /// Latest online list from the server. Session windows also read their owner hub's copy.
    /// </summary>
    OnlineClient[] onlineClients = Array.Empty<OnlineClient>();
    string assistanceClient = "";
    /// <summary>
    /// Measures only local time since assistance started, and is added to carriedSeconds for the
    /// total.
    /// </summary>
    readonly Stopwatch assistanceClock = new Stopwatch();
    /// <summary>
    /// Graceful transport shutdown started by FormClosing, which awaits it before the final Close.
    /// </summary>
    Task closingTransport = Task.CompletedTask;
    /// <summary>
    /// Child session windows owned by a hub. Entries are removed when a child closes.
    /// </summary>
    readonly List<MainForm> operatorSessions = new List<MainForm>();
    /// <summary>
    /// Shared by the hub and its children to decide which session window receives clipboard
    /// sharing.
    /// </summary>
    readonly OperatorClipboardFocus clipboardFocus = new OperatorClipboardFocus();
    readonly ListView sessionsView = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, Dock = DockStyle.Fill, AccessibleName = "Sessioni di assistenza aperte" };

    /// <summary>
    /// Builds every control for the chosen role. The hub is isOperator without operatorTarget, a
    /// session window has operatorTarget, and the customer window has neither. Event handlers are
    /// wired last, and the connection starts on Shown when autoConnect is set.
    /// </summary>
    public MainForm(bool isOperator, bool autoConnect = true, bool laboratoryServiceAgent = false, bool laboratoryManagement = false, string? operatorTarget = null, string? operatorCustomerName = null, MainForm? operatorOwner = null)
    {
        this.operatorTarget = operatorTarget;
        operatorSessionWindow = isOperator && operatorTarget != null;
        this.operatorOwner = operatorOwner;
        if (operatorSessionWindow)
        {
            assistanceClient = operatorCustomerName ?? "";
            // A session window starts with its target code already filled in, so its first "ready"
            // can request assistance without typing.
            code.Text = operatorTarget!;
        }
        // Laboratory roles are honoured only when the laboratory profile is enabled, whatever the
        // caller passes.
        this.laboratoryServiceAgent = LaboratoryProfile.Enabled && laboratoryServiceAgent;
        this.laboratoryManagement = LaboratoryProfile.Enabled && laboratoryManagement;
        this.isOperator = isOperator;
        autoReconnect = autoConnect;
        Text = operatorSessionWindow ? $"DalsaRio · {assistanceClient} · {operatorTarget}" : isOperator ? "DalsaRio · Console operatore" : LaboratoryProfile.Enabled ? "DalsaRio · Laboratorio LAN" : "DalsaRio · Assistenza clienti";
        Icon = BrandTheme.Icon;
        ClientSize = isOperator ? new Size(780, 930) : new Size(700, 800);
        MinimumSize = isOperator ? new Size(740, 820) : new Size(680, 680);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10);
        BackColor = BrandTheme.Surface;
        // The customer code is filled in by the server, so only operators can edit it.
        code.ReadOnly = !isOperator;
        if (isOperator) connect.Text = "Accedi alla console";

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 11 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 8 holds the chat box or sessions list and takes all spare height; every other row
        // sizes to its content.
        for (var row = 0; row < 11; row++) layout.RowStyles.Add(new RowStyle(row == 8 ? SizeType.Percent : SizeType.AutoSize, row == 8 ? 100 : 0));
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, Margin = new Padding(0, 0, 0, 16) };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        header.Controls.Add(new BrandLogo(), 0, 0);
        var heading = new Label { Text = "DalsaRio\n" + (isOperator ? "Console operatore" : LaboratoryProfile.Enabled ? "Laboratorio LAN" : "Assistenza remota"), Font = new Font("Segoe UI", 17, FontStyle.Bold), ForeColor = BrandTheme.Primary, AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        header.Controls.Add(heading, 1, 0);
        header.Controls.Add(readiness, 2, 0);
        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(new Label { Text = LaboratoryProfile.Enabled ? "Uso interno LAN. Il tecnico puo collegarsi subito, senza conferma locale. Nessun conteggio contabile." : isOperator ? "Scegli un PC online: il cliente pubblico richiede consenso, il laboratorio LAN si collega subito." : "Comunica il codice al tuo tecnico. Il tuo schermo sarà condiviso solo dopo la tua conferma.", AutoSize = true, MaximumSize = new Size(590, 0) }, 0, 1);
        layout.Controls.Add(status, 0, 2);
        layout.Controls.Add(new Label { Text = isOperator ? "Codice del cliente" : "Il tuo codice di assistenza", AutoSize = true }, 0, 3);
        layout.Controls.Add(code, 0, 4);

        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 3) };
        actions.Controls.Add(connect);
        actions.Controls.Add(isOperator ? request : copy);
        // The hub has no session of its own, so it never shows a stop button.
        if (!IsOperatorHub) actions.Controls.Add(stop);
        var info = new LinkLabel { Text = "Informazioni", AutoSize = true, LinkColor = BrandTheme.Primary, ActiveLinkColor = BrandTheme.Hover, Margin = new Padding(0, 8, 12, 8) };
        info.LinkClicked += (_, _) => { using var about = new AboutDialog(); about.ShowDialog(this); };
        actions.Controls.Add(info);
        // Offered to customers whose process cannot reach the secure desktop, letting them
        // relaunch the same executable elevated.
        if (!isOperator && !LaboratoryDesktop.CanAccessSecureDesktop)
        {
            var elevate = Button("Avvia come amministratore", true);
            elevate.Font = new Font(Font, FontStyle.Bold);
            elevate.Click += (_, _) =>
            {
                if (MessageBox.Show("Windows chiederà una conferma sul tuo computer. DalsaRio verrà riaperto come amministratore mantenendo il codice di questo PC. Continuare?", "DalsaRio", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
                try
                {
                    using var current = Process.GetCurrentProcess();
                    // Passes this process's id and its UTC start-time ticks after the wait flag,
                    // together with a one-time update skip, to the relaunched instance.
                    var arguments = "--skip-update-once --wait-client-exit " + current.Id + " " + current.StartTime.ToUniversalTime().Ticks;
                    // Uses "runas" only when not already administrator, so an elevated process
                    // just reopens itself without another prompt.
                    using var elevatedProcess = Process.Start(new ProcessStartInfo(Compat.ProcessPath) { UseShellExecute = true, Verb = AttendedBroker.IsAdministrator ? "open" : "runas", Arguments = arguments });
                    // Closes this window only when a process was actually started. A cancelled
                    // elevation prompt throws Win32Exception and leaves the window open with a
                    // status message.
                    if (elevatedProcess != null) Close();
                }
                catch (System.ComponentModel.Win32Exception) { SetStatus("Avvio come amministratore annullato o non disponibile.", false); }
            };
            actions.Controls.Add(elevate);
        }
        layout.Controls.Add(actions, 0, 5);

        if (!isOperator && LaboratoryProfile.ServiceSupported)
        {
            AddLaboratoryServiceControls(actions);
        }
        if (this.laboratoryServiceAgent)
        {
            InitializeLaboratoryTray();
        }

        var notices = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        notices.Controls.Add(expiry);
        consentPanel.Controls.Add(consentText);
        // Operator session windows put the clipboard button with the actions, and customers put it
        // inside the consent panel. The hub has no clipboard button.
        if (isOperator && !IsOperatorHub) actions.Controls.Add(sendClipboard);
        else if (!isOperator) consentPanel.Controls.Add(sendClipboard);
        notices.Controls.Add(consentPanel);
        if (IsOperatorHub)
        {
            online.Columns.Add("Codice", 122);
            online.Columns.Add("Cliente / ragione sociale", 220);
            online.Columns.Add("Computer", 150);
            online.Columns.Add("Stato", 160);
            var onlinePanel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 6) };
            onlinePanel.Controls.Add(new Label { Text = "Clienti online · doppio clic sul codice per richiedere assistenza", AutoSize = true, ForeColor = BrandTheme.Primary, Margin = new Padding(0, 0, 0, 8) });
            onlinePanel.Controls.Add(online);
            notices.Controls.Add(onlinePanel);
            // Double-click on an online client reuses an open session window for that code,
            // refuses busy clients, and otherwise copies the code and requests through the hub
            // path.
            online.DoubleClick += async (_, _) =>
            {
                if (online.SelectedItems.Count == 0) return;
                var item = (OnlineClient)online.SelectedItems[0].Tag!;
                var existing = FindOperatorSession(item.Code);
                // An idle, registered existing window is brought forward and asked to request
                // again instead of opening a duplicate.
                if (existing != null) { existing.PresentOperatorSession(); if (existing.sessionId == null && existing.registered) _ = existing.RequestAssistanceAsync(); return; }
                if (item.Busy) { SetStatus("Il cliente è già impegnato in una richiesta o assistenza.", false); return; }
                code.Text = item.Code;
                await RequestAssistanceAsync();
            };
        }
        layout.Controls.Add(notices, 0, 6);
        layout.Controls.Add(new Label { Text = IsOperatorHub ? "Sessioni aperte · doppio clic per visualizzare" : "Messaggi", AutoSize = true, Margin = new Padding(0, 12, 0, 4) }, 0, 7);
        layout.Controls.Add(IsOperatorHub ? BuildSessionsView() : chat, 0, 8);
        var chatRow = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
        chatRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        chatRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        chatRow.Controls.Add(chatText, 0, 0);
        chatRow.Controls.Add(chatSend, 1, 0);
        if (!IsOperatorHub) layout.Controls.Add(chatRow, 0, 9);
        layout.Controls.Add(new Label { Text = (LaboratoryProfile.Enabled ? "10.0.0.33 · Laboratorio LAN" : "assistenza.example") + "  ·  DalsaRio 2.6.1" + (LaboratoryProfile.Enabled ? "\nGestisci il servizio dal pannello o dalla sua icona nella tray." : "\nIl cliente può interrompere in qualsiasi momento. Ctrl + Alt + F12 interrompe la sessione."), AutoSize = true, MaximumSize = new Size(590, 0), ForeColor = Color.DimGray, Margin = new Padding(0, 12, 0, 0) }, 0, 10);
        Controls.Add(layout);

        connect.Click += async (_, _) => await ConnectAsync();
        request.Click += async (_, _) => await RequestAssistanceAsync();
        // Clipboard access can fail with ExternalException when another process holds the
        // clipboard, so the user is told to read the code aloud instead.
        copy.Click += (_, _) => { if (code.Text.Length > 0) try { Clipboard.SetText(code.Text); } catch (ExternalException) { SetStatus("Non è stato possibile copiare il codice. Puoi comunicarlo a voce.", false); } };
        stop.Click += (_, _) => CloseLink("Assistenza terminata.");
        // Captures the current session so that, after the awaits, status and button changes are
        // applied only if that same session is still active.
        sendClipboard.Click += async (_, _) =>
        {
            var desktop = session;
            if (desktop == null) return;
            sendClipboard.Enabled = false;
            try
            {
                // Claims clipboard focus through the owner hub first, so this window is the one
                // sharing when the clipboard is sent.
                await SelectOperatorClipboardAsync();
                await desktop.SendClipboardAsync();
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ExternalException or UnauthorizedAccessException or ArgumentException)
            {
                if (session == desktop) SetStatus(ex is OperationCanceledException ? "Copia appunti annullata." : ex.Message, false);
            }
            finally { if (session == desktop) sendClipboard.Enabled = true; }
        };
        chatSend.Click += async (_, _) => await SendChatAsync();
        chatText.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SendChatAsync(); } };
        // Runs every second in order: refresh readiness, refresh the hub's session list, reconnect
        // when due, update the operator's duration and heartbeat, then expire an unanswered
        // consent dialog.
        ticker.Tick += async (_, _) =>
        {
            SetReadiness(registered && connection?.IsHealthy == true);
            if (IsOperatorHub) RefreshOperatorSessions();
            // Reconnects only when no connection exists and no attempt is running, and not before
            // the five-second delay set by LoseConnection.
            if (autoReconnect && !finalClose && connection == null && !connecting && DateTimeOffset.UtcNow >= reconnectAt) await ConnectAsync();
            if (isOperator && assistanceStart is DateTimeOffset start && session != null)
            {
                // Example: carriedSeconds 120 plus 65 s on the stopwatch gives 185 s, shown as "3
                // min 05 s".
                var elapsed = TimeSpan.FromSeconds(carriedSeconds) + assistanceClock.Elapsed;
                consentText.Text = laboratorySession ? "Laboratorio LAN · escluso dalla contabilità" : $"Cliente: {assistanceClient}\nInizio: {start.ToLocalTime():dd/MM/yyyy HH:mm:ss} · Durata: {(int)elapsed.TotalMinutes} min {elapsed.Seconds:00} s";
                if (DateTimeOffset.UtcNow >= nextHeartbeat)
                {
                    // Moves the deadline before awaiting the send, so later ticks during a slow
                    // send do not send extra heartbeats.
                    nextHeartbeat = DateTimeOffset.UtcNow.AddSeconds(10);
                    await SendAsync(new Message("assistance_heartbeat", null, null, sessionId));
                }
            }
            // The default value means no pending deadline, which prevents closing a dialog that
            // never had a timeout.
            if (consentDialog != null && consentExpiry != default && DateTimeOffset.UtcNow >= consentExpiry)
            {
                consentDialog.Close();
                SetStatus("Tempo per accettare la richiesta scaduto.", false);
            }
        };
        ticker.Start();
        Shown += async (_, _) => { if (!isOperator) UpdateInstaller.ConfirmStarted(Program.StartupArguments); if (autoConnect) await ConnectAsync(); };
        // The handler is async, so it always cancels first, finishes shutdown with awaits, then
        // sets finalClose and calls Close again. That second call returns early at the first check
        // and lets the form close.
        FormClosing += async (_, e) =>
        {
            if (finalClose) return;
            // A user closing a laboratory agent only hides it to the tray. Network-change and
            // system closes go through full shutdown.
            if (this.laboratoryServiceAgent && !networkClosing && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideLaboratoryToTray();
                return;
            }
            e.Cancel = true;
            // Further close attempts during the awaited shutdown are cancelled and ignored.
            if (closingForm) return;
            closingForm = true;
            ticker.Stop();
            // The hub first closes every child session window and waits for each to finish its own
            // shutdown.
            if (IsOperatorHub) await CloseOperatorSessionsAsync();
            EndLocalSession("Programma chiuso.");
            var current = connection;
            // Cleared before the graceful close so the connection's Closed event no longer matches
            // and does not trigger LoseConnection.
            connection = null;
            if (current != null) closingTransport = current.CloseGracefullyAsync();
            await closingTransport;
            finalClose = true;
            Close();
        };
        UpdateActions(false);
        if (this.laboratoryManagement) SetStatus("Il servizio laboratorio mantiene il collegamento. Puoi aggiornarlo o disattivarlo da questo pannello.", false);
    }

    /// <summary>
    /// Closes the form for a network change and returns a task that completes only after
    /// FormClosed, which may come after the async FormClosing handler runs its own awaits.
    /// </summary>
    internal Task CloseForNetworkChangeAsync()
    {
        if (IsDisposed) return Task.CompletedTask;
        networkClosing = true;
        // Continuations run asynchronously so awaiting callers do not resume inside the FormClosed
        // event.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        FormClosed += (_, _) => done.TrySetResult(true);
        Close();
        return done.Task;
    }

    static Button Button(string label, bool primary)
    {
        var button = new Button { Text = label, AutoSize = true, Padding = new Padding(8, 6, 8, 6), Margin = new Padding(0, 0, 8, 5) };
        BrandTheme.StyleButton(button, primary);
        return button;
    }

    /// <summary>
    /// Queues the action onto the UI thread with BeginInvoke. It is dropped when the window has no
    /// handle or is being disposed, and an InvalidOperationException from a handle destroyed in
    /// between is swallowed.
    /// </summary>
    void Ui(Action action)
    {
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// An empty text hides the status label. The connected flag only selects the highlight colour.
    /// </summary>
    void SetStatus(string value, bool connected = false)
    {
        status.Text = value;
        status.Visible = value.Length > 0;
        status.ForeColor = connected ? BrandTheme.Primary : BrandTheme.Ink;
    }

    void SetReadiness(bool ready)
    {
        // The management panel always shows its fixed label instead of link readiness.
        if (laboratoryManagement)
        {
            readiness.Text = "Gestione servizio laboratorio";
            readiness.ForeColor = BrandTheme.Primary;
            return;
        }
        readiness.Text = ready ? "●  Pronto alla connessione" : "●  Non pronto alla connessione";
        readiness.ForeColor = ready ? Color.FromArgb(22, 128, 65) : Color.Firebrick;
    }

    /// <summary>
    /// Returns silently unless the link is registered and healthy, no session exists and no request
    /// or details dialog is already open. The hub opens or reuses a session window, and a session
    /// window asks for the customer name and sends the "request" message.
    /// </summary>
    async Task RequestAssistanceAsync()
    {
        if (requesting || detailsOpen || !registered || connection?.IsHealthy != true || sessionId != null) return;
        // Keeps digits only, so "123 456 789" becomes "123456789". Any other count of digits is
        // rejected.
        var normalized = new string(code.Text.Where(character => character is >= '0' and <= '9').ToArray());
        if (normalized.Length != 9)
        {
            SetStatus("Inserisci le nove cifre del codice del cliente.", false);
            return;
        }
        // Session windows receive no online list of their own, so they fall back to the owner
        // hub's list.
        var selectedClient = onlineClients.FirstOrDefault(item => item.Code == normalized) ?? operatorOwner?.onlineClients.FirstOrDefault(item => item.Code == normalized);
        if (IsOperatorHub)
        {
            var localExisting = FindOperatorSession(normalized);
            if (localExisting != null) { localExisting.PresentOperatorSession(); if (localExisting.sessionId == null && localExisting.registered) _ = localExisting.RequestAssistanceAsync(); return; }
        }
        if (selectedClient?.Busy == true)
        {
            SetStatus("Il cliente è già impegnato in una richiesta o assistenza.", false);
            return;
        }
        if (IsOperatorHub)
        {
            OpenOperatorSession(normalized, AssistanceRequestDetails.SuggestedName(selectedClient, ""));
            return;
        }
        // The details dialog is modal and the ticker and server messages keep running, so state is
        // checked again after it closes.
        detailsOpen = true;
        string? confirmed;
        try
        {
            confirmed = AssistanceRequestDetails.Confirm(selectedClient, assistanceClient, previous =>
            {
                using var details = new AssistanceDetailsDialog(previous);
                return details.ShowDialog(this) == DialogResult.OK ? details.ClientName : null;
            });
        }
        finally { detailsOpen = false; }
        // The link or session may have changed while the dialog was open, and a cancelled dialog
        // returns null.
        if (confirmed == null || closingForm || !registered || connection?.IsHealthy != true || sessionId != null) return;
        assistanceClient = confirmed;
        Text = "DalsaRio - " + assistanceClient + " - " + operatorTarget;
        requesting = true;
        request.Enabled = false;
        // requesting stays true until "pending" or "error" arrives, which keeps the request button
        // disabled.
        await SendAsync(new Message("request", normalized, null, null, null, null, assistanceClient));
    }

    /// <summary>
    /// Rebuilds the list from scratch but restores the previous selection by code, so refreshes do
    /// not drop the operator's choice.
    /// </summary>
    void ShowClients(OnlineClient[] clients)
    {
        onlineClients = clients;
        var selected = online.SelectedItems.Count > 0 ? ((OnlineClient)online.SelectedItems[0].Tag!).Code : null;
        online.BeginUpdate();
        online.Items.Clear();
        foreach (var client in clients)
        {
            // The status column checks Busy first, then Laboratory, then Resumable. Example:
            // Resumable with Seconds 150 shows "Da riprendere · 2 min", since integer division
            // drops the remainder.
            var item = new ListViewItem(new[] { client.Code, string.IsNullOrWhiteSpace(client.ClientName) ? "Da associare" : client.ClientName, client.ComputerName, client.Busy ? "In assistenza / richiesta" : client.Laboratory ? "LAN · non contabile" : client.Resumable ? $"Da riprendere · {client.Seconds / 60} min" : "Disponibile" }) { Tag = client };
            online.Items.Add(item);
            if (client.Code == selected) item.Selected = true;
        }
        online.EndUpdate();
    }

    void AppendChat(string sender, string value)
    {
        // Clears the chat log once it passes 40000 characters instead of letting it grow without
        // bound.
        if (chat.TextLength > 40000) chat.Clear();
        chat.AppendText($"{DateTime.Now:HH:mm} · {sender}: {value}{Environment.NewLine}");
    }

    void UpdateActions(bool connected)
    {
        connect.Enabled = !connected;
        connect.Visible = !connected && !laboratoryManagement;
        request.Enabled = connected && registered && sessionId == null && !requesting;
        copy.Enabled = code.Text.Length > 0;
        stop.Enabled = connected && sessionId != null;
        chatSend.Enabled = session != null;
        chatText.Enabled = session != null;
        sendClipboard.Enabled = session != null;
        // The operator code box locks during a session, and a session window's target can never be
        // edited.
        if (isOperator) code.ReadOnly = operatorSessionWindow || sessionId != null;
    }

    /// <summary>
    /// Every handler compares against the live connection field, so events from a replaced or
    /// dropped connection are ignored. Ui moves them onto the UI thread.
    /// </summary>
    LinkConnection CreateConnection()
    {
        var value = new LinkConnection();
        value.Received += message => Ui(() => { if (connection == value) OnMessage(value, message); });
        value.Closed += reason => Ui(() => { if (connection == value) LoseConnection(reason); });
        return value;
    }

    /// <summary>
    /// Send failures of the listed kinds mark this connection lost, but only if it is still the
    /// current one.
    /// </summary>
    async Task SendAsync(Message message)
    {
        var current = connection;
        if (current == null) return;
        try { await current.SendAsync(message); }
        catch (Exception ex) when (ex is System.Net.WebSockets.WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            if (connection == current) LoseConnection("Linea interrotta. Riconnessione automatica…");
        }
    }

    /// <summary>
    /// Runs a session operation and treats transport or TLS failures as a lost connection while a
    /// session exists.
    /// </summary>
    async Task SessionActionAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or AuthenticationException)
        {
            if (session != null) LoseConnection("La connessione protetta è stata interrotta. Conteggio sospeso.");
        }
    }

    /// <summary>
    /// The message is echoed locally and the box cleared only if the same session is still active
    /// after sending.
    /// </summary>
    async Task SendChatAsync()
    {
        var current = session;
        if (current == null || string.IsNullOrWhiteSpace(chatText.Text)) return;
        var value = chatText.Text;
        await SessionActionAsync(() => current.SendChatAsync(value));
        if (session == current)
        {
            AppendChat("Tu", value);
            chatText.Clear();
        }
    }

    /// <summary>
    /// Called on the UI thread only for the current connection. Each case updates the shared state,
    /// and the action buttons are refreshed at the end if this connection is still current.
    /// </summary>
    void OnMessage(LinkConnection current, Message message)
    {
        switch (message.Type)
        {
            case "registered":
                // Formats a nine-character code in groups of three, so "123456789" becomes "123
                // 456 789". Any other length leaves the box empty.
                code.Text = message.Code is { Length: 9 } id ? id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6, 3) : "";
                registered = true;
                SetReadiness(current.IsHealthy);
                // A missing ExpiresIn marks a permanent code for this PC.
                temporaryCode = message.ExpiresIn != null;
                expiry.Text = message.ExpiresIn == null ? "Codice fisso di questo PC" : "Codice temporaneo · aggiorna il programma cliente";
                SetStatus("", false);
                break;
            case "ready":
                registered = true;
                SetReadiness(current.IsHealthy);
                SetStatus("Console abilitata. Scegli un cliente online o inserisci il codice.", true);
                // A session window requests assistance automatically, once, on its first "ready".
                if (operatorSessionWindow && !initialOperatorRequest)
                {
                    initialOperatorRequest = true;
                    _ = RequestAssistanceAsync();
                }
                break;
            case "clients":
                // The hub shows the list. Session windows only store it, and customers ignore it.
                if (IsOperatorHub) ShowClients(message.Clients ?? Array.Empty<OnlineClient>());
                else if (isOperator) onlineClients = message.Clients ?? Array.Empty<OnlineClient>();
                break;
            case "pong":
                SetReadiness(registered && current.IsHealthy);
                break;
            case "pending":
                requesting = false;
                sessionId = message.SessionId;
                laboratorySession = message.Laboratory;
                SetStatus(message.Laboratory ? "Collegamento al laboratorio LAN…" : "Richiesta inviata. Attendo il consenso del cliente…", false);
                break;
            case "consent_required":
                sessionId = message.SessionId;
                expiry.Text = " ";
                // Falls back to 60 s when the server sends no expiry. The ticker closes the dialog
                // when the deadline passes.
                consentExpiry = DateTimeOffset.UtcNow.AddSeconds(message.ExpiresIn ?? 60);
                consentText.Text = message.Text;
                SetStatus("Il tuo tecnico richiede di avviare l'assistenza.", false);
                // Restores and activates the window before the dialog, and runs the consent prompt
                // without blocking message handling.
                WindowState = FormWindowState.Normal; Activate(); _ = AskConsentAsync(current);
                break;
            case "connected":
                // Refuses the session and disconnects when CustomerSessionPolicy rejects it for a
                // customer, or when an operator gets a laboratory session over a non-laboratory
                // endpoint.
                if ((!isOperator && !CustomerSessionPolicy.CanStart(LaboratoryProfile.Enabled, message.Laboratory, localSessionConsent)) || (isOperator && message.Laboratory && !current.IsLaboratoryEndpoint))
                {
                    _ = SendAsync(new Message("disconnect", SessionId: message.SessionId));
                    EndLocalSession("Sessione non autorizzata per questa versione del programma.");
                    break;
                }
                // A customer needs the update lease before the session opens. If it is taken, the
                // session is refused with a retry message.
                if (!isOperator && sessionUpdateLease == null)
                {
                    sessionUpdateLease = UpdateLease.TryAcquire(Compat.ProcessPath);
                    if (sessionUpdateLease == null)
                    {
                        _ = SendAsync(new Message("disconnect", SessionId: message.SessionId));
                        SetStatus("Aggiornamento in corso. Riprova tra pochi secondi.", false);
                        break;
                    }
                }
                sessionId = message.SessionId;
                laboratorySession = message.Laboratory;
                // Clears the consent deadline so the ticker does not close anything after
                // acceptance.
                consentExpiry = default;
                _ = OpenSessionAsync(current);
                break;
            case "assistance_started":
                // Applies only to the operator's current session and a start time that parses.
                // Negative elapsed values are clamped to zero.
                if (isOperator && message.SessionId == sessionId && DateTimeOffset.TryParse(message.StartedAt, out var startedAt))
                {
                    carriedSeconds = Math.Max(0, message.ElapsedSeconds ?? 0);
                    assistanceStarted?.TrySetResult(startedAt);
                }
                break;
            case "accounting_error":
                // Faults the pending start wait, so the code awaiting it receives the server's
                // text as an IOException.
                assistanceStarted?.TrySetException(new IOException(message.Text ?? "Registro assistenze non disponibile."));
                break;
            case "ended":
                EndLocalSession(message.Text ?? "Assistenza terminata.");
                break;
            case "error":
                requesting = false;
                SetStatus(message.Text ?? "Richiesta non riuscita.", false);
                assistanceStarted?.TrySetException(new IOException(message.Text ?? "Registro assistenze non disponibile."));
                break;
        }
        // Handlers above can replace or drop the connection, so the buttons are refreshed only if
        // it is unchanged.
        if (connection == current) UpdateActions(true);
    }

    /// <summary>
    /// Shows the modal consent dialog and sends the answer. After it closes the link or session may
    /// be gone, and in that case nothing is sent.
    /// </summary>
    async Task AskConsentAsync(LinkConnection current)
    {
        using var dialog = new ConsentDialog();
        consentDialog = dialog;
        var result = dialog.ShowDialog(this);
        // Clears the field only if it still refers to this dialog, since teardown may already have
        // cleared or replaced it.
        if (consentDialog == dialog) consentDialog = null;
        if (connection != current || sessionId == null) return;
        // Stored before sending because the later "connected" check needs the local consent.
        localSessionConsent = result == DialogResult.OK;
        await SendAsync(new Message("consent", null, null, sessionId, localSessionConsent));
    }

    /// <summary>
    /// Tells the server to disconnect when a session exists, without awaiting, then tears down
    /// locally at once.
    /// </summary>
    void CloseLink(string reason)
    {
        if (sessionId != null) _ = SendAsync(new Message("disconnect", SessionId: sessionId));
        EndLocalSession(reason);
    }

    /// <summary>
    /// Drops and disposes the current link before local teardown, so its events are already stale.
    /// Schedules a reconnect five seconds later and clears the operator's online list.
    /// </summary>
    void LoseConnection(string reason)
    {
        var current = connection;
        connection = null;
        registered = false;
        current?.Dispose();
        EndLocalSession(reason);
        SetReadiness(false);
        if (isOperator) ShowClients(Array.Empty<OnlineClient>());
        reconnectAt = DateTimeOffset.UtcNow.AddSeconds(5);
        UpdateActions(false);
    }

    /// <summary>
    /// Releases everything tied to the session: hotkey, desktop session, update lease, clipboard
    /// focus, start wait, viewer, banner and consent dialog. Each reference is cleared before its
    /// Close or Dispose, so callbacks from those see no session.
    /// </summary>
    void EndLocalSession(string reason)
    {
        // Closing windows inside this method can lead back here, so nested calls return
        // immediately. The flag is reset in finally.
        if (closingLink) return;
        closingLink = true;
        try
        {
            if (hotkeyRegistered)
            {
                UnregisterHotKey(Handle, 1);
                hotkeyRegistered = false;
            }
            var currentSession = session;
            session = null;
            currentSession?.Dispose();
            sessionUpdateLease?.Dispose();
            sessionUpdateLease = null;
            if (operatorSessionWindow)
            {
                operatorOwner?.clipboardFocus.Remove(this);
                // Freezes the duration before the stopwatch is reset, so the hub can still show
                // it.
                if (assistanceStart != null) lastSessionSeconds = carriedSeconds + (long)assistanceClock.Elapsed.TotalSeconds;
            }
            // Cancels any pending start wait, so code awaiting it ends rather than waiting
            // forever.
            assistanceStarted?.TrySetCanceled();
            assistanceStarted = null;
            assistanceStart = null;
            assistanceClock.Reset();
            var currentViewer = viewer;
            viewer = null;
            currentViewer?.Close();
            var currentBanner = banner;
            banner = null;
            currentBanner?.Close();
            var currentConsent = consentDialog;
            consentDialog = null;
            currentConsent?.Close();
            sessionId = null;
            requesting = false;
            consentExpiry = default;
            localSessionConsent = false;
            // A customer with a code gets its code note back, and everyone else gets a blank line.
            expiry.Text = !isOperator && code.Text.Length > 0 ? (temporaryCode ? "Codice temporaneo · aggiorna il programma cliente" : "Codice fisso di questo PC") : " ";
            consentPanel.Visible = false;
            SetStatus(reason, false);
            UpdateActions(connection != null);
            if (!Disposing && !IsDisposed) WindowState = FormWindowState.Normal;
            // Brings a session window back, in case it was hidden behind its viewer, unless the
            // form is shutting down.
            if (operatorSessionWindow && !finalClose && !closingForm && !Disposing) { ShowInTaskbar = true; Show(); }
        }
        finally { closingLink = false; }
    }

    /// <summary>
    /// Hotkey id 1, the id that EndLocalSession unregisters, ends the session. All messages still
    /// reach the base handler.
    /// </summary>
    protected override void WndProc(ref System.Windows.Forms.Message message)
    {
        if (message.Msg == 0x0312 && message.WParam.ToInt64() == 1) CloseLink("Assistenza interrotta con Ctrl + Alt + F12.");
        base.WndProc(ref message);
    }

    /// <summary>
    /// Starts the agent invisible, minimized with zero opacity and no taskbar button, so nothing
    /// flashes before Shown hides it to the tray.
    /// </summary>
    void InitializeLaboratoryTray()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Apri pannello laboratorio", null, (_, _) => ShowLaboratoryPanel());
        menu.Items.Add("Interrompi collegamento", null, (_, _) => CloseLink("Collegamento laboratorio terminato."));
        laboratoryTray = new NotifyIcon { Icon = BrandTheme.Icon, Text = "DalsaRio Laboratorio - servizio attivo", ContextMenuStrip = menu, Visible = true };
        laboratoryTray.DoubleClick += (_, _) => ShowLaboratoryPanel();
        ShowInTaskbar = false;
        WindowState = FormWindowState.Minimized;
        Opacity = 0;
        Shown += (_, _) => HideLaboratoryToTray();
        // Subscribes release to both FormClosed and Disposed. ReleaseLaboratoryTray ignores the
        // second call because it clears the field.
        FormClosed += (_, _) => ReleaseLaboratoryTray(menu);
        Disposed += (_, _) => ReleaseLaboratoryTray(menu);
    }

    internal bool LaboratoryTrayVisible => laboratoryTray?.Visible == true;

    /// <summary>
    /// Restores full opacity and the taskbar button before showing, undoing the hidden start.
    /// </summary>
    internal void ShowLaboratoryPanel()
    {
        Opacity = 1;
        ShowInTaskbar = true;
        WindowState = FormWindowState.Normal;
        Show();
        Activate();
    }

    void HideLaboratoryToTray()
    {
        Hide();
        ShowInTaskbar = false;
        // Opacity goes back to 1 while hidden, so later shows from any path are visible.
        Opacity = 1;
        if (laboratoryTray != null) laboratoryTray.Visible = true;
    }

    void ReleaseLaboratoryTray(ContextMenuStrip menu)
    {
        if (laboratoryTray == null) return;
        laboratoryTray.Visible = false;
        laboratoryTray.Dispose();
        laboratoryTray = null;
        menu.Dispose();
    }

    /// <summary>
    /// Runs this executable with the install or remove flag and waits for it off the UI thread.
    /// Without administrator rights it needs shell execute with "runas". A nonzero exit throws, and
    /// success closes the form.
    /// </summary>
    async Task ConfigureLaboratoryServiceAsync(bool enabled)
    {
        var administrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        var startInfo = new ProcessStartInfo(Compat.ProcessPath) { Arguments = enabled ? "--install-lab-service" : "--remove-lab-service", UseShellExecute = !administrator, WindowStyle = ProcessWindowStyle.Hidden };
        if (!administrator) startInfo.Verb = "runas";
        using var helper = Process.Start(startInfo) ?? throw new IOException("Impossibile avviare la configurazione del servizio.");
        await Task.Run(() => helper.WaitForExit());
        if (helper.ExitCode != 0) throw new IOException("Configurazione del servizio annullata o non riuscita.");
        Close();
    }

    void AddLaboratoryServiceControls(FlowLayoutPanel actions)
    {
        var serviceStatus = new CheckBox { Text = "Avvia automaticamente in sede anche dopo il riavvio", AutoSize = true, Checked = LaboratoryService.Installed, Margin = new Padding(0, 10, 0, 5) };
        actions.Controls.Add(serviceStatus);
        // The update button appears only when the service is installed and this window is not the
        // agent itself.
        if (LaboratoryService.Installed && !laboratoryServiceAgent)
        {
            var update = Button("Aggiorna servizio", true);
            actions.Controls.Add(update);
            update.Click += async (_, _) =>
            {
                update.Enabled = false;
                try { await ConfigureLaboratoryServiceAsync(true); }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException) { SetStatus(ex.Message, false); }
                finally { if (!IsDisposed) update.Enabled = true; }
            };
        }
        actions.Controls.Add(new Label { Text = LaboratoryProfile.Enabled ? "In sede: accesso automatico senza consenso, escluso dalla contabilita." : "Fuori sede: il servizio resta inattivo. Apri questa finestra per ricevere assistenza.", AutoSize = true, MaximumSize = new Size(610, 0), ForeColor = BrandTheme.Primary });
        // The Enabled guard matters because the catch block resets Checked, which raises
        // CheckedChanged again while the box is disabled. Without it the handler would re-enter
        // and run the configuration again.
        serviceStatus.CheckedChanged += async (_, _) =>
        {
            if (!serviceStatus.Enabled) return;
            serviceStatus.Enabled = false;
            try { await ConfigureLaboratoryServiceAsync(serviceStatus.Checked); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException) { SetStatus(ex.Message, false); serviceStatus.Checked = LaboratoryService.Installed; }
            finally { if (!IsDisposed) serviceStatus.Enabled = true; }
        };
    }

    /// <summary>
    /// The hub is the operator window without a target code.
    /// </summary>
    bool IsOperatorHub => isOperator && !operatorSessionWindow;

    /// <summary>
    /// Each row's Tag holds its session window, and double-click brings that window or its viewer
    /// forward.
    /// </summary>
    Control BuildSessionsView()
    {
        sessionsView.Columns.Add("Cliente / PC", 210);
        sessionsView.Columns.Add("Codice", 110);
        sessionsView.Columns.Add("Tipo", 110);
        sessionsView.Columns.Add("Stato", 150);
        sessionsView.Columns.Add("Durata", 95);
        sessionsView.DoubleClick += (_, _) => { if (sessionsView.SelectedItems.Count > 0) ((MainForm)sessionsView.SelectedItems[0].Tag!).PresentOperatorSession(); };
        return sessionsView;
    }

    /// <summary>
    /// Disposed windows are skipped, so a closing child is not reused.
    /// </summary>
    MainForm? FindOperatorSession(string target) => operatorSessions.FirstOrDefault(form => !form.IsDisposed && form.operatorTarget == target);

    void PresentOperatorSession()
    {
        // Shows the remote viewer when one exists, otherwise the session window.
        var form = (Form?)viewer ?? this;
        form.Show();
        form.WindowState = FormWindowState.Normal;
        form.Activate();
    }

    /// <summary>
    /// At most one window per target code. An existing idle, registered window is asked to request
    /// again instead.
    /// </summary>
    void OpenOperatorSession(string target, string customerName)
    {
        var existing = FindOperatorSession(target);
        if (existing != null) { existing.PresentOperatorSession(); if (existing.sessionId == null && existing.registered) _ = existing.RequestAssistanceAsync(); return; }
        // The child is an operator window with auto-connect and no laboratory roles, given the
        // target, customer name and this hub as owner.
        var child = new MainForm(true, true, false, false, target, customerName, this);
        operatorSessions.Add(child);
        // On close the child leaves clipboard focus and the session list, and the list refreshes
        // immediately.
        child.FormClosed += (_, _) => { clipboardFocus.Remove(child); operatorSessions.Remove(child); RefreshOperatorSessions(); };
        // Activating a child makes it the clipboard target.
        child.Activated += (_, _) => _ = clipboardFocus.SelectAsync(child);
        child.Show();
        RefreshOperatorSessions();
    }

    /// <summary>
    /// Rebuilds the hub's session list every tick from the children's fields and keeps the selected
    /// row.
    /// </summary>
    void RefreshOperatorSessions()
    {
        if (!IsOperatorHub || IsDisposed) return;
        var selected = sessionsView.SelectedItems.Count > 0 ? (MainForm)sessionsView.SelectedItems[0].Tag! : null;
        sessionsView.BeginUpdate();
        sessionsView.Items.Clear();
        foreach (var form in operatorSessions.Where(form => !form.IsDisposed))
        {
            // Running sessions show their live total, and ended ones show the frozen
            // lastSessionSeconds.
            var seconds = form.assistanceStart.HasValue ? form.carriedSeconds + (long)form.assistanceClock.Elapsed.TotalSeconds : form.lastSessionSeconds;
            // The state is checked in order: active session, pending session id, registered link,
            // and finally not connected.
            var state = form.session != null ? "In assistenza" : form.sessionId != null ? "In attesa / apertura" : form.registered ? "Pronta / conclusa" : "Non collegata";
            // Example: 185 s shows "3 min 05 s", and zero shows a dash.
            var item = new ListViewItem(new[] { form.assistanceClient, form.operatorTarget!, form.laboratorySession ? "Laboratorio" : "Cliente", state, seconds > 0 ? $"{seconds / 60} min {seconds % 60:00} s" : "—" }) { Tag = form };
            sessionsView.Items.Add(item);
            if (ReferenceEquals(selected, form)) item.Selected = true;
        }
        sessionsView.EndUpdate();
    }

    /// <summary>
    /// Closes every open child and waits until each raises FormClosed. Iterating over a copy is
    /// needed because children remove themselves from the list when they close.
    /// </summary>
    async Task CloseOperatorSessionsAsync()
    {
        var pending = new List<Task>();
        foreach (var form in operatorSessions.ToArray())
            if (!form.IsDisposed) { var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); form.FormClosed += (_, _) => done.TrySetResult(true); pending.Add(done.Task); form.Close(); }
        await Task.WhenAll(pending);
    }

    /// <summary>
    /// Registers the child with clipboard focus using a callback that switches sharing on the
    /// desktop session, then updates the viewer only if that session is still current.
    /// </summary>
    void RegisterOperatorClipboard(MainForm child, DesktopSession desktop)
        => clipboardFocus.Register(child, async enabled =>
        {
            await desktop.SetClipboardAsync(enabled).ConfigureAwait(false);
            // The await does not resume on the UI thread, so the viewer update is marshalled back
            // through the child's Ui.
            child.Ui(() => { if (child.session == desktop) child.viewer?.SetClipboardFocus(enabled); });
        });

    /// <summary>
    /// Windows without an owner hub have no focus to claim and complete at once.
    /// </summary>
    Task SelectOperatorClipboardAsync() => operatorOwner?.clipboardFocus.SelectAsync(this) ?? Task.CompletedTask;

    void SelectClipboardOnActivate(object sender, EventArgs e) => _ = SelectOperatorClipboardAsync();

    /// <summary>
    /// Shows a hidden session window in the taskbar again and restores it to normal size.
    /// </summary>
    void RestoreSessionWindow()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }
}

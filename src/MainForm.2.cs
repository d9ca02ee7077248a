using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using DalsaRio.Protocol;
using Message = DalsaRio.Protocol.Message;

namespace DalsaRio.Desktop
{
    public sealed class MainForm : Form
    {
        readonly bool isOperator;
        bool registered;
        bool connecting;
        bool requesting;
        readonly bool autoReconnect;
        DateTimeOffset reconnectAt;
        long carriedSeconds;
        DateTimeOffset consentExpiry;
        [DllImport("user32.dll", SetLastError=true)]
        static extern bool RegisterHotKey(IntPtr window,int id,uint modifiers,uint key);
        [DllImport("user32.dll", SetLastError=true)]
        static extern bool UnregisterHotKey(IntPtr window,int id);

        LinkConnection? connection;
        DesktopSession? session;
        RemoteViewer? viewer;
        SessionBanner? banner;
        ConsentDialog? consentDialog;
        OperatorIdentity? identity;
        string? sessionId;
        bool closingLink;
        bool hotkeyRegistered;
        DateTimeOffset? assistanceStart;
        DateTimeOffset nextHeartbeat;
        TaskCompletionSource<DateTimeOffset>? assistanceStarted;
        bool finalClose;

        readonly TextBox code = new()
        {
            Dock=DockStyle.Fill, Font=new Font("Consolas",30,FontStyle.Bold), MaxLength=11,
            BorderStyle=BorderStyle.FixedSingle, TextAlign=HorizontalAlignment.Center
        };
        readonly Label status = new() { Text="Collegamento non attivo", AutoSize=true, MaximumSize=new Size(590,0), Padding=new Padding(0,8,0,8) };
        readonly Label expiry = new() { AutoSize=true, ForeColor=Color.DimGray };
        readonly Button connect = Button("Avvia assistenza", true), request = Button("Collegati al cliente", true), stop = Button("Interrompi assistenza", false), copy = Button("Copia codice", false), sendClipboard = Button("Invia appunti", false);
        readonly Label consentText = new() { AutoSize=true, MaximumSize=new Size(560,0) };
        readonly TableLayoutPanel consentPanel = new() { AutoSize=true, Dock=DockStyle.Fill, BackColor=BrandTheme.Tint, Padding=new Padding(10), ColumnCount=1, Visible=false };
        readonly TextBox chat = new() { ReadOnly=true, Multiline=true, ScrollBars=ScrollBars.Vertical, Dock=DockStyle.Fill, BackColor=Color.White, BorderStyle=BorderStyle.FixedSingle };
        readonly TextBox chatText = new() { Dock=DockStyle.Fill, MaxLength=2000 };
        readonly Button chatSend = Button("Invia", false);
        readonly System.Windows.Forms.Timer ticker = new() { Interval=1000 };
        readonly Label readiness = new()
        {
            Text="●  Non pronto alla connessione", AutoSize=true, MaximumSize=new Size(185,0),
            ForeColor=Color.Firebrick, Font=new Font("Segoe UI",9,FontStyle.Bold), Margin=new Padding(8,14,0,0)
        };
        readonly ListView online = new()
        {
            View=View.Details, FullRowSelect=true, MultiSelect=false, HideSelection=false, Height=170, Dock=DockStyle.Fill,
            AccessibleName="Clienti con DalsaRio aperto"
        };
        OnlineClient[] onlineClients = Array.Empty<OnlineClient>();
        string assistanceClient = "";
        readonly System.Diagnostics.Stopwatch assistanceClock = new();
        Task closingTransport = Task.CompletedTask;

        public MainForm(bool isOperator,bool autoConnect=true)
        {
            this.isOperator=isOperator;
            autoReconnect=autoConnect;
            Text = isOperator ? "DalsaRio · Console operatore" : "DalsaRio · Assistenza clienti";
            Icon = BrandTheme.Icon;
            ClientSize = isOperator ? new Size(780,930) : new Size(700,800);
            MinimumSize = isOperator?new Size(740,820):new Size(680,680); StartPosition=FormStartPosition.CenterScreen;
            AutoScaleMode=AutoScaleMode.Dpi; Font=new Font("Segoe UI",10); BackColor=BrandTheme.Surface;
            code.ReadOnly=!isOperator;
            if(isOperator) connect.Text="Accedi alla console";
            var panel = new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(24), ColumnCount=1, RowCount=11 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            for(int i=0;i<11;i++)panel.RowStyles.Add(new RowStyle(i==8?SizeType.Percent:SizeType.AutoSize,i==8?100:0));
            // Logo and brand lockup.
            var brandRow=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=3,Margin=new Padding(0,0,0,16)};
            brandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,116));
            brandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            brandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,190));
            brandRow.Controls.Add(new BrandLogo(),0,0);
            brandRow.Controls.Add(new Label{Text=$"DalsaRio\n{(isOperator?"Console operatore":"Assistenza remota")}",Font=new Font("Segoe UI",17,FontStyle.Bold),ForeColor=BrandTheme.Primary,AutoSize=true,Margin=new Padding(0,12,0,0)},1,0);
            brandRow.Controls.Add(readiness,2,0);
            panel.Controls.Add(brandRow,0,0);
            panel.Controls.Add(new Label{Text=isOperator ? "Inserisci il codice comunicato dal cliente. Il collegamento richiede il suo consenso." : "Comunica il codice al tuo tecnico. Il tuo schermo sarà condiviso solo dopo la tua conferma.", AutoSize=true,MaximumSize=new Size(590,0)},0,1);
            panel.Controls.Add(status,0,2);
            panel.Controls.Add(new Label{Text=isOperator ? "Codice del cliente" : "Il tuo codice di assistenza",AutoSize=true},0,3);
            panel.Controls.Add(code,0,4);
            var actions = new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,Margin=new Padding(0,10,0,3)};
            actions.Controls.Add(connect);
            actions.Controls.Add(isOperator ? request : copy);
            actions.Controls.Add(stop);
            var about = new LinkLabel{Text="Informazioni",AutoSize=true,LinkColor=BrandTheme.Primary,ActiveLinkColor=BrandTheme.Hover,Margin=new Padding(0,8,12,8)};
            about.LinkClicked += (_,_) => { using var dialog=new AboutDialog(); dialog.ShowDialog(this); };
            actions.Controls.Add(about);
            if(!isOperator && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                var elevate=Button("Avvia come amministratore", true);
                elevate.Font=new Font(Font,FontStyle.Bold);
                elevate.Click += (_,_) => {
                    if(MessageBox.Show("Windows chiederà una conferma sul tuo computer. DalsaRio verrà riaperto come amministratore mantenendo il codice di questo PC. Continuare?","DalsaRio",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK) return;
                    try{
                        var startInfo=new ProcessStartInfo(Compat.ProcessPath){UseShellExecute=true,Verb="runas"};
                        using var relaunched=Process.Start(startInfo);
                        // The current instance closes only if the elevated copy actually started.
                        // A declined prompt raises Win32Exception, which is reported below.
                        if(relaunched!=null) Close();
                    }catch(System.ComponentModel.Win32Exception){SetStatus("Avvio come amministratore annullato o non disponibile.",false);}
                };
                actions.Controls.Add(elevate);
            }
            panel.Controls.Add(actions,0,5);
            var clientState = new TableLayoutPanel{AutoSize=true,ColumnCount=1,Dock=DockStyle.Fill};
            clientState.Controls.Add(expiry);
            consentPanel.Controls.Add(consentText);
            if(isOperator) actions.Controls.Add(sendClipboard); else consentPanel.Controls.Add(sendClipboard);
            clientState.Controls.Add(consentPanel);
            if(isOperator)
            {
                online.Columns.Add("Codice", 122);
                online.Columns.Add("Cliente / ragione sociale", 220);
                online.Columns.Add("Computer", 150);
                online.Columns.Add("Stato", 160);
                var clients=new TableLayoutPanel{AutoSize=true,ColumnCount=1,Dock=DockStyle.Fill,Margin=new Padding(0,12,0,6)};
                clients.Controls.Add(new Label{Text="Clienti online · doppio clic sul codice per richiedere assistenza",AutoSize=true,ForeColor=BrandTheme.Primary,Margin=new Padding(0,0,0,8)});
                clients.Controls.Add(online);
                clientState.Controls.Add(clients);
                online.DoubleClick += async (_,_) => {
                    // A double-click does nothing while a session is requested or active.
                    if(online.SelectedItems.Count==0 || sessionId != null) return;
                    var item=(OnlineClient)online.SelectedItems[0].Tag;
                    if(item.Busy){SetStatus("Il cliente è già impegnato in una richiesta o assistenza.",false);return;}
                    code.Text=item.Code;
                    await RequestAssistanceAsync();
                };
            }
            panel.Controls.Add(clientState,0,6);
            panel.Controls.Add(new Label{Text="Messaggi",AutoSize=true,Margin=new Padding(0,12,0,4)},0,7);
            panel.Controls.Add(chat,0,8);
            var entry=new TableLayoutPanel{AutoSize=true,ColumnCount=2,Dock=DockStyle.Fill};
            entry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            entry.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            entry.Controls.Add(chatText,0,0); entry.Controls.Add(chatSend,1,0);
            panel.Controls.Add(entry,0,9);
            panel.Controls.Add(new Label{Text="assistenza.example  ·  DalsaRio 1.7.0\nIl cliente può interrompere in qualsiasi momento. Ctrl + Alt + F12 interrompe la sessione.",AutoSize=true,MaximumSize=new Size(590,0),ForeColor=Color.DimGray,Margin=new Padding(0,12,0,0)},0,10);
            Controls.Add(panel);
            connect.Click += async (_,_) => await ConnectAsync();
            request.Click += async (_,_) => await RequestAssistanceAsync();
            copy.Click += (_,_) => { if(code.Text.Length>0) try{Clipboard.SetText(code.Text);}catch(ExternalException){SetStatus("Non è stato possibile copiare il codice. Puoi comunicarlo a voce.",false);} };
            stop.Click += (_,_) => CloseLink("Assistenza terminata.");
            sendClipboard.Click += async (_,_) => {
                // The session is captured so that a send finishing after the session changed does
                // not report or re-enable on a different session.
                var current=session; if(current==null)return; sendClipboard.Enabled=false;
                try{await current.SendClipboardAsync();}catch(Exception ex) when(ex is System.IO.IOException||ex is OperationCanceledException||ex is ExternalException||ex is UnauthorizedAccessException||ex is ArgumentException){if(session==current)SetStatus(ex is OperationCanceledException?"Copia appunti annullata.":ex.Message,false);}
                finally{if(session==current)sendClipboard.Enabled=true;}
            };
            chatSend.Click += async (_,_) => await SendChatAsync();
            chatText.KeyDown += async (_,e) => { if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;await SendChatAsync();} };
            ticker.Tick += async (_,_) =>
            {
                SetReadiness(registered && connection?.IsHealthy==true);
                // Reconnection is retried from the timer once reconnectAt passes. LoseConnection
                // sets it 5 seconds ahead, and a failed operator sign-in sets MaxValue so retries
                // stop until Connect is pressed.
                if(autoReconnect && !finalClose && connection == null && !connecting && DateTimeOffset.UtcNow>=reconnectAt) await ConnectAsync();
                if(isOperator && assistanceStart is DateTimeOffset started && session!=null)
                {
                    // Time from earlier interrupted parts of the same assistance (carriedSeconds)
                    // is added to the local stopwatch. For example, 300 carried seconds plus 65
                    // elapsed shows "6 min 05 s".
                    var elapsed=TimeSpan.FromSeconds(carriedSeconds)+assistanceClock.Elapsed;
                    consentText.Text=$"Cliente: {assistanceClient}\nInizio: {started.ToLocalTime():dd/MM/yyyy HH:mm:ss} · Durata: {(int)elapsed.TotalMinutes} min {elapsed.Seconds:00} s";
                    if(DateTimeOffset.UtcNow>=nextHeartbeat)
                    {
                        // A heartbeat goes out at most every 10 seconds, and only while an
                        // operator session is active. The next time is set before the await, so
                        // ticks during a slow send do not send duplicates.
                        nextHeartbeat=DateTimeOffset.UtcNow.AddSeconds(10);
                        await SendAsync(new Message("assistance_heartbeat",SessionId:sessionId));
                    }
                }
                // A default consentExpiry means no request is pending. Closing the dialog lets
                // AskConsentAsync send a refusal, because the result is then not OK.
                if(consentDialog!=null && consentExpiry!=default && DateTimeOffset.UtcNow>=consentExpiry)
                {
                    consentDialog.Close(); SetStatus("Tempo per accettare la richiesta scaduto.",false);
                }
            };
            ticker.Start();
            Shown += async (_, _) => {
                if(isOperator) try{identity=PortableOperatorIdentity.Current;}catch(Exception ex) when (ex is System.IO.IOException || ex is InvalidOperationException || ex is System.Security.Cryptography.CryptographicException){}
                if(autoConnect) await ConnectAsync();
            };
            FormClosing += async (_, e) =>
            {
                if(finalClose) return;
                e.Cancel=true; ticker.Stop(); EndLocalSession("Programma chiuso.");
                // Closing is cancelled once so the transport can close gracefully; finalClose then
                // lets the second Close pass straight through. closingTransport is awaited even
                // when no connection exists, so a close already in flight still finishes first.
                var closing=connection; connection=null; if(closing!=null)closingTransport=closing.CloseGracefullyAsync(); await closingTransport;
                finalClose=true; Close();
            };
            UpdateActions(false);
        }

        static Button Button(string label, bool primary)
        {
            var button=new Button{ Text=label, AutoSize=true, Padding=new Padding(8,6,8,6), Margin=new Padding(0,0,8,5)};
            BrandTheme.StyleButton(button, primary);
            return button;
        }

        void Ui(Action action)
        {
            // Callbacks arrive from background threads and are marshalled with BeginInvoke. They
            // are dropped once the form has no handle or is being disposed, which can happen
            // during shutdown.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }
        void SetStatus(string value,bool connected=false)
        {
            status.Text=value; status.Visible=value.Length>0; status.ForeColor=connected?BrandTheme.Primary:BrandTheme.Ink;
        }
        void SetReadiness(bool ready)
        {
            readiness.Text=ready?"●  Pronto alla connessione":"●  Non pronto alla connessione";
            readiness.ForeColor=ready?Color.FromArgb(22,128,65):Color.Firebrick;
        }

        async Task RequestAssistanceAsync()
        {
            if(requesting || !registered || connection?.IsHealthy!=true || sessionId!=null) return;
            // Only digits are kept, so "123 456 789" and "123-456-789" both become nine digits.
            // Anything other than nine digits is rejected.
            var normalized=new string(code.Text.Where(character=>character>='0' && character<='9').ToArray());
            if(normalized.Length!=9)
            {
                SetStatus("Inserisci le nove cifre del codice del cliente.",false);
                return;
            }
            var selected=onlineClients.FirstOrDefault(item=>item.Code==normalized);
            // An unlisted code is still allowed. Only a code listed as busy is refused here.
            if(selected?.Busy==true){SetStatus("Il cliente è già impegnato in una richiesta o assistenza.",false);return;}
            assistanceClient=selected?.ClientName ?? "";
            // Without a known customer name, the operator must enter one; cancelling the dialog
            // sends nothing.
            if(string.IsNullOrWhiteSpace(assistanceClient))
            {
                using var details=new AssistanceDetailsDialog();
                if(details.ShowDialog(this)!=DialogResult.OK) return;
                assistanceClient=details.ClientName;
            }
            // requesting blocks double requests until "pending" or "error" arrives.
            requesting=true; request.Enabled=false;
            await SendAsync(new Message("request",normalized,ClientName:assistanceClient));
        }
        void ShowClients(OnlineClient[] clients)
        {
            onlineClients=clients;
            // The selection is kept by code, not by row, because every update rebuilds all rows.
            var selectedCode=online.SelectedItems.Count>0?((OnlineClient)online.SelectedItems[0].Tag).Code:null;
            online.BeginUpdate(); online.Items.Clear();
            foreach(var item in clients)
            {
                // Busy takes precedence over resumable. Resumable time is shown in whole minutes,
                // for example 150 seconds shows "2 min".
                var row=new ListViewItem(new[]{item.Code,string.IsNullOrWhiteSpace(item.ClientName)?"Da associare":item.ClientName,item.ComputerName,item.Busy?"In assistenza / richiesta":item.Resumable?$"Da riprendere · {item.Seconds/60} min":"Disponibile"}){Tag=item};
                online.Items.Add(row);
                if(item.Code==selectedCode) row.Selected=true;
            }
            online.EndUpdate();
        }

        void AppendChat(string sender,string value)
        {
            // The chat is wiped once it exceeds 40000 characters, which keeps the text box
            // bounded.
            if(chat.TextLength>40000) chat.Clear();
            chat.AppendText($"{DateTime.Now:HH:mm} · {sender}: {value}{Environment.NewLine}");
        }

        void UpdateActions(bool connected)
        {
            connect.Enabled=!connected; connect.Visible=!connected;
            request.Enabled=connected&&registered&&sessionId==null && !requesting;
            copy.Enabled=code.Text.Length>0;
            stop.Enabled=connected&&sessionId!=null;
            chatSend.Enabled=session!=null; chatText.Enabled=session!=null;
            sendClipboard.Enabled=session!=null;
            // The operator cannot edit the code while a session id exists.
            if(isOperator) code.ReadOnly=sessionId!=null;
        }

        async Task SendChatAsync()
        {
            var current=session; if(current==null || string.IsNullOrWhiteSpace(chatText.Text)) return;
            string value=chatText.Text;
            await SessionActionAsync(()=>current.SendChatAsync(value));
            // The message is echoed and the box cleared only if the session survived the send. A
            // failed send ends the session via SessionActionAsync.
            if(session==current){AppendChat("Tu",value);chatText.Clear();}
        }

        async Task ConnectAsync()
        {
            if(connecting || connection!=null || finalClose)
                return;
            connecting=true;
            connect.Enabled=false;
            try
            {
                if(isOperator)
                    identity = PortableOperatorIdentity.Current ?? throw new InvalidOperationException("Accesso operatore richiesto.");
            }
            catch(Exception ex) when (ex is System.IO.IOException || ex is InvalidOperationException || ex is System.Security.Cryptography.CryptographicException)
            {
                SetStatus("Accesso operatore richiesto. Riapri il programma e inserisci la password.",false);
                connect.Enabled=true;
                connecting=false;
                // A failed operator sign-in stops automatic retries; only the Connect button tries
                // again.
                reconnectAt=DateTimeOffset.MaxValue;
                return;
            }
            var current=new LinkConnection();
            // connection is null here because of the guard above, so this Dispose has no effect on
            // the current path.
            connection?.Dispose();
            connection=current;
            // Events from a replaced connection are dropped: handlers run on the UI thread and
            // only act while this instance is still the current connection, so a late Closed from
            // an old link cannot tear down a newer one.
            current.Received += message => Ui(() => { if(connection==current) OnMessage(current,message); });
            current.Closed += reason => Ui(() => { if(connection==current) LoseConnection(reason); });
            SetStatus("Collegamento al server MELVOLIX…");
            try
            {
                await current.ConnectAsync("wss://assistenza.example",isOperator,identity?.Token ?? "",true);
                if(connection==current)UpdateActions(true);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is System.Security.SecurityException || ex is ArgumentException || ex is System.Net.WebSockets.WebSocketException || ex is OperationCanceledException || ex is System.Net.Http.HttpRequestException)
            {
                // A failure reported after the attempt was replaced is ignored.
                if(connection==current)LoseConnection("Server non raggiungibile o identità non verificata. Nuovo tentativo automatico…");
            }
            finally {connecting=false;}
        }
        async Task SendAsync(Message message)
        {
            // The connection is captured so a failure is blamed only on the link that was used.
            var current=connection; if(current==null) return;
            try{await current.SendAsync(message);}
            catch(Exception ex) when(ex is System.Net.WebSockets.WebSocketException||ex is OperationCanceledException||ex is ObjectDisposedException||ex is InvalidOperationException)
            {if(connection==current)LoseConnection("Linea interrotta. Riconnessione automatica…");}
        }
        async Task SessionActionAsync(Func<Task> action)
        {
            try{await action();}
            catch(Exception ex) when(ex is System.IO.IOException||ex is OperationCanceledException||ex is ObjectDisposedException||ex is System.Security.Authentication.AuthenticationException)
            {if(session!=null)LoseConnection("La connessione protetta è stata interrotta. Conteggio sospeso.");}
        }

        async Task OpenSessionAsync(LinkConnection current)
        {
            var openingId=sessionId;
            SetStatus("Verifica dell'identità del tecnico e apertura del collegamento protetto…");
            try
            {
                // Only the operator presents a certificate. The customer side passes null and
                // verifies the operator.
                using var certificate=isOperator ? identity!.LoadCertificate() : null;
                var secure=await SecureChannel.OpenAsync(current.Tunnel ?? throw new System.IO.IOException("Sessione assente."),isOperator,certificate,"5A7001620EEC97223B3EEE3E71F3DBE80AF3D75BEA358F299866DF277758DDF0",current.Cancellation);
                // The await may outlive the session it started for. If the link or the session id
                // changed meanwhile, the new channel is disposed and nothing is shown.
                if(connection!=current || sessionId!=openingId){secure.Dispose();return;}
                if(isOperator)
                {
                    // RunContinuationsAsynchronously keeps the message handler that completes this
                    // source from running the rest of the session setup inline.
                    var accountingReady=new TaskCompletionSource<DateTimeOffset>(TaskCreationOptions.RunContinuationsAsynchronously);
                    assistanceStarted=accountingReady;
                    // Send the verified tunnel acknowledgement through the WebSocket.
                    await current.SendAsync(new Message("session_started",SessionId:openingId));
                    using var accountingTimeout=CancellationTokenSource.CreateLinkedTokenSource(current.Cancellation);
                    // The operator waits at most 10 seconds for the server to confirm the
                    // accounting start. On timeout, fault or cancel, the channel is disposed and
                    // the catch below reports the failure.
                    accountingTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                    DateTimeOffset started;
                    try{started=await Compat.WaitAsync(accountingReady.Task,accountingTimeout.Token);}
                    catch{secure.Dispose();throw;}
                    // Checked again because the session can end or the link can drop while waiting
                    // for the start confirmation.
                    if(connection!=current || sessionId!=openingId){secure.Dispose();return;}
                    assistanceStart=started;
                    assistanceClock.Restart();
                    nextHeartbeat=DateTimeOffset.UtcNow.AddSeconds(10);
                }
                // The session is published before its handlers are attached and started. Every
                // handler checks session==desktop so events from a disposed session are ignored.
                var desktop=new DesktopSession(secure,isOperator,true,new WindowsClipboard(),true,null);
                session=desktop;
                if(isOperator)
                {
                    var window=new RemoteViewer(command=>SessionActionAsync(()=>desktop.SendInputAsync(command)),desktop.PreparePasteAsync);
                    viewer=window;
                    window.LocalInputBlockRequested += value=>SessionActionAsync(()=>desktop.SetLocalInputBlockedAsync(value));
                    desktop.InputBlockChanged += (blocked,available,error)=>Ui(()=>{if(session==desktop)window.SetLocalInputBlock(blocked,available,error);});
                    window.StopRequested += ()=>{if(viewer==window)CloseLink("Assistenza terminata.");};
                    desktop.FrameReceived += window.Present;
                    desktop.MonitorsReceived += monitors=>Ui(()=>{if(session==desktop)window.SetMonitors(monitors);});
                    // The operator's viewer is told when the customer changes the input
                    // permission.
                    desktop.PermissionChanged += allowed=>Ui(()=>{if(session==desktop)window.SetPermission(allowed);});
                    window.Show();
                    consentText.Text="Cliente: "+assistanceClient+"\nAssistenza in corso · conteggio automatico attivo";
                    consentPanel.Visible=true;
                }
                else
                {
                    consentText.Text="Assistenza attiva: schermo, mouse, tastiera e copia/incolla.\nPuoi interrompere il collegamento in qualsiasi momento.";
                    consentPanel.Visible=true;
                    banner=new SessionBanner();
                    var currentBanner=banner;
                    currentBanner.StopRequested += ()=>{if(banner==currentBanner)CloseLink("Assistenza terminata dal cliente.");};
                    currentBanner.Show();
                    desktop.InputBlockChanged += (blocked,_,error)=>Ui(()=>{if(banner==currentBanner)currentBanner.SetInputBlocked(blocked);});
                    // The hotkey is registered with id 1, which WndProc matches. 0x4003 combines
                    // Ctrl, Alt and no-repeat for F12. If registration fails, the banner tells the
                    // customer to use its stop button instead.
                    hotkeyRegistered=RegisterHotKey(Handle,1,0x4003,(uint)Keys.F12);
                    if(!hotkeyRegistered) currentBanner.Text="DalsaRio · usa INTERROMPI per terminare";
                }
                desktop.ChatReceived += value=>Ui(()=>{if(session==desktop)AppendChat(isOperator?"Cliente":"Tecnico",value);});
                desktop.Status += value=>Ui(()=>{if(session==desktop){SetStatus(value);viewer?.SetStatus(value);}});
                desktop.DiagnosticFailure+=ex=>ConnectionDiagnostics.Write("desktop.session.failed",ex);
                desktop.Failed+=()=>Ui(()=>{if(session==desktop)LoseConnection("Linea interrotta. Richiedi nuovamente assistenza per riprendere il conteggio.");});
                SetStatus("Assistenza attiva · collegamento cifrato da un computer all'altro",true);
                UpdateActions(true);
                desktop.Start();
            }
            catch(Exception ex) when(ex is System.IO.IOException||ex is System.Security.Authentication.AuthenticationException||ex is OperationCanceledException||ex is System.Security.Cryptography.CryptographicException||ex is ObjectDisposedException)
            {if(connection==current&&sessionId==openingId)LoseConnection(isOperator?"Impossibile avviare l'assistenza o registrarla sul server. Verifica che il server sia aggiornato.":"Impossibile verificare il tecnico o aprire la sessione protetta.");}
        }

        void OnMessage(LinkConnection current,Message message)
        {
            switch(message.Type)
            {
                case "registered":
                    // Only a nine-digit code is shown, grouped 3+3+3, for example "123456789"
                    // becomes "123 456 789". Any other value leaves the box empty. MaxLength 11 on
                    // the box fits the two spaces.
                    var assigned=message.Code; code.Text=assigned is {Length:9}?assigned.Substring(0,3)+" "+assigned.Substring(3,3)+" "+assigned.Substring(6,3):""; registered=true;
                    // A missing ExpiresIn means the code is fixed for this PC. Any value marks a
                    // temporary code.
                    SetReadiness(current.IsHealthy); expiry.Text=message.ExpiresIn==null?"Codice fisso di questo PC":"Codice temporaneo · aggiorna il programma cliente";
                    SetStatus("");
                    break;
                case "ready": registered=true; SetReadiness(current.IsHealthy); SetStatus("Console abilitata. Scegli un cliente online o inserisci il codice.",true); break;
                case "clients": if(isOperator) ShowClients(message.Clients ?? Array.Empty<OnlineClient>()); break;
                case "pong": SetReadiness(registered && current.IsHealthy); break;
                // The server's pending reply clears requesting, which re-enables the request path
                // once the session ends.
                case "pending": requesting=false;sessionId=message.SessionId; SetStatus("Richiesta inviata. Attendo il consenso del cliente…"); break;
                case "consent_required":
                    // The server may omit the expiry, and 60 seconds is then assumed.
                    sessionId=message.SessionId; expiry.Text=" "; consentExpiry=DateTimeOffset.UtcNow.AddSeconds(message.ExpiresIn ?? 60); consentText.Text=message.Text; SetStatus("Il tuo tecnico richiede di avviare l'assistenza.");
                    WindowState=FormWindowState.Normal; Activate(); _=AskConsentAsync(current); break;
                case "connected": sessionId=message.SessionId;consentExpiry=default;_=OpenSessionAsync(current);break;
                case "assistance_started":
                    // A start confirmation counts only for the operator and only for the session
                    // being opened. An unparsable StartedAt is ignored, so the wait runs into its
                    // timeout.
                    if(!isOperator || message.SessionId!=sessionId || !DateTimeOffset.TryParse(message.StartedAt, out var started))break;
                    // A negative carried time from the server is clamped to zero.
                    carriedSeconds=Math.Max(0,message.ElapsedSeconds ?? 0);
                    assistanceStarted?.TrySetResult(started);
                    break;
                case "accounting_error":
                    assistanceStarted?.TrySetException(new System.IO.IOException(message.Text ?? "Registro assistenze non disponibile."));
                    break;
                case "ended": EndLocalSession(message.Text ?? "Assistenza terminata.");break;
                // A general error also fails a pending accounting start, so the operator does not
                // wait for the timeout.
                case "error": requesting=false; SetStatus(message.Text ?? "Richiesta non riuscita.",false);
                    assistanceStarted?.TrySetException(new System.IO.IOException(message.Text ?? "Registro assistenze non disponibile."));
                    break;
            }
            // Buttons are refreshed after every message because most messages change registered,
            // sessionId or requesting.
            if(connection==current)UpdateActions(true);
        }

        async Task AskConsentAsync(LinkConnection current)
        {
            var dialog = new ConsentDialog();
            try
            {
                consentDialog=dialog;
                var answer=dialog.ShowDialog(this);
                // The field is cleared only if it still points to this dialog, so a newer
                // request's dialog is not lost.
                if(consentDialog==dialog) consentDialog=null;
                // The dialog is modal and can stay open long. If the link was replaced or the
                // session ended meanwhile, no answer is sent.
                if(connection!=current || sessionId==null)return;
                await SendAsync(new Message("consent",SessionId:sessionId,Allowed:answer==DialogResult.OK));
            }
            finally{dialog?.Dispose();}
        }
        void CloseLink(string reason)
        {
            if(sessionId!=null)_=SendAsync(new Message("disconnect",SessionId:sessionId));
            EndLocalSession(reason);
        }
        void LoseConnection(string reason)
        {
            var wasConnected=connection;
            // The field is cleared before Dispose, so the Closed event this may raise fails the
            // connection==current check.
            connection=null; registered=false;wasConnected?.Dispose();
            EndLocalSession(reason);SetReadiness(false);
            // The online list is emptied because it is only valid while connected. It is refilled
            // by the next "clients" message.
            if(isOperator)ShowClients(Array.Empty<OnlineClient>());
            // This sets a 5-second delay before the timer tries to reconnect.
            reconnectAt=DateTimeOffset.UtcNow.AddSeconds(5); UpdateActions(false);
        }
        void EndLocalSession(string reason)
        {
            // This guard stops re-entry: closing the viewer, banner or consent dialog can raise
            // handlers that call back into CloseLink or EndLocalSession.
            if(closingLink)return; closingLink=true;
            try
            {
                if(hotkeyRegistered){UnregisterHotKey(Handle,1);hotkeyRegistered=false;}
                // Each field is cleared before its object is disposed or closed. Callbacks that
                // compare against session, viewer or banner then see the session as already gone
                // and do nothing.
                var wasSession=session;session=null;wasSession?.Dispose();
                // Cancelling the start source makes an operator still waiting in OpenSessionAsync
                // give up at once instead of waiting for the 10-second timeout.
                assistanceStarted?.TrySetCanceled();assistanceStarted=null;assistanceStart=null;assistanceClock.Reset();
                var wasViewer=viewer;viewer=null;wasViewer?.Close();
                var wasBanner=banner;banner=null;wasBanner?.Close();
                var wasConsent=consentDialog;consentDialog=null;wasConsent?.Close();
                sessionId=null;requesting=false;consentExpiry=default;
                expiry.Text=isOperator||code.Text.Length==0?" ":"Codice fisso di questo PC";
                consentPanel.Visible=false;SetStatus(reason); UpdateActions(connection!=null);
                if(!Disposing&&!IsDisposed)WindowState=FormWindowState.Normal;
            }
            finally{closingLink=false;}
        }
        protected override void WndProc(ref System.Windows.Forms.Message message)
        {
            // 0x0312 is WM_HOTKEY. WParam 1 is the id registered when the customer's session
            // opened.
            if(message.Msg==0x0312 && message.WParam.ToInt64()==1) CloseLink("Assistenza interrotta con Ctrl + Alt + F12.");
            base.WndProc(ref message);
        }
    }
}

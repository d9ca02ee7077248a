/*
 * Connects this form to the relay server and then builds an encrypted desktop-sharing session over
 * that link, in the operator or the client role. ConnectAsync creates a LinkConnection whose
 * Received and Closed events are sent to the UI thread and dropped once the connection field holds
 * another object. OpenSessionAsync takes such a connection, opens a SecureChannel over its tunnel,
 * and for an operator sends session_started and waits for a start time before any viewer appears.
 * Shared fields (connection, sessionId, session, viewer, banner) are compared against captured
 * values in every handler, so callbacks from a replaced link or session do nothing.
 */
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
    public sealed partial class MainForm : Form
    {
        async Task ConnectAsync()
        {
            // Re-entry guard: a second call while a connect is pending, while a link exists, or
            // after finalClose returns at once.
            if(connecting || connection!=null || finalClose)
                return;
            // Set before the first await, so a call arriving during the await is rejected by the
            // guard above.
            connecting=true;
            connect.Enabled=false;
            try
            {
                if(isOperator)
                    identity = PortableOperatorIdentity.Current ?? throw new InvalidOperationException("Accesso operatore richiesto.");
            }
            catch(Exception ex) when (ex is System.IO.IOException || ex is InvalidOperationException || ex is System.Security.Cryptography.CryptographicException)
            {
                // This return is outside the later try/finally, so the button and the connecting
                // flag must be restored here by hand.
                SetStatus("Accesso operatore richiesto. Riapri il programma e inserisci la password.",false);
                connect.Enabled=true;
                connecting=false;
                reconnectAt=DateTimeOffset.MaxValue;
                return;
            }
            var current=new LinkConnection();
            connection?.Dispose();
            connection=current;
            // Both handlers capture current; comparing it with the field drops events from a
            // connection that was later replaced.
            current.Received += message => Ui(() => { if(connection==current) OnMessage(current,message); });
            current.Closed += reason => Ui(() => { if(connection==current) LoseConnection(reason); });
            SetStatus("Collegamento al server MELVOLIX…");
            try
            {
                // Without an identity, as in the client role, an empty token is sent.
                await current.ConnectAsync(LaboratoryProfile.Enabled ? "wss://10.0.0.33:5444" : "wss://support.example",isOperator,identity?.Token ?? "",true);
                // LoseConnection may already have replaced the link during the await, so actions
                // are enabled only for the same connection.
                if(connection==current)UpdateActions(true);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is System.Security.SecurityException || ex is ArgumentException || ex is System.Net.WebSockets.WebSocketException || ex is OperationCanceledException || ex is System.Net.Http.HttpRequestException)
            {
                // Only the listed exception types are reported and retried; any other propagates,
                // while the finally still clears connecting.
                if(connection==current)LoseConnection("Server non raggiungibile o identità non verificata. Nuovo tentativo automatico…");
            }
            finally {connecting=false;}
        }
        async Task OpenSessionAsync(LinkConnection current)
        {
            // Snapshot of the session id; after each await, a changed id or connection abandons
            // the open and disposes the channel, since nothing else holds it.
            var openingId=sessionId;
            SetStatus("Verifica dell'identità del tecnico e apertura del collegamento protetto…");
            try
            {
                // The certificate is needed only to open the channel and is disposed when the try
                // block ends; the client passes null.
                using var certificate=isOperator ? identity!.LoadCertificate() : null;
                // A missing tunnel raises IOException, which the catch below turns into a
                // lost-connection message.
                var secure=await SecureChannel.OpenAsync(current.Tunnel ?? throw new System.IO.IOException("Sessione assente."),isOperator,certificate,ServiceTrust.OperatorCertificateHash,current.Cancellation);
                if(connection!=current || sessionId!=openingId){secure.Dispose();return;}
                if(isOperator)
                {
                    // With RunContinuationsAsynchronously, the code that completes
                    // assistanceStarted does not run the rest of this method inline.
                    var accountingReady=new TaskCompletionSource<DateTimeOffset>(TaskCreationOptions.RunContinuationsAsynchronously);
                    assistanceStarted=accountingReady;
                    // Send the verified tunnel acknowledgement through the WebSocket.
                    await current.SendAsync(new Message("session_started",SessionId:openingId));
                    // The wait ends when the link is cancelled or after 10 seconds; either throws
                    // OperationCanceledException, the channel is disposed and the catch below
                    // reports it.
                    using var accountingTimeout=CancellationTokenSource.CreateLinkedTokenSource(current.Cancellation);
                    accountingTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                    DateTimeOffset started;
                    try{started=await Compat.WaitAsync(accountingReady.Task,accountingTimeout.Token);}
                    catch{secure.Dispose();throw;}
                    if(connection!=current || sessionId!=openingId){secure.Dispose();return;}
                    assistanceStart=started;
                    assistanceClock.Restart();
                    // The first heartbeat is due 10 seconds after the server-supplied start time
                    // is accepted.
                    nextHeartbeat=DateTimeOffset.UtcNow.AddSeconds(10);
                }
                var desktop=new DesktopSession(secure,isOperator,true,new WindowsClipboard(),true,null);
                // Assigned before the handlers are attached, so their session==desktop checks
                // match this session.
                session=desktop;
                if(isOperator)
                {
                    // Viewer input and paste preparation go straight to this DesktopSession
                    // instance.
                    var window=new RemoteViewer(command=>SessionActionAsync(()=>desktop.SendInputAsync(command)),desktop.PreparePasteAsync);
                    viewer=window;
                    // This window shares the clipboard through its owner hub while it or its viewer is active.
                    operatorOwner?.RegisterOperatorClipboard(this,desktop);
                    window.Activated += SelectClipboardOnActivate;
                    // Started without awaiting; the result is discarded.
                    _ = SelectOperatorClipboardAsync();
                    window.LocalInputBlockRequested += value=>SessionActionAsync(()=>desktop.SetLocalInputBlockedAsync(value));
                    desktop.InputBlockChanged += (blocked,available,error)=>Ui(()=>{if(session==desktop)window.SetLocalInputBlock(blocked,available,error);});
                    window.StopRequested += ()=>{if(viewer==window)CloseLink("Assistenza terminata.");};
                    desktop.FrameReceived += window.Present;
                    desktop.MonitorsReceived += monitors=>Ui(()=>{if(session==desktop)window.SetMonitors(monitors);});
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
                    // If the hotkey cannot be registered, the banner title points the client to
                    // the stop button instead.
                    hotkeyRegistered=RegisterHotKey(Handle,1,0x4003,(uint)Keys.F12);
                    if(!hotkeyRegistered) currentBanner.Text="DalsaRio · usa INTERROMPI per terminare";
                }
                // The label names the other party: an operator sees client messages and the client
                // sees technician ones.
                desktop.ChatReceived += value=>Ui(()=>{if(session==desktop)AppendChat(isOperator?"Cliente":"Tecnico",value);});
                desktop.Status += value=>Ui(()=>{if(session==desktop){SetStatus(value);viewer?.SetStatus(value);}});
                desktop.DiagnosticFailure+=ex=>ConnectionDiagnostics.Write("desktop.session.failed",ex);
                desktop.Failed+=()=>Ui(()=>{if(session==desktop)LoseConnection("Linea interrotta. Richiedi nuovamente assistenza per riprendere il conteggio.");});
                SetStatus("Assistenza attiva · collegamento cifrato da un computer all'altro",true);
                UpdateActions(true);
                // Started last, once every handler is attached, so no event it raises finds a
                // handler missing.
                desktop.Start();
            }
            catch(Exception ex) when(ex is System.IO.IOException||ex is System.Security.Authentication.AuthenticationException||ex is OperationCanceledException||ex is System.Security.Cryptography.CryptographicException||ex is ObjectDisposedException)
            {if(connection==current&&sessionId==openingId)LoseConnection(isOperator?"Impossibile avviare l'assistenza o registrarla sul server. Verifica che il server sia aggiornato.":"Impossibile verificare il tecnico o aprire la sessione protetta.");}
        }
    }
}

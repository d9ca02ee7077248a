/*
 * Maintains one WebSocket link to the support server. ConnectAsync validates the address, applies
 * the laboratory network rules, certificate checks and identity headers, connects, then starts a
 * receive loop and a heartbeat loop. Text frames become Received events, and binary frames go to
 * the current RelayStream, which is created on connected and dropped on ended. One semaphore
 * serialises all sends, and every path ends in a single Closed notification and an idempotent
 * Dispose.
 */
using DalsaRio.Protocol;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaRio.Desktop;
public sealed class LinkConnection : IDisposable
{
    readonly ClientWebSocket socket = new();
    readonly CancellationTokenSource lifetime = new();
    readonly SemaphoreSlim sendLock = new(1);
    /// <summary>
    /// Stopwatch timestamp of the last pong, accessed through Interlocked because the receive loop
    /// writes it while the heartbeat reads it through IsHealthy.
    /// </summary>
    long lastPong;
    int disposed;
    /// <summary>
    /// Healthy means not disposed and a pong within 20 seconds' worth of Stopwatch ticks. With
    /// pings every 5 seconds, about four unanswered pings pass before the heartbeat aborts the
    /// socket.
    /// </summary>
    public bool IsHealthy { get => !lifetime.IsCancellationRequested && Stopwatch.GetTimestamp() - Interlocked.Read(ref lastPong) < Stopwatch.Frequency * 20; }
    public event Action<Message>? Received;
    public event Action<string>? Closed;
    public RelayStream? Tunnel { get; private set; }
    public CancellationToken Cancellation => lifetime.Token;
    public bool IsLaboratoryEndpoint { get; private set; }
    internal string? DiagnosticDeviceKey { get; set; }

    public async Task ConnectAsync(string address, bool isOperator, string token, bool identifyDevice = true)
    {
        // Accepts only wss on one of the two known host and port pairs, with no user info, query
        // or fragment, and with the root path so the ws/ paths below resolve directly under the
        // root.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != "wss" || ((uri.Host != "support.example" || uri.Port != 443) && (uri.Host != "10.0.0.33" || uri.Port != 5444) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath != "/")) throw new ArgumentException("Il server configurato deve essere wss://support.example.");
        IsLaboratoryEndpoint = uri.Host == "10.0.0.33";
        // Nagle is turned off for the https service point of the same host and port, so small
        // frames such as pings are sent without waiting to be coalesced.
        ServicePointManager.FindServicePoint(new UriBuilder(uri) { Scheme = "https" }.Uri).UseNagleAlgorithm = false;
        // Laboratory clients connect automatically only from the confirmed company network.
        if (!isOperator && LaboratoryProfile.Enabled && await ClientNetwork.DetectAsync(lifetime.Token).ConfigureAwait(false) != ClientNetworkMode.Laboratory)
            throw new IOException("Rete aziendale non confermata: collegamento automatico disabilitato.");
        if (LaboratoryProfile.Enabled && !IsLaboratoryEndpoint) throw new InvalidOperationException("Il client laboratorio usa esclusivamente il server LAN.");
        // The callback is process-wide and replaced on each connect. The LAN endpoint passes only
        // with the pinned certificate, the public host is checked through TransportTrust.Accept
        // with the chain errors, and any other sender or host is rejected.
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, _, errors) => sender is HttpWebRequest request && certificate != null && (request.RequestUri.Host == "10.0.0.33" && request.RequestUri.Port == 5444 ? SecureChannel.IsPinnedCertificate(certificate, ServiceTrust.TransportCertificateHash) : request.RequestUri.Host == "support.example" && TransportTrust.Accept(certificate, errors));
        if (isOperator) socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        socket.Options.SetRequestHeader("X-MELVOLIX-Protocol", "2");
        if (!isOperator && identifyDevice)
        {
            socket.Options.SetRequestHeader("X-MELVOLIX-Device", DiagnosticDeviceKey ?? MachineIdentity.Key());
            // Base64 of the UTF-8 bytes keeps non-ASCII computer names valid as a header value.
            socket.Options.SetRequestHeader("X-MELVOLIX-Computer", Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.MachineName)));
        }
        // This keep-alive is separate from the ping messages, and only a pong message refreshes
        // lastPong.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Do not leave the operator waiting when the laboratory endpoint is unavailable.
        timeout.CancelAfter(TimeSpan.FromSeconds(IsLaboratoryEndpoint && isOperator ? 3 : 15));
        // The role picks the path: operator first, then laboratory when the profile is on,
        // otherwise customer.
        await socket.ConnectAsync(new Uri(uri, isOperator ? "ws/operator" : LaboratoryProfile.Enabled ? "ws/laboratory" : "ws/customer"), timeout.Token).ConfigureAwait(false);
        // Without this, lastPong is 0, IsHealthy is false at once and the first heartbeat would
        // abort the new link.
        Interlocked.Exchange(ref lastPong, Stopwatch.GetTimestamp());
        _ = Task.Run(ReceiveLoopAsync);
        _ = Task.Run(HeartbeatAsync);
    }

    async Task ReceiveLoopAsync()
    {
        try
        {
            while (!lifetime.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var packet = await Wire.ReceivePacketAsync(socket, lifetime.Token, true).ConfigureAwait(false);
                if (packet == null) break;
                if (packet.Kind == WebSocketMessageType.Binary)
                {
                    // Binary data outside a session ends the loop, and the link is then reported
                    // closed.
                    var tunnel = Tunnel ?? throw new InvalidDataException("Dati fuori sessione.");
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    // A feed still pending after 15 seconds is cancelled, which also ends the
                    // loop.
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    await tunnel.FeedAsync(packet.Data, timeout.Token).ConfigureAwait(false);
                    continue;
                }
                var message = Json.Deserialize<Message>(packet.Data) ?? throw new InvalidDataException("Messaggio vuoto.");
                if (message.Type == "pong") Interlocked.Exchange(ref lastPong, Stopwatch.GetTimestamp());
                // Dispose the stale stream before replacing its session and before notifying the UI.
                if (message.Type == "connected") { Tunnel?.Dispose(); Tunnel = new RelayStream(Guid.Parse(message.SessionId!), SendBinaryAsync); }
                if (message.Type == "ended") { Tunnel?.Dispose(); Tunnel = null; }
                // Handlers run on this loop after Tunnel has been updated, so on connected they
                // already see the new stream.
                Received?.Invoke(message);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or IOException or OperationCanceledException or InvalidDataException or JsonException or ObjectDisposedException)
        {
            // Disconnection is handled through the terminal Closed event; log only an actual transport failure.
            if (!lifetime.IsCancellationRequested) ConnectionDiagnostics.Write("transport.receive.failed", exception);
        }
        finally { Closed?.Invoke("Collegamento al server interrotto. Riconnettiti per una nuova sessione."); }
    }
    /// <summary>
    /// Checks health before each 5-second ping. Aborting an expired socket makes the pending
    /// receive fail and raises Closed. Errors that arrive after Dispose has cancelled lifetime are
    /// neither logged nor aborted again.
    /// </summary>
    async Task HeartbeatAsync()
    {
        try { while (!lifetime.IsCancellationRequested) { if (!IsHealthy) { ConnectionDiagnostics.Write("transport.heartbeat.expired"); socket.Abort(); return; } await SendAsync(new Message("ping")).ConfigureAwait(false); await Task.Delay(5000, lifetime.Token).ConfigureAwait(false); } }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException or IOException)
        { if (!lifetime.IsCancellationRequested) { ConnectionDiagnostics.Write("transport.heartbeat.failed", exception); socket.Abort(); } }
    }
    /// <summary>
    /// The lock wait is bounded only by lifetime, while the 10-second timeout covers just the
    /// write. The shared lock keeps text, binary and closing frames from interleaving.
    /// </summary>
    public async Task SendAsync(Message message)
    {
        await sendLock.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await Wire.SendAsync(socket, message, timeout.Token).ConfigureAwait(false);
        }
        finally { sendLock.Release(); }
    }
    /// <summary>
    /// Used as the send callback of each RelayStream. Its 10-second limit is linked to both the
    /// caller's token and lifetime, and it covers the lock wait as well as the write.
    /// </summary>
    async Task SendBinaryAsync(byte[] data, CancellationToken ct)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        await sendLock.WaitAsync(timeout.Token).ConfigureAwait(false);
        try { await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, timeout.Token).ConfigureAwait(false); }
        finally { sendLock.Release(); }
    }
    public void Dispose()
    {
        // lifetime is cancelled first so both loops treat the errors caused by Abort as a shutdown
        // and skip logging them.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel();
        Tunnel?.Dispose();
        socket.Abort();
        socket.Dispose();
    }
    /// <summary>
    /// Best effort within a 2-second budget: sends disconnect, half-closes the output without
    /// waiting for the server's close, swallows the listed failures and always disposes, even when
    /// the socket was not open.
    /// </summary>
    public async Task CloseGracefullyAsync()
    {
        var entered = false;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            if (socket.State != WebSocketState.Open) return;
            await sendLock.WaitAsync(timeout.Token).ConfigureAwait(false);
            // Set only once the lock is acquired, so the finally releases it only when this call
            // holds it.
            entered = true;
            await Wire.SendAsync(socket, new Message("disconnect"), timeout.Token).ConfigureAwait(false);
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Assistenza terminata", timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
        finally { if (entered) sendLock.Release(); Dispose(); }
    }
}

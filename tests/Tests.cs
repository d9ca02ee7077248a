// Runs each check in turn and exits non-zero when one fails. The relay checks need the stand-in
// from stubs/ running (see README).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalsaRio.Commands;
using DalsaRio.Desktop;
using DalsaRio.Protocol;

/// <summary>
/// Runs ten named checks one after another and prints a summary, returning 1 when any check failed.
/// Run blocks on each async check and counts it as passed or failed, so one failure never stops the
/// checks after it. Check and Throws turn a false condition, or a missing exception, into an
/// exception that Run catches. The two relay checks share Pair, which registers a customer,
/// connects a technician with a token and sends a request, leaving both Side queues ready for the
/// consent step. RemoteSession wires two RelayStream ends to each other in memory and drives two
/// DesktopSession objects against each other over a pinned channel.
/// </summary>
static class Tests
{
    /// <summary>
    /// Only Run changes these; the summary line and the exit code come from them.
    /// </summary>
    static int failures, passed;

    static int Main()
    {
        Run("address check refuses other servers", AddressCheck);
        Run("customer registers and an operator session connects through the relay", RelaySession);
        Run("consent refusal ends the request on both sides", RelayRefusal);
        Run("customer session policy", SessionPolicy);
        Run("message JSON keeps the protocol names", MessageJson);
        Run("command line value is required", CommandLineValue);
        Run("update: same version is not newer, a wrong hash is refused", Updates);
        Run("certificate pin and transport trust rules", PinnedOperator);
        Run("laboratory network only when every answer is 10.0.0.x and one pings back", LaboratoryDetection);
        Run("remote session behind the pin: frame, chat, input, clipboard", RemoteSession);
        Console.WriteLine(passed + " passed, " + failures + " failed");
        return failures == 0 ? 0 : 1;
    }

    static void Run(string name, Func<Task> test)
    {
        // GetAwaiter().GetResult() rethrows the test's own exception rather than an
        // AggregateException, so the FAIL line shows the real error and stack.
        try { test().GetAwaiter().GetResult(); passed++; Console.WriteLine("ok   " + name); }
        catch (Exception ex) { failures++; Console.WriteLine("FAIL " + name + ": " + ex); }
    }

    static void Check(bool condition, string what) { if (!condition) throw new Exception(what); }

    /// <summary>
    /// Returns the caught exception so a caller can inspect it, as Updates does with its message.
    /// An exception of another type is not caught here and fails the check with its own error; no
    /// exception at all fails with "expected" and the type name.
    /// </summary>
    static async Task<T> Throws<T>(Func<Task> action) where T : Exception
    {
        try { await action(); }
        catch (T expected) { return expected; }
        throw new Exception("expected " + typeof(T).Name);
    }

    static async Task AddressCheck()
    {
        foreach (var address in new[] { "wss://assistenza.example", "ws://support.example", "wss://support.example:8443", "wss://support.example/ws", "wss://user@support.example" })
        {
            using var link = new LinkConnection();
            await Throws<ArgumentException>(() => link.ConnectAsync(address, false, ""));
        }
    }

    /// <summary>
    /// Queues every message one connection receives, so a test can wait for a given type in arrival
    /// order.
    /// </summary>
    sealed class Side : IDisposable
    {
        public readonly LinkConnection Link = new();
        readonly BlockingCollection<Message> received = new();
        public Side() { Link.Received += received.Add; }
        /// <summary>
        /// Messages of other types are taken and dropped, so a later call never sees them. Each
        /// wait is up to 10 s; a 10 s silence throws "no" plus the type.
        /// </summary>
        public Message Next(string type)
        {
            while (received.TryTake(out var message, 10000)) if (message.Type == type) return message;
            throw new Exception("no " + type);
        }
        public void Dispose() => Link.Dispose();
    }

    static async Task<(Side customer, Side technician, string code)> Pair()
    {
        var customer = new Side();
        customer.Link.DiagnosticDeviceKey = Guid.NewGuid().ToString("N");
        await customer.Link.ConnectAsync("wss://support.example", false, "");
        var code = customer.Next("registered").Code!;
        Check(code.Length == 9, "nine-digit code");
        var technician = new Side();
        await technician.Link.ConnectAsync("wss://support.example", true, "operator-token");
        technician.Next("ready");
        // The customer is accepted in either of the next two client lists. The second list is read
        // only when the first lacks the code, and reading it waits up to another 10 s.
        Check(technician.Next("clients").Clients!.Any(client => client.Code == code) || technician.Next("clients").Clients!.Any(client => client.Code == code), "customer listed");
        await technician.Link.SendAsync(new Message("request", code, null, null, null, null, "Rossi"));
        return (customer, technician, code);
    }

    static async Task RelaySession()
    {
        var (customer, technician, _) = await Pair();
        using (customer) using (technician)
        {
            var pending = technician.Next("pending");
            var consent = customer.Next("consent_required");
            // The consent prompt must name the same session as the technician's pending notice and
            // carry a positive expiry.
            Check(consent.SessionId == pending.SessionId && consent.ExpiresIn > 0, "consent request for the pending session");
            await customer.Link.SendAsync(new Message("consent", null, null, consent.SessionId, true));
            // Both sides must report one session id, and both connections must then hold a tunnel.
            Check(customer.Next("connected").SessionId == technician.Next("connected").SessionId, "one session id");
            Check(customer.Link.Tunnel != null && technician.Link.Tunnel != null, "tunnels");
            await technician.Link.SendAsync(new Message("session_started", SessionId: pending.SessionId));
            Check(DateTimeOffset.TryParse(technician.Next("assistance_started").StartedAt, out _), "start time");
            // A disconnect sent by the customer must reach the technician as "ended" for the same
            // session.
            await customer.Link.SendAsync(new Message("disconnect", SessionId: pending.SessionId));
            Check(technician.Next("ended").SessionId == pending.SessionId, "operator told of the end");
        }
    }

    static async Task RelayRefusal()
    {
        var (customer, technician, _) = await Pair();
        using (customer) using (technician)
        {
            var consent = customer.Next("consent_required");
            // Refusing consent must end the request for both sides. Each Next fails the check if
            // its "ended" does not arrive within 10 s.
            await customer.Link.SendAsync(new Message("consent", null, null, consent.SessionId, false));
            technician.Next("ended");
            customer.Next("ended");
        }
    }

    static Task SessionPolicy()
    {
        // The five cases fix the rule: the first two arguments must be equal. When both are false
        // the third must be true; when both are true the third is not needed.
        Check(CustomerSessionPolicy.CanStart(false, false, true), "customer with consent");
        Check(!CustomerSessionPolicy.CanStart(false, false, false), "customer without consent");
        Check(!CustomerSessionPolicy.CanStart(false, true, true), "laboratory session on a customer");
        Check(CustomerSessionPolicy.CanStart(true, true, false), "laboratory session without consent");
        Check(!CustomerSessionPolicy.CanStart(true, false, true), "customer session on the laboratory");
        return Task.CompletedTask;
    }

    static Task MessageJson()
    {
        // Property names are written exactly as declared ("Type", "Accepted"), not camel-cased,
        // and reading accepts the same names.
        var text = Json.Serialize(new Message("consent", SessionId: "s", Accepted: true));
        Check(text.Contains("\"Type\":\"consent\"") && text.Contains("\"Accepted\":true"), text);
        var back = Json.Deserialize<Message>(System.Text.Encoding.UTF8.GetBytes("{\"Type\":\"connected\",\"SessionId\":\"x\",\"Laboratory\":true}"))!;
        Check(back.Type == "connected" && back.SessionId == "x" && back.Laboratory, "read back");
        return Task.CompletedTask;
    }

    static Task CommandLineValue()
    {
        Check(CommandLine.Value(new[] { "--apply-update", "job.json" }, "--apply-update") == "job.json", "value");
        // The flag is last, with no value after it, so Value must throw InvalidDataException. The
        // lambda calls it synchronously, so the throw happens inside Throws' try.
        return Throws<InvalidDataException>(() => { CommandLine.Value(new[] { "--apply-update" }, "--apply-update"); return Task.CompletedTask; });
    }

    static async Task Updates()
    {
        var body = new byte[70000];
        // Feed builds an update feed describing the 70000-byte zero body. Fetch answers the feed
        // URL with that feed and any other URL with the body, so no network is used.
        string Feed(string version, string hash) => "{\"schema\":1,\"product\":\"DalsaRio.Client\",\"version\":\"" + version + "\",\"url\":\"" + ClientUpdates.DownloadUrl + "\",\"size\":" + body.Length + ",\"sha256\":\"" + hash + "\"}";
        Func<string, int, CancellationToken, Task<byte[]>> Fetch(string feed) => (url, _, _) => Task.FromResult(url == ClientUpdates.FeedUrl ? System.Text.Encoding.UTF8.GetBytes(feed) : body);
        var current = new Version(2, 6, 1);
        // A feed version equal to the current 2.6.1 must give null even though its hash matches
        // the body.
        Check(await ClientUpdates.DownloadAsync(CancellationToken.None, null, Fetch(Feed("2.6.1", UpdateSignature.Hash(body))), current, Path.GetTempPath()) == null, "same version");
        // With a newer version and this hash string, the download must fail with
        // InvalidDataException carrying exactly the message checked below.
        var error = await Throws<InvalidDataException>(() => ClientUpdates.DownloadAsync(CancellationToken.None, null, Fetch(Feed("2.7.0", new string('0', 64))), current, Path.GetTempPath()));
        Check(error.Message == "Aggiornamento incompleto o alterato.", error.Message);
    }

    static Task PinnedOperator()
    {
        // The certificate file must already exist at this fixed path, or the constructor throws
        // and the check fails.
        using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2("/tmp/dalsario-relay/support.crt");
        Check(!SecureChannel.IsPinnedCertificate(certificate, ServiceTrust.OperatorCertificateHash), "foreign certificate refused");
        // The certificate's own fingerprint, lowercased, must still match, so the pin comparison
        // ignores case.
        Check(SecureChannel.IsPinnedCertificate(certificate, UpdateSignature.Hash(certificate.RawData).ToLowerInvariant()), "own fingerprint, any case");
        // A chain error with no pin to fall back on must be refused.
        Check(!TransportTrust.Accept(certificate, System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors), "chain error without pin refused");
        return Task.CompletedTask;
    }

    static async Task LaboratoryDetection()
    {
        // Detect injects both network steps. The lookup waits lookupMilliseconds, honouring the
        // token, then returns the given answers. The ping returns an address only when it equals
        // pingAnswer.
        Task<ClientNetworkMode> Detect(string[] answers, string? pingAnswer, int lookupMilliseconds = 0) => ClientNetwork.DetectAsync(
            async ct => { await Task.Delay(lookupMilliseconds, ct); return answers.Select(System.Net.IPAddress.Parse).ToArray(); },
            (address, _) => Task.FromResult(address.ToString() == pingAnswer ? address : null));
        Check(await Detect(new[] { "10.0.0.33", "10.0.0.34" }, "10.0.0.34") == ClientNetworkMode.Laboratory, "laboratory");
        Check(await Detect(new[] { "10.0.0.33", "10.1.0.33" }, "10.0.0.33") == ClientNetworkMode.Customer, "answer outside 10.0.0.x");
        Check(await Detect(new[] { "10.0.0.33" }, null) == ClientNetworkMode.Customer, "no ping answer");
        // The 4000 ms lookup must outlast the detection deadline, so the result falls back to
        // Customer even with valid answers.
        Check(await Detect(new[] { "10.0.0.33" }, "10.0.0.33", 4000) == ClientNetworkMode.Customer, "lookup past the deadline");
    }

    /// <summary>
    /// A clipboard backend held in memory. CaptureAsync reports Text at the current Revision, and
    /// ApplyAsync completes Applied with the first text applied unless Refuse is set.
    /// </summary>
    sealed class TestClipboard : IClipboardBackend
    {
        /// <summary>
        /// Continuations run asynchronously, so test code awaiting Applied never runs inline on the
        /// session thread that called ApplyAsync.
        /// </summary>
        public readonly TaskCompletionSource<string> Applied = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string Text = "";
        public event Action<ClipboardContent>? Changed;
        public Exception? Refuse;
        public long Revision { get; set; } = 1;
        public void SetEnabled(bool enabled) { }
        public Task<ClipboardContent?> CaptureAsync(CancellationToken ct) => Task.FromResult<ClipboardContent?>(ClipboardContent.Text(Text, Revision));
        public Task ApplyAsync(ClipboardContent content, long expectedRevision, CancellationToken ct) { if (Refuse != null) throw Refuse; Applied.TrySetResult(System.Text.Encoding.UTF8.GetString(content.Bytes)); return Task.CompletedTask; }
        public void Dispose() => Changed = null;
    }

    /// <summary>
    /// Fails with TimeoutException after 20 s. The delay is not cancelled, and the awaited task
    /// keeps running.
    /// </summary>
    static async Task<T> Within<T>(Task<T> task) => await Task.WhenAny(task, Task.Delay(20000)) == task ? await task : throw new TimeoutException();

    // Needs a display (xvfb-run); the session is opened with a test identity and its own fingerprint.
    static async Task RemoteSession()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Creates a self-signed certificate and exports it to a password-protected PFX in the
        // temporary folder. Standard error is read to its end before WaitForExit, so a full pipe
        // cannot block openssl.
        foreach (var command in new[] { "req -x509 -newkey rsa:2048 -nodes -subj /CN=Operatore -keyout op.key -out op.crt", "pkcs12 -export -in op.crt -inkey op.key -out operatore.pfx -passout pass:prova -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1" })
            using (var openssl = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("openssl", command) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true })!) { openssl.StandardError.ReadToEnd(); openssl.WaitForExit(); }
        var identity = OperatorIdentity.Load(Path.Combine(folder, "operatore.pfx"), "prova");
        using var certificate = identity.LoadCertificate();
        RelayStream? toOperator = null;
        // Each stream's send callback feeds the other stream. toOperator is read only when data is
        // sent, which happens after it is assigned on the next line.
        var toCustomer = new RelayStream(Guid.NewGuid(), (data, ct) => toOperator!.FeedAsync(data, ct));
        toOperator = new RelayStream(toCustomer.SessionId, (data, ct) => toCustomer.FeedAsync(data, ct));
        // The operator handshake is started but not awaited, because it can only finish while the
        // customer side runs its half. The customer side pins the certificate's own fingerprint.
        var opening = SecureChannel.OpenAsync(toOperator, true, certificate, "", CancellationToken.None);
        var customerChannel = await SecureChannel.OpenAsync(toCustomer, false, certificate, UpdateSignature.Hash(certificate.RawData), CancellationToken.None);
        TestClipboard operatorClipboard = new() { Text = "dal tecnico" }, customerClipboard = new();
        using var technician = new DesktopSession(await opening, true, true, operatorClipboard, true, Path.Combine(folder, "operator"));
        using var customer = new DesktopSession(customerChannel, false, false, customerClipboard, true, Path.Combine(folder, "customer"));
        var frame = new TaskCompletionSource<System.Drawing.Bitmap>(TaskCreationOptions.RunContinuationsAsynchronously);
        var operatorChat = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var customerChat = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var input = new TaskCompletionSource<InputCommand>(TaskCreationOptions.RunContinuationsAsynchronously);
        technician.FrameReceived += (image, _) => frame.TrySetResult(image);
        technician.ChatReceived += text => operatorChat.TrySetResult(text);
        customer.ChatReceived += text => customerChat.TrySetResult(text);
        customer.InputReceived += command => input.TrySetResult(command);
        technician.Start();
        customer.Start();
        // The first frame the technician receives must fit within 1920 by 1080.
        using (var image = await Within(frame.Task)) Check(image.Width <= 1920 && image.Height <= 1080, "frame within the video size");
        await technician.SendChatAsync("buongiorno");
        await customer.SendChatAsync("grazie");
        Check(await Within(customerChat.Task) == "buongiorno" && await Within(operatorChat.Task) == "grazie", "chat both ways");
        // Key 65 pressed; the customer must see the same key code.
        await technician.SendInputAsync(new InputCommand("key", 0, 0, 65, 0, 0, true));
        Check((await Within(input.Task)).Key == 65, "input command delivered");
        await technician.SetClipboardAsync(true);
        // With the clipboard enabled, sending delivers the technician's text to the customer
        // backend.
        await technician.SendClipboardAsync();
        Check(await Within(customerClipboard.Applied.Task) == "dal tecnico", "clipboard text on the customer");
        // The new revision makes the next capture new content, and the customer backend now throws
        // on apply.
        operatorClipboard.Revision = 2;
        customerClipboard.Refuse = new InvalidOperationException();
        var refused = technician.SendClipboardAsync();
        // The send must finish within 20 s and fault. Task.Exception wraps the failure, so the
        // IOException is its inner exception.
        Check(await Task.WhenAny(refused, Task.Delay(20000)) == refused && refused.Exception?.InnerException is IOException, "a refusal after the data is reported to the sender");
    }
}

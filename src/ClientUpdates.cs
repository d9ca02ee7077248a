/*
 * Checks for, downloads and stages a newer client executable from two fixed HTTPS addresses.
 * DownloadAsync fetches a small JSON release description, validates it into a version, and stops
 * when that version is not newer. Otherwise it fetches exactly the announced size and checks
 * length and SHA-256 in memory. It then writes the file into a fresh directory under
 * CreateStagingRoot and runs VerifyPackage on the file on disk. VerifyPackage repeats every check
 * from the file, so it can run again later on the same UpdatePackage. FetchAsync is the only
 * network path.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Reflection;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop {
//
// Same-origin update channel for the customer EXE. Download is bounded by the exact
// expected size and checked against the package digest and signature.
//

internal sealed class ClientRelease {
    /// <summary>
    /// Lower-case property names follow the keys of the release description, and Validate requires
    /// every one of them.
    /// </summary>
    public int schema {get; set;}
    public string product {get; set;} = "";
    public string version {get; set;} = "";
    public string url {get; set;} = "";
    public long size {get; set;}
    public string sha256 {get; set;} = "";
    internal Version Validate() {
        // Accepted values are schema exactly 1, a url equal to the download constant, and a size
        // from 65,536 to 33,554,432 bytes. The hash must be 64 hex digits and the version must
        // have a major of 1 or more.
        if (schema != 1 || product != "DalsaRio.Client" || url != ClientUpdates.DownloadUrl
            || size is < 64 * 1024 or > ClientUpdates.MaxBytes || sha256.Length != 64
            || sha256.Any(c => !Uri.IsHexDigit(c)) || !Version.TryParse(version, out var parsed) || parsed.Major < 1)
            throw new InvalidDataException("Descrizione dell'aggiornamento non valida.");
        return parsed;
    }
}

internal static class ClientUpdates {
    internal const string FeedUrl = "https://assistenza.example/updates/client.json";
    internal const string DownloadUrl = "https://assistenza.example/download/DalsaRio-Client.exe";
    internal const long MaxBytes = 32 * 1024 * 1024;
    internal static readonly Version? CurrentVersion = typeof(ClientUpdates).Assembly.GetName().Version;

    // Failures an update attempt may run into: download, parse, validation,
    // signature, staging, installing. Anything else is a bug.
    internal static bool IsExpectedFailure(Exception ex) =>
        ex is IOException or InvalidDataException or WebException or OperationCanceledException
            or UnauthorizedAccessException or SecurityException or CryptographicException
            or Win32Exception or InvalidOperationException or ArgumentException;

    internal static async Task<UpdatePackage?> DownloadAsync(CancellationToken cancellation, Action<string>? status = null,
        Func<string, int, CancellationToken, Task<byte[]>>? fetch = null,
        Version? current = null, string? stagingRoot = null) {
        // fetch, current and stagingRoot default to the real download, the assembly version and
        // the ACL-protected root.
        fetch ??= FetchAsync;
        current ??= CurrentVersion;
        status?.Invoke("Controllo aggiornamenti…");
        ClientRelease release;
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
            deadline.CancelAfter(5000);
            // The feed gets 5 seconds and at most 16,384 bytes.
            var raw = await Compat.WaitAsync(fetch(FeedUrl, 16384, deadline.Token), deadline.Token).ConfigureAwait(false);
            release = Json.Deserialize<ClientRelease>(raw) ?? throw new InvalidDataException("Descrizione aggiornamento assente.");
        }
        var latest = release.Validate();
        if (latest <= current) return null;
        status?.Invoke("Scaricamento aggiornamento " + release.version + "…");
        byte[] executable;
        using (var download = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
            download.CancelAfter(60000);
            // The cast to int holds because Validate capped size at 32 MiB. The limit is the exact
            // announced size, and the download has its own 60-second budget.
            executable = await Compat.WaitAsync(fetch(DownloadUrl, (int) release.size, download.Token), download.Token).ConfigureAwait(false);
        }
        // A short body and a tampered body both fail here, before anything reaches the disk; hex
        // case is ignored.
        if (executable.Length != release.size || !UpdateSignature.Hash(executable).Equals(release.sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Aggiornamento incompleto o alterato.");
        // Nothing has been installed at this point.
        var staging = Path.Combine(stagingRoot ?? CreateStagingRoot(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        var package = new UpdatePackage {Directory = staging, Release = release};
        try {
            File.WriteAllBytes(package.Payload, executable);
            // Re-checking from disk covers what the in-memory check cannot, namely the file
            // actually written.
            VerifyPackage(package);
            return package;
        }
        catch {File.Delete(package.Payload); Directory.Delete(staging); throw;}
    }

    // Byte size, SHA-256, signature, product name and version. Any mismatch throws,
    // so nothing unverified is ever installed.
    internal static void VerifyPackage(UpdatePackage package) {
        var release = package.Release;
        var latest = release.Validate();
        if (new FileInfo(package.Payload).Length != release.size ||
            !UpdateSignature.HashFile(package.Payload).Equals(release.sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Il pacchetto di aggiornamento è cambiato.");
        UpdateSignature.Verify(package.Payload);
        var actual = FileVersionInfo.GetVersionInfo(package.Payload);
        // Version equality compares every component, so a feed version of 2.4.0 does not match a
        // FileVersion of 2.4.0.0. Both must be written in the same form.
        if (actual.ProductName != "DalsaRio Client" || !Version.TryParse(actual.FileVersion, out var version) || version != latest)
            throw new InvalidDataException("Versione o tipo di programma non corrispondente.");
    }

    internal static async Task<byte[]> FetchAsync(string address, int limit, CancellationToken cancellation) {
        // The request always goes to a constant, whatever url the feed carried.
        if (address != FeedUrl && address != DownloadUrl) throw new InvalidDataException("Indirizzo aggiornamento non autorizzato.");
        var request = (HttpWebRequest) WebRequest.Create(address);
        // Redirects are not followed, so a 3xx answer fails the OK check below. Without
        // decompression, the counted bytes are the bytes that get hashed.
        request.AllowAutoRedirect = false; request.AutomaticDecompression = DecompressionMethods.None;
        request.UserAgent = "DalsaRio/" + CurrentVersion;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        // Certificate judgement goes to TransportTrust.Accept, and a missing certificate is
        // refused.
        request.ServerCertificateValidationCallback = (_, certificate, _, errors) =>
            certificate is not null && TransportTrust.Accept(certificate, errors);
        // Cancellation aborts the request itself, not only the awaits.
        using var abortOnCancel = cancellation.Register(request.Abort);
        using var response = (HttpWebResponse) await Compat.WaitAsync(request.GetResponseAsync(), cancellation).ConfigureAwait(false);
        // ContentLength is -1 when the server sends none, and that passes here; the read loop
        // enforces the limit regardless.
        if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new InvalidDataException("Risposta aggiornamento non valida.");
        using var stream = response.GetResponseStream();
        using var output = new MemoryStream();
        var buffer = new byte[32768];
        for (; ; ) {
            var read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false);
            if (read == 0) break;
            // Example: with a limit of 16,384, a first 16,384-byte read fits, and any further byte
            // throws before it is kept.
            if (output.Length + read > limit) throw new InvalidDataException("Aggiornamento troppo grande.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    // Staging root with an explicit, non-inherited DACL: SYSTEM and BUILTIN\Administrators
    // get FullControl - inherited by every child directory - and so does the current
    // account when it is not an administrator. Administrators stage under Program Files
    // and own the root; other accounts stage under their local application data.
    // Everyone else is denied by omission.
    internal static string CreateStagingRoot() {
        using var identity = WindowsIdentity.GetCurrent();
        var elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var root = Path.Combine(Environment.GetFolderPath(elevated ? Environment.SpecialFolder.ProgramFiles : Environment.SpecialFolder.LocalApplicationData), "DalsaRio Updates");
        UpdateInstaller.RejectReparse(root);
        var security = new DirectorySecurity();
        // The directory is protected and inherited rules are discarded, so only the rules added
        // below apply.
        security.SetAccessRuleProtection(true, false);
        foreach (var trusted in new[] {system, administrators})
            security.AddAccessRule(new FileSystemAccessRule(trusted, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        var owner = elevated ? administrators : identity.User;
        if (!elevated)
            security.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        security.SetOwner(owner);
        if (!Directory.Exists(root)) Directory.CreateDirectory(root, security);
        else {
            // An existing root must already belong to the expected owner or to SYSTEM before its
            // ACL is overwritten. A folder owned by any other account is refused.
            var existing = (SecurityIdentifier) Directory.GetAccessControl(root).GetOwner(typeof(SecurityIdentifier));
            if (!existing.Equals(owner) && !existing.IsWellKnown(WellKnownSidType.LocalSystemSid))
                throw new UnauthorizedAccessException("Proprietario della cartella aggiornamenti non valido.");
            Directory.SetAccessControl(root, security);
        }
        return root;
    }
}
}

/*
 * End-to-end TLS between customer and operator, running inside the relayed session stream, so the
 * relay only forwards ciphertext. The operator presents its certificate as the TLS client; the
 * customer answers with the given or a one-off certificate and accepts only an operator certificate whose
 * SHA-256 matches the pinned fingerprint. Payloads are framed as kind byte, 4-byte length, data.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop;

internal sealed class SecureChannel : IDisposable
{
    const int MaxPayload = 8 * 1024 * 1024;
    readonly SslStream stream;
    readonly SemaphoreSlim writeLock = new(1);
    int disposed;

    SecureChannel(SslStream stream) { this.stream = stream; }

    internal static bool IsPinnedCertificate(X509Certificate certificate, string fingerprint)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", "").Equals(fingerprint, StringComparison.OrdinalIgnoreCase);
    }

    internal static async Task<SecureChannel> OpenAsync(RelayStream tunnel, bool isOperator, X509Certificate2? certificate, string fingerprint, CancellationToken cancellation)
    {
        SslStream ssl;
        if (isOperator)
        {
            if (certificate == null) throw new CryptographicException("Certificato operatore assente.");
            ssl = new SslStream(tunnel, false, (_, _, _, _) => true, (_, _, _, _, _) => certificate);
            var handshake = ssl.AuthenticateAsClientAsync("dalsario-session", new X509CertificateCollection { certificate }, SslProtocols.Tls12, false);
            await Compat.WaitAsync(handshake, cancellation).ConfigureAwait(false);
        }
        else
        {
            ssl = new SslStream(tunnel, false, (_, remote, _, _) => remote != null && IsPinnedCertificate(remote, fingerprint));
            X509Certificate2 own;
            // The customer answers with the given certificate, else with a one-off one; a runtime
            // without certificate creation cannot make that.
            try { own = certificate ?? CreateSessionCertificate(); }
            catch (Exception ex) when (ex is TypeLoadException or MissingMethodException or PlatformNotSupportedException) { ssl.Dispose(); throw new AuthenticationException("Canale protetto non disponibile su questo sistema.", ex); }
            using var ownCertificate = certificate == null ? own : null;
            await Compat.WaitAsync(ssl.AuthenticateAsServerAsync(own, true, SslProtocols.Tls12, false), cancellation).ConfigureAwait(false);
            if (!ssl.IsMutuallyAuthenticated) throw new AuthenticationException("Tecnico non verificato.");
        }
        return new SecureChannel(ssl);
    }

    static X509Certificate2 CreateSessionCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=DalsaRio session", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        return new X509Certificate2(created.Export(X509ContentType.Pkcs12), (string?)null, X509KeyStorageFlags.Exportable);
    }

    internal async Task SendAsync(PayloadKind kind, byte[] data, CancellationToken cancellation)
    {
        var header = new byte[5];
        header[0] = (byte)kind;
        Binary.WriteInt32LittleEndian(header, data.Length, 1);
        await writeLock.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(header, 0, 5, cancellation).ConfigureAwait(false);
            await stream.WriteAsync(data, 0, data.Length, cancellation).ConfigureAwait(false);
            await stream.FlushAsync(cancellation).ConfigureAwait(false);
        }
        finally { writeLock.Release(); }
    }

    /// <summary>Returns the next payload, or null when the peer has closed the channel.</summary>
    internal async Task<(PayloadKind Kind, byte[] Data)?> ReceiveAsync(CancellationToken cancellation)
    {
        var header = new byte[5];
        if (!await FillAsync(header, cancellation).ConfigureAwait(false)) return null;
        int length = Binary.ReadInt32LittleEndian(header, 1);
        if (length < 0 || length > MaxPayload) throw new InvalidDataException("Pacchetto sessione troppo grande.");
        var data = new byte[length];
        if (length > 0 && !await FillAsync(data, cancellation).ConfigureAwait(false)) throw new EndOfStreamException();
        return ((PayloadKind)header[0], data);
    }

    async Task<bool> FillAsync(byte[] buffer, CancellationToken cancellation)
    {
        for (int read = 0; read < buffer.Length;)
        {
            int count = await stream.ReadAsync(buffer, read, buffer.Length - read, cancellation).ConfigureAwait(false);
            if (count == 0) { if (read == 0) return false; throw new EndOfStreamException(); }
            read += count;
        }
        return true;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0) stream.Dispose();
    }
}

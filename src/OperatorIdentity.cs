/*
 * The operator's sign-in. The console starts in operator mode when an operator identity file
 * (operatore.pfx, password protected) lies beside the program; the password entered at start opens
 * it. The certificate proves the technician to the customer inside the session, and its public
 * part, base64, is the bearer token presented to the server.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop;

internal sealed class OperatorIdentity
{
    readonly byte[] pfx;
    readonly string password;

    OperatorIdentity(byte[] pfx, string password)
    {
        this.pfx = pfx; this.password = password;
        using var certificate = LoadCertificate();
        if (!certificate.HasPrivateKey) throw new InvalidOperationException("Identità operatore senza chiave privata.");
        Token = Convert.ToBase64String(certificate.RawData);
    }

    public string Token { get; }

    /// <summary>Opens the identity file; a wrong password ends in CryptographicException.</summary>
    internal static OperatorIdentity Load(string path, string password) => new(File.ReadAllBytes(path), password);

    public X509Certificate2 LoadCertificate() => new(pfx, password, X509KeyStorageFlags.Exportable);
}

internal static class PortableOperatorIdentity
{
    internal static string FilePath => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Compat.ProcessPath))!, "operatore.pfx");

    internal static bool Present => File.Exists(FilePath);

    /// <summary>The identity opened at start, or null when no password was accepted.</summary>
    internal static OperatorIdentity? Current { get; private set; }

    internal static void SignIn(string password) => Current = OperatorIdentity.Load(FilePath, password);
}

/*
 * Checks the signer of an update file and drives the update dialog. UpdateSignature pins the
 * signer certificate by comparing a SHA-256 of its raw bytes with a fixed value. It then asks
 * WinVerifyTrust to validate the file's signature. When UpdateWindow is shown, it downloads
 * through ClientUpdates. If a package comes back, it runs UpdateInstaller.Launch on a pool thread
 * and records the result, and closing the dialog cancels the download except while that launch is
 * running.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalsaRio.Desktop;
/// <summary>Firma Authenticode: hash certificato e consegna WinTrust.</summary>
internal static class UpdateSignature
{
    internal const string CertificateSha256 = "4ED3DE68384C9B06FE16450F78BAAD5FBFCEF25A2E863E312B7F1BBB0A77F276";
    /// <summary>
    /// Returns the digest as 64 uppercase hex digits without separators. Verify compares ordinally,
    /// so CertificateSha256 must be written in this same form.
    /// </summary>
    internal static string Hash(byte[] bytes)
    {
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }
    /// <summary>
    /// Same output format as Hash, but reads the file as a stream rather than loading it whole.
    /// </summary>
    internal static string HashFile(string path)
    {
        using SHA256 sha = SHA256.Create();
        using FileStream stream = File.OpenRead(path);
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }
    /// <summary>
    /// Throws unless the signer certificate matches CertificateSha256 and WinVerifyTrust accepts
    /// the file. Success is signalled only by the absence of an exception.
    /// </summary>
    internal static void Verify(string path)
    {
        // Leaf soltanto: la catena locale del firmatario non fa parte della
        // superficie fidata dell'aggiornamento.
        using X509Certificate2 certificate =
            new(X509Certificate.CreateFromSignedFile(path));
        if (!Hash(certificate.RawData)
            .Equals(CertificateSha256, StringComparison.Ordinal))
            throw new InvalidDataException("Firmatario dell'aggiornamento non autorizzato.");
        // WinVerifyTrust reads the full path from this structure, which it reaches through the
        // pointer stored in TrustData.File.
        FileInfoNative info = new()
        {
            Size = (uint)Marshal.SizeOf<FileInfoNative>(),
            Path = Path.GetFullPath(path),
        };
        // The structure is copied to unmanaged memory so it stays at a fixed address for the
        // native call.
        IntPtr infoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoNative>());
        try
        {
            // fDeleteOld is false because the fresh block holds nothing to release. Marshalling
            // allocates a native copy of Path that DestroyStructure frees later.
            Marshal.StructureToPtr(info, infoPointer, false);
            // The Size fields carry the marshalled sizes that the native side reads, and every
            // field not set here stays zero.
            TrustData data = new()
            {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                UI = 2, Choice = 1, File = infoPointer, Flags = 4096,
            };
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            uint result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // Radice non attendibile accettata: il certificato leaf è già
            // vincolato tramite hash.
            const uint untrustedRoot = 0x800b0109;
            // Any other nonzero result becomes an exception that keeps the native code.
            if (result is not 0 and not untrustedRoot)
                throw new System.ComponentModel.Win32Exception(
                    (int)result, "Firma dell'aggiornamento non valida.");
        }
        finally
        {
            // Must run before FreeHGlobal, because it frees the native Path string, which
            // FreeHGlobal alone would leak.
            Marshal.DestroyStructure<FileInfoNative>(infoPointer);
            Marshal.FreeHGlobal(infoPointer);
        }
    }
    [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true)]
    private static extern uint WinVerifyTrust(IntPtr window,
        ref Guid action, ref TrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoNative
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public IntPtr File;
        public IntPtr Subject;
    }
    /// <summary>
    /// Field order and types define the native layout, so reordering or retyping breaks the call.
    /// C# structs are sequential by default, so no attribute is needed here.
    /// </summary>
    private struct TrustData
    {
        public uint Size;
        public IntPtr Policy, Sip;
        public uint UI, Revocation, Choice;
        public IntPtr File;
        public uint State;
        public IntPtr StateData, Url;
        public uint Flags, Context;
        public IntPtr SignatureSettings;
    }
}

sealed class UpdateWindow : Form
{
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Together with finished, this gates FormClosing: once the install launch starts, closing is
    /// refused until the Shown handler completes.
    /// </summary>
    private bool committing;
    private bool finished;
    /// <summary>
    /// Holds what UpdateInstaller.Launch returned. It stays false when no package arrived, the
    /// check failed or the window closed first.
    /// </summary>
    internal bool HandedOff { get; private set; }
    private readonly Label status = new()
    {
        AutoSize = true, MaximumSize = new Size(390, 0),
        Text = "Controllo aggiornamenti…", Margin = new Padding(0, 15, 0, 12),
    };
    internal UpdateWindow(bool autoCheck = true)
    {
        Text = "DalsaRio · Aggiornamento";
        Icon = BrandTheme.Icon;
        ClientSize = new Size(440, 160);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10);
        BackColor = BrandTheme.Surface;
        FlowLayoutPanel content = new()
        {
            Dock = DockStyle.Fill, Padding = new Padding(20), FlowDirection = FlowDirection.TopDown, WrapContents = false,
        };
        content.Controls.Add(status);
        content.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Width = 390, Height = 12 });
        Controls.Add(content);
        FormClosing += (_, e) =>
        {
            if (committing && !finished)
            {
                e.Cancel = true;
                return;
            }
            // Any other close cancels the token that the download and the Shown handler observe.
            stop.Cancel();
        };
        // Without autoCheck, nothing starts a check or closes the dialog; it only shows the
        // marquee.
        if (!autoCheck)
            return;
        Shown += async (_, _) =>
        {
            try
            {
                // The Progress is created on the UI thread, so download reports are posted back to
                // it. Reports arriving after disposal are dropped.
                Progress<string> progress = new(text =>
                {
                    if (!IsDisposed)
                        status.Text = text;
                });
                var package = await ClientUpdates.DownloadAsync(
                    stop.Token, ((IProgress<string>)progress).Report, null, null, null);
                // Stops before installing if the window was closed while the download was
                // finishing.
                stop.Token.ThrowIfCancellationRequested();
                if (package is not null)
                {
                    status.Text = "Verifica completata. Riavvio del programma…";
                    committing = true;
                    // Runs the launch off the UI thread so the dialog keeps painting. committing
                    // is set first, so a close attempt during the launch is cancelled.
                    HandedOff = await Task.Run(() =>
                        UpdateInstaller.Launch(package, Protocol.Compat.ProcessPath, false));
                }
            }
            catch (Exception ex) when (ClientUpdates.IsExpectedFailure(ex))
            {
                ConnectionDiagnostics.Write("update.check.failed", ex);
            }
            finally
            {
                // Set before Close, so FormClosing lets this close through even though committing
                // is true.
                finished = true;
                if (!IsDisposed)
                    Close();
            }
        };
    }
    protected override void Dispose(bool disposing)
    {
        // Cancels a pending download when the form is disposed without a normal close.
        if (disposing)
            stop.Cancel();
        base.Dispose(disposing);
    }
}

/*
 * Runs a timed check on a background thread. Each sample reads which desktop holds input, tries a
 * screen copy and a no-op input there, and the results go to a JSON report in a new file before
 * the given form is closed. A small topmost banner raises StopRequested when its button is clicked
 * or it is closed. Certificates pass only when present, matching the name and inside their
 * validity window, and then either have no policy errors or match a pin. An update goes from
 * Launch, which writes a job file and starts a copied updater, to Apply in that updater, which
 * checks the job, takes a cross-process lease, signals readiness, waits for the parent to exit and
 * calls Install. Install swaps the executable, keeps a backup and restores it if the new version
 * does not confirm its start through a named event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop;

internal static class SecureDesktopVerification
{
    /// <summary>
    /// Returns at once and leaves the whole check to Run on a background thread, so the thread
    /// never keeps the process alive on its own. Run closes the form itself when it finishes.
    /// </summary>
    internal static void Start(string privateReport, Form form)
    {
        Thread thread = new(() => Run(privateReport, form)) { IsBackground = true, Name = "DalsaRio UAC verification" };
        // Apartment state must be set before Start, because SetApartmentState throws on a started
        // thread.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    private static void Run(string privateReport, Form form)
    {
        Report report = new() { Version = typeof(SecureDesktopVerification).Assembly.GetName().Version!.ToString() };
        // The capture objects stay null until the first attached sample. Close disposes them and
        // sets them back to null, so the ??= lines below rebuild them on the next attached sample.
        Bitmap? pixels = null; Graphics? graphics = null; DxgiScreenCapture? capture = null;
        void Close() { graphics?.Dispose(); graphics = null; pixels?.Dispose(); pixels = null; capture?.Dispose(); capture = null; }
        NativeInput input = new();
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            using Process current = Process.GetCurrentProcess();
            report.IsSystem = identity.IsSystem; report.SessionId = current.SessionId;
            // The check runs only in agent mode, with the verification flag set, as LocalSystem
            // and outside session 0. The throw lands in the outer catch, so a report is still
            // written, with Result left as FAIL and the exception name in Error.
            if (!AttendedBroker.IsAgent || !AttendedBroker.VerifyingSecureDesktop || !report.IsSystem || report.SessionId == 0)
                throw new UnauthorizedAccessException("Verifica riservata all'agente temporaneo autorizzato.");
            // Input is enabled once before the loop and disabled again in the finally block. The
            // stopwatch bounds the loop and sets TimedOut.
            input.SetEnabled(true); Stopwatch observed = Stopwatch.StartNew();
            // Samples are about 250 ms apart plus the work time, so a full run gives at most about
            // 360 samples.
            while (observed.Elapsed < TimeSpan.FromSeconds(90))
            {
                // The desktop name is read before attaching, and the out value records the Win32
                // code of that query.
                Sample sample = new() { At = DateTimeOffset.UtcNow.ToString("O"), Desktop = DesktopAttachment.InputDesktopName(out int desktopWin32), DesktopWin32 = desktopWin32 };
                try
                {
                    // PrepareThread is given Close as a callback. If attaching fails, DesktopWin32
                    // is overwritten with the attach error instead of the query's code.
                    sample.Attached = LaboratoryDesktop.PrepareThread(Close);
                    sample.AttachOperation = LaboratoryDesktop.LastAttachOperation; if (!sample.Attached) sample.DesktopWin32 = LaboratoryDesktop.LastAttachError;
                    if (sample.Attached)
                    {
                        // The capture, bitmap and graphics are created once and reused for every
                        // stable sample until Close clears them.
                        capture ??= new DxgiScreenCapture();
                        pixels ??= new Bitmap(320, 180, PixelFormat.Format24bppRgb);
                        graphics ??= Graphics.FromImage(pixels);
                        Rectangle bounds = Screen.PrimaryScreen!.Bounds;
                        // TryCopy gets the primary screen bounds and the fixed 320 by 180 size of
                        // the bitmap.
                        sample.DxgiCaptured = capture.TryCopy(graphics, bounds, 320, 180);
                        sample.CaptureHResult = capture.LastFailureHResult;
                        // Only a Win32Exception from VerifyNoOp is recorded here. Any other
                        // exception goes to the outer per-sample catch, which still keeps the
                        // sample.
                        try { input.VerifyNoOp(); sample.InputAccepted = true; }
                        catch (Win32Exception exception) { sample.InputWin32 = exception.NativeErrorCode; sample.Error = exception.GetType().Name; }
                    }
                }
                catch (Exception exception)
                {
                    // The exception's HResult replaces any capture HResult already stored for this
                    // sample.
                    sample.Error = exception.GetType().Name; sample.CaptureHResult = exception.HResult;
                    if (exception is Win32Exception win32) sample.DesktopWin32 = win32.NativeErrorCode;
                }
                sample.DesktopAfter = DesktopAttachment.InputDesktopName(out _);
                sample.ThreadDesktop = DesktopAttachment.CurrentThreadDesktopName();
                // A sample is stable only if the name is non-empty and the same before, after and
                // on this thread. For example, Winlogon before and Default after is unstable: both
                // results are forced to false and the capture objects are dropped.
                sample.StableDesktop = sample.Desktop.Length > 0 && sample.Desktop.Equals(sample.DesktopAfter, StringComparison.OrdinalIgnoreCase)
                    && sample.Desktop.Equals(sample.ThreadDesktop, StringComparison.OrdinalIgnoreCase);
                if (!sample.StableDesktop) { sample.DxgiCaptured = false; sample.InputAccepted = false; Close(); }
                report.Samples.Add(sample);
                // Winlogon samples count as the prompt phase. Default samples count as the
                // baseline before any Winlogon sample and as the return phase after one. Samples
                // from other desktops are only recorded.
                if (sample.Desktop.Equals("Winlogon", StringComparison.OrdinalIgnoreCase))
                {
                    // The flags are OR-ed and never reset, so one success anywhere in a phase is
                    // enough.
                    report.UacObserved = true; report.UacCapture |= sample.DxgiCaptured; report.UacInput |= sample.InputAccepted;
                }
                else if (sample.Desktop.Equals("Default", StringComparison.OrdinalIgnoreCase))
                {
                    if (report.UacObserved)
                    {
                        report.ReturnedCapture |= sample.DxgiCaptured; report.ReturnedInput |= sample.InputAccepted;
                    }
                    else
                    {
                        report.DefaultCapture |= sample.DxgiCaptured; report.DefaultInput |= sample.InputAccepted;
                    }
                }
                // The early exit needs only the prompt to have been seen and both results after
                // the return. The baseline and prompt flags may still be false, and then Result
                // stays FAIL.
                if (report.UacObserved && report.ReturnedCapture && report.ReturnedInput) break;
                Thread.Sleep(250);
            }
            // An early break leaves TimedOut false. An exception thrown earlier skips this line,
            // and TimedOut stays false as well.
            report.TimedOut = observed.Elapsed >= TimeSpan.FromSeconds(90);
            // PASS needs capture and input to have worked in all three phases: baseline, prompt
            // and return.
            if (report.DefaultCapture && report.DefaultInput && report.UacCapture && report.UacInput && report.ReturnedCapture && report.ReturnedInput)
                report.Result = "PASS";
        }
        catch (Exception exception) { report.Error = exception.GetType().Name + " HResult=" + exception.HResult; }
        finally
        {
            // A cleanup failure forces FAIL even after PASS and adds its exception name to Error.
            try { Close(); input.SetEnabled(false); LaboratoryDesktop.ReleaseThread(); }
            catch (Exception exception) { report.Error += " Cleanup=" + exception.GetType().Name; report.Result = "FAIL"; }
            try
            {
                using FileStream output = new(privateReport, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(report));
                output.Write(bytes, 0, bytes.Length);
            }
            catch (Exception exception) { ConnectionDiagnostics.Write("uac.verification.report.failed", exception); }
            // The form is closed on its own thread through BeginInvoke. An
            // InvalidOperationException from a handle torn down meanwhile is ignored.
            try { if (!form.IsDisposed && form.IsHandleCreated) form.BeginInvoke(new Action(() => form.Close())); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Serialized as the report. Result starts as FAIL and changes only when every phase passed.
    /// </summary>
    internal sealed class Report
    {
        public string Version { get; set; } = "";
        public string Result { get; set; } = "FAIL";
        public string Error { get; set; } = "";
        public bool IsSystem { get; set; }
        public int SessionId { get; set; }
        public bool DefaultCapture { get; set; }
        public bool DefaultInput { get; set; }
        public bool UacObserved { get; set; }
        public bool UacCapture { get; set; }
        public bool UacInput { get; set; }
        public bool ReturnedCapture { get; set; }
        public bool ReturnedInput { get; set; }
        public bool TimedOut { get; set; }
        public bool ScreenContentRetained { get; set; }
        public List<Sample> Samples { get; set; } = new List<Sample>();
    }
    /// <summary>
    /// Holds one loop pass. Win32 and HResult fields stay zero when no error occurred.
    /// </summary>
    internal sealed class Sample
    {
        public string At { get; set; } = "";
        public string Desktop { get; set; } = "";
        public string DesktopAfter { get; set; } = "";
        public string ThreadDesktop { get; set; } = "";
        public string AttachOperation { get; set; } = "";
        public bool StableDesktop { get; set; }
        public bool Attached { get; set; }
        public bool DxgiCaptured { get; set; }
        public bool InputAccepted { get; set; }
        public int DesktopWin32 { get; set; }
        public int InputWin32 { get; set; }
        public int CaptureHResult { get; set; }
        public string Error { get; set; } = "";
    }
}

internal static class TransportTrust
{
    public static bool Accept(X509Certificate? certificate, SslPolicyErrors errors)
    {
        // A missing certificate or a name mismatch is refused outright. Chain errors alone still
        // go on to the pin check.
        if (certificate is null || (errors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
            return false;
        using X509Certificate2 certificate2 = new(certificate);
        // The validity window is checked here because a pinned certificate can pass with chain
        // errors, and those checks would not cover its dates.
        if (DateTime.UtcNow < certificate2.NotBefore.ToUniversalTime() || DateTime.UtcNow > certificate2.NotAfter.ToUniversalTime())
            return false;
        // With no policy errors the certificate is accepted. Otherwise only chain errors are left,
        // and acceptance depends on the pin comparison.
        return errors == SslPolicyErrors.None || SecureChannel.IsPinnedCertificate(certificate, ServiceTrust.TransportCertificateHash);
    }
}

/// <summary>
/// Launch serializes this to job.json and Apply reads it back. ParentStarted, the UTC start time in
/// ticks, pairs with ParentPid so that a reused process id is not waited on. Ready is the name of
/// the event that Apply sets.
/// </summary>
internal sealed class UpdateJob
{
    public UpdatePackage Package { get; set; } = new();
    public string Target { get; set; } = "";
    public int ParentPid { get; set; }
    public long ParentStarted { get; set; }
    public bool Service { get; set; }
    public bool VerifyStartupOnly { get; set; }
    public string Ready { get; set; } = "";
}

internal static class UpdateInstaller
{
    /// <summary>
    /// The Local\ prefix keeps the events in the caller's session namespace.
    /// </summary>
    internal const string EventPrefix = @"Local\DalsaRio-Updated-";

    /// <summary>
    /// Returns true once an elevated restart has been launched, or once the updater signals Ready
    /// within 15 seconds.
    /// </summary>
    internal static bool Launch(UpdatePackage package, string target, bool service)
    {
        ClientUpdates.VerifyPackage(package);
        target = Path.GetFullPath(target);
        ValidateTarget(target);
        // If the folder cannot be written, an administrator gets an error. Anyone else gets an
        // elevated relaunch, allowed only when the target is the running executable.
        if (!service && !CanWriteDirectory(Path.GetDirectoryName(target)!))
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                throw new UnauthorizedAccessException("La cartella del programma non è scrivibile.");
            if (!target.Equals(Path.GetFullPath(Compat.ProcessPath), StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Riavvio amministrativo non autorizzato.");
            ProcessStartInfo startInfo = new(target) { Arguments = "--update-elevated", UseShellExecute = true, Verb = "runas" };
            using Process? elevated = Process.Start(startInfo);
            // Success here means only that the elevated process started. That instance carries out
            // the update itself.
            return elevated is not null;
        }
        using Process parent = Process.GetCurrentProcess();
        UpdateJob job = new() { Package = package, Target = target, ParentPid = parent.Id, ParentStarted = parent.StartTime.ToUniversalTime().Ticks, Service = service, Ready = EventPrefix + Guid.NewGuid().ToString("N") };
        string updater = Path.Combine(package.Directory, "updater.exe");
        string jobPath = Path.Combine(package.Directory, "job.json");
        // The running executable is copied beside the package as the updater, because Apply
        // demands that job.json sits in the updater's own folder. The copy fails if updater.exe
        // already exists, and its signature is checked before it runs.
        File.Copy(Compat.ProcessPath, updater, false);
        UpdateSignature.Verify(updater);
        File.WriteAllText(jobPath, Json.Serialize(job));
        using EventWaitHandle ready = CreateEvent(job.Ready);
        ProcessStartInfo info = new(updater) { Arguments = "--apply-update \"" + jobPath + "\"", UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
        using Process child = Process.Start(info) ?? throw new IOException("Impossibile avviare l'aggiornamento.");
        // A timeout returns false but leaves the child running.
        return ready.WaitOne(TimeSpan.FromSeconds(15));
    }

    internal static void Apply(string jobPath)
    {
        string expected = Path.GetDirectoryName(Path.GetFullPath(Compat.ProcessPath))!;
        // The job must be job.json next to this executable. This path comparison is ordinal and
        // case-sensitive.
        if (Path.GetFullPath(jobPath) != Path.Combine(expected, "job.json")) throw new InvalidDataException("Percorso aggiornamento non valido.");
        RejectReparse(jobPath);
        // The 16384-byte cap is checked before the file is read into memory.
        if (new FileInfo(jobPath).Length > 16384) throw new InvalidDataException("Richiesta aggiornamento troppo grande.");
        UpdateJob job = Json.Deserialize<UpdateJob>(File.ReadAllBytes(jobPath)) ?? throw new InvalidDataException("Richiesta aggiornamento assente.");
        if (!Path.GetFullPath(job.Package.Directory).Equals(expected, StringComparison.OrdinalIgnoreCase) || job.ParentPid <= 0 || job.ParentStarted <= 0 || !ValidEvent(job.Ready))
            throw new InvalidDataException("Richiesta aggiornamento non valida.");
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // Service jobs must run as LocalSystem and target the installed service path. Non-service
        // jobs must not run as LocalSystem.
        if (job.Service != identity.IsSystem || job.Service && !Path.GetFullPath(job.Target).Equals(LaboratoryService.InstalledPath, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Destinazione aggiornamento non autorizzata.");
        if (job.Service && job.VerifyStartupOnly) throw new InvalidDataException("Diagnostica non disponibile per l'aggiornamento del servizio.");
        ClientUpdates.VerifyPackage(job.Package);
        ValidateTarget(job.Target);
        using UpdateLease lease = UpdateLease.TryAcquire(job.Target) ?? throw new IOException("Assistenza in corso: aggiornamento rimandato.");
        // Launch gets its signal only after every check has passed and the lease is held.
        Signal(job.Ready);
        if (job.Service)
        {
            using ServiceController service = new(LaboratoryService.Name);
            // WaitForStatus throws if the service has not stopped within 45 seconds, and that ends
            // Apply before anything is replaced.
            if (service.Status != ServiceControllerStatus.Stopped) { service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45)); }
        }
        WaitForParent(job);
        // Both callbacks release the lease before starting anything, so the started client can
        // take the same lease. The final using disposal is then a no-op, because Dispose runs only
        // once.
        Install(job.Package, job.Target,
            () => { lease.Dispose(); return StartAndConfirm(job.Target, job.Service, job.VerifyStartupOnly); },
            () => { lease.Dispose(); StartPrevious(job.Target, job.Service); });
        ConnectionDiagnostics.Write("update.applied");
    }

    /// <summary>
    /// Puts the package payload in place of target while keeping a backup. start must confirm the
    /// new version, otherwise the backup is restored and restoreStart runs.
    /// </summary>
    internal static void Install(UpdatePackage package, string target, Func<bool> start, Action? restoreStart = null)
    {
        // Random suffixes keep leftovers from earlier attempts from clashing with this run.
        string next = target + ".dalsario-new-" + Guid.NewGuid().ToString("N");
        string backup = target + ".dalsario-previous-" + Guid.NewGuid().ToString("N");
        bool replaced = false;
        try
        {
            ClientUpdates.VerifyPackage(package);
            ValidateTarget(target);
            // The release must be strictly newer. For example, 2.1.0 against an installed 2.1.0
            // throws before anything is copied.
            if (package.Release.Validate() <= Version.Parse(FileVersionInfo.GetVersionInfo(target).FileVersion!))
                throw new InvalidDataException("L'aggiornamento non è più recente della versione installata.");
            File.Copy(package.Payload, next, false);
            UpdateSignature.Verify(next);
            // The hash is taken on the copy that will actually be installed, not on the payload.
            if (!UpdateSignature.HashFile(next).Equals(package.Release.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Copia aggiornamento alterata.");
            File.Replace(next, target, backup);
            // replaced is true only between the swap and a confirmed start, and it tells the catch
            // that a backup exists to restore.
            replaced = true;
            if (!start()) throw new IOException("Avvio della nuova versione non confermato.");
            replaced = false;
            // A leftover backup is logged, but the update still counts as done.
            try { File.Delete(backup); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { ConnectionDiagnostics.Write("update.backup.cleanup.failed", exception); }
        }
        catch
        {
            // The backup is checked again before it is restored. restoreStart runs whether or not
            // a swap happened, and the original exception is rethrown.
            if (replaced) { UpdateSignature.Verify(backup); File.Replace(backup, target, null); ConnectionDiagnostics.Write("update.rolled_back"); }
            restoreStart?.Invoke();
            throw;
        }
        finally { if (File.Exists(next)) File.Delete(next); }
    }

    /// <summary>
    /// A valid target is a local, non-UNC .exe with no reparse point on its path, a valid signature
    /// and one of the two product names.
    /// </summary>
    internal static void ValidateTarget(string target)
    {
        target = Path.GetFullPath(target);
        RejectReparse(target);
        if (new Uri(target).IsUnc || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Destinazione aggiornamento non valida.");
        UpdateSignature.Verify(target);
        string? product = FileVersionInfo.GetVersionInfo(target).ProductName;
        if (product != "DalsaRio Client" && product != "DalsaRio") throw new InvalidDataException("Il file di destinazione non è un client DalsaRio.");
    }

    internal static void RejectReparse(string path)
    {
        // Walks from the path up to the root. For C:\A\b.exe it checks C:\A\b.exe, C:\A and C:\,
        // and then GetDirectoryName returns null and the loop ends. Parts that do not exist are
        // skipped.
        for (string? current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("Percorso aggiornamento con collegamenti non consentito.");
    }

    /// <summary>
    /// Tests write access by creating and deleting a probe file. Only UnauthorizedAccessException
    /// means false; other IO errors propagate.
    /// </summary>
    private static bool CanWriteDirectory(string directory)
    {
        string probe = Path.Combine(directory, ".dalsario-write-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
            File.Delete(probe); return true;
        }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static void WaitForParent(UpdateJob job)
    {
        try
        {
            using Process parent = Process.GetProcessById(job.ParentPid);
            // A different start time means the id was reused, so there is nothing to wait for. A
            // still-running parent fails the update after 90 seconds.
            if (parent.StartTime.ToUniversalTime().Ticks == job.ParentStarted && !parent.WaitForExit(90000))
                throw new IOException("Il programma precedente è ancora in uso.");
        }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// Starts the installed target, or the service, with a fresh event name. It returns true only
    /// if that instance signals through ConfirmStarted within 45 seconds; otherwise it stops the
    /// instance, and Install rolls back.
    /// </summary>
    private static bool StartAndConfirm(string target, bool service, bool verifyStartupOnly)
    {
        string ready = EventPrefix + Guid.NewGuid().ToString("N");
        using EventWaitHandle signal = CreateEvent(ready);
        using FileStream locked = new(target, FileMode.Open, FileAccess.Read, FileShare.Read);
        UpdateSignature.Verify(target);
        Process? process = null;
        try
        {
            if (service)
            {
                using ServiceController serviceController = new(LaboratoryService.Name);
                // The service receives the event name as a start argument.
                serviceController.Start(new[] { "--update-complete", ready });
            }
            else
            {
                process = Process.Start(new ProcessStartInfo(target) { Arguments = "--update-complete " + ready + (verifyStartupOnly ? " --check-update-start" : ""), UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target), WindowStyle = verifyStartupOnly ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal });
            }
            if (signal.WaitOne(TimeSpan.FromSeconds(45))) return true;
            if (service)
            {
                using ServiceController serviceController = new(LaboratoryService.Name);
                if (serviceController.Status != ServiceControllerStatus.Stopped) { serviceController.Stop(); serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
            }
            else if (process is { HasExited: false }) { process.Kill(); process.WaitForExit(5000); }
            return false;
        }
        finally { process?.Dispose(); }
    }

    /// <summary>
    /// Restarts the restored version after a rollback. A plain process gets --skip-update-once; the
    /// service is started without arguments.
    /// </summary>
    private static void StartPrevious(string target, bool service)
    {
        using FileStream locked = new(target, FileMode.Open, FileAccess.Read, FileShare.Read);
        UpdateSignature.Verify(target);
        if (service) { using ServiceController serviceController = new(LaboratoryService.Name); serviceController.Start(); return; }
        Process? process = Process.Start(new ProcessStartInfo(target) { Arguments = "--skip-update-once", UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) });
        process?.Dispose();
    }

    /// <summary>
    /// A valid name is the prefix followed by exactly 32 hex digits, the N format of a Guid.
    /// </summary>
    internal static bool ValidEvent(string name) => name.StartsWith(EventPrefix, StringComparison.Ordinal) && Guid.TryParseExact(name.Substring(EventPrefix.Length), "N", out _);

    /// <summary>
    /// Creates an unsignaled manual-reset event, or opens it if the name already exists. Full
    /// control goes to the current user, LocalSystem and Administrators, so an elevated or service
    /// instance can set it.
    /// </summary>
    private static EventWaitHandle CreateEvent(string name)
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        EventWaitHandleSecurity security = new();
        foreach (SecurityIdentifier sid in new SecurityIdentifier[] { identity.User!, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
            security.AddAccessRule(new EventWaitHandleAccessRule(sid, EventWaitHandleRights.FullControl, AccessControlType.Allow));
        return new EventWaitHandle(false, EventResetMode.ManualReset, name, out _, security);
    }

    internal static void Signal(string name)
    {
        // The name is checked before opening, so a malformed argument never reaches OpenExisting,
        // which throws if the event does not exist.
        if (!ValidEvent(name)) throw new InvalidDataException("Conferma aggiornamento non valida.");
        using EventWaitHandle signal = EventWaitHandle.OpenExisting(name);
        signal.Set();
    }

    internal static void ConfirmStarted(string[] args)
    {
        // Returns quietly when the flag is absent and throws when the flag is the last argument.
        int index = Array.IndexOf(args, "--update-complete");
        if (index < 0) return;
        if (index + 1 >= args.Length) throw new InvalidDataException("Conferma aggiornamento assente.");
        Signal(args[index + 1]);
    }
}

internal sealed class UpdateLease : IDisposable
{
    private readonly Mutex mutex;
    /// <summary>
    /// Set through Interlocked so that the mutex is released and disposed only once.
    /// </summary>
    private int disposed;
    private UpdateLease(Mutex mutex) => this.mutex = mutex;
    internal static UpdateLease? TryAcquire(string path)
    {
        MutexSecurity security = new();
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        security.AddAccessRule(new MutexAccessRule(identity.User!, MutexRights.FullControl, AccessControlType.Allow));
        // Everyone may wait on the mutex and release it, but only the owner, LocalSystem and
        // Administrators get full control.
        security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), MutexRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), MutexRights.FullControl, AccessControlType.Allow));
        // The Global mutex name comes from a hash of the upper-cased full path, so case variants
        // of one path share a single lease across sessions.
        string name = @"Global\DalsaRio-UpdateLease-" + UpdateSignature.Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()));
        Mutex mutex;
        try { mutex = new Mutex(false, name, out _, security); }
        catch (UnauthorizedAccessException) { mutex = Mutex.OpenExisting(name, MutexRights.Modify | MutexRights.Synchronize); }
        bool owned;
        // Takes the mutex without waiting. An abandoned mutex is still owned by this thread, so it
        // counts as acquired.
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        if (owned) return new UpdateLease(mutex);
        mutex.Dispose(); return null;
    }
    /// <summary>
    /// ReleaseMutex throws on a thread that does not own the mutex, so Dispose must run on the
    /// thread that called TryAcquire, as Apply and its callbacks do.
    /// </summary>
    public void Dispose() { if (Interlocked.Exchange(ref disposed, 1) == 0) { mutex.ReleaseMutex(); mutex.Dispose(); } }
}

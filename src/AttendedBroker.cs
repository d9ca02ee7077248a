/*
 * Runs a temporary elevated helper in three roles: the administrator bootstrap, a LocalSystem
 * service, and an agent in the user's session. RunBootstrap makes protected folders under Program
 * Files and copies the running executable into a folder named by a fresh id. It then writes
 * owner.json describing itself and registers a demand-start LocalSystem service whose command line
 * carries that id. RunService reads the configuration back and hosts AttendedBrokerService, which
 * launches the agent in the owner's session. The agent's AcceptAgent and ConfirmAgentReady write
 * the ready file the bootstrap polls for. When the service stops, the service and copied files are
 * deleted, with deletion deferred to reboot for anything still locked.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalsaRio.Desktop {
    internal static class AttendedBroker {
        const uint ServiceAllAccess = 0xF01FF;
        const uint ScManagerConnectAndCreate = 3;
        const uint ServiceWin32OwnProcess = 0x10;
        const uint ServiceDemandStart = 3;
        const uint ServiceErrorNormal = 1;
        const uint MoveFileDelayUntilReboot = 4;

        /// <summary>
        /// Written as owner.json by the bootstrap and read back by the service and agent; the owner
        /// is identified by pid plus start time in UTC ticks, so a later process reusing the pid
        /// does not match.
        /// </summary>
        internal sealed class Configuration {
            public string Id { get; set; } = "";
            public int OwnerPid { get; set; }
            public long OwnerStartedUtc { get; set; }
            public uint SessionId { get; set; }
            public bool VerifySecureDesktop { get; set; }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr OpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr OpenService(IntPtr manager, string name, uint access);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateService(IntPtr manager, string name, string display, uint access, uint type, uint start,
            uint error, string binary, string group, IntPtr tag, string dependencies, string account, string password);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DeleteService(IntPtr service);
        [DllImport("advapi32.dll")] static extern bool CloseServiceHandle(IntPtr handle);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string existing, string destination, uint flags);
        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQueryUserToken(uint session, out IntPtr token);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Every per-assistance folder is built under this path, and VerifyNoReparse guards Program
        /// Files by default.
        /// </summary>
        static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DalsaRio Assistenza", "Temporaneo");
        internal static bool IsAgent { get; private set; }
        internal static bool VerifyingSecureDesktop { get; private set; }
        /// <summary>
        /// Checks the token of the current process, so the answer reflects how this process was
        /// started.
        /// </summary>
        internal static bool IsAdministrator {
            get {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }
        /// <summary>
        /// Example: laboratory true with permanentInstalled true gives false, while a
        /// non-laboratory elevated run that is not the privileged agent gives true when the service
        /// is supported.
        /// </summary>
        internal static bool ShouldBootstrap(bool laboratory, bool permanentInstalled, bool privilegedAgent, bool elevated) {
            return LaboratoryProfile.ServiceSupported && !privilegedAgent && elevated && (!laboratory || !permanentInstalled);
        }
        /// <summary>
        /// Built from the canonical id, so one id always maps to exactly one service name.
        /// </summary>
        internal static string ServiceName(string id) => "DalsaRioAssist-" + ValidateId(id);
        /// <summary>
        /// Accepts only the 32-hex-digit form without dashes and rejects the all-zero Guid, then
        /// returns it re-formatted, so upper-case input comes back lower-case; every folder, file
        /// and service name built from an id passes through here.
        /// </summary>
        static string ValidateId(string id) {
            Guid value;
            if (!Guid.TryParseExact(id, "N", out value) || value == Guid.Empty) throw new InvalidDataException("Identificatore assistenza privilegiata non valido.");
            return value.ToString("N");
        }
        static string Folder(string id) => Path.Combine(Root, ValidateId(id));
        static string Executable(string id) => Path.Combine(Folder(id), "DalsaRio-Client.exe");
        /// <summary>
        /// Requires the full path to lie strictly below the base, then walks from the directory up
        /// through its parents while they are at least as long as the base, throwing on any
        /// existing reparse point; missing levels are skipped, so it also works before the folder
        /// exists.
        /// </summary>
        static void VerifyNoReparse(string directory, string baseDirectory = null) {
            string full = Path.GetFullPath(directory), root = Path.GetFullPath(baseDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Percorso assistenza privilegiata non valido.");
            for (DirectoryInfo info = new DirectoryInfo(full); info != null && info.FullName.Length >= root.Length; info = info.Parent)
                if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Il percorso assistenza non può contenere collegamenti.");
        }
        /// <summary>
        /// The ACL blocks inheritance from the parent and keeps no inherited rules. It grants full
        /// control to SYSTEM and Administrators and, if a reader is given, read and execute, which
        /// children inherit only when inheritRead is true.
        /// </summary>
        static void CreateProtectedDirectory(string directory, string baseDirectory = null, SecurityIdentifier reader = null, bool inheritRead = true) {
            VerifyNoReparse(directory, baseDirectory);
            DirectorySecurity security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (WellKnownSidType type in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid }) {
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(type, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            }
            if (reader != null) security.AddAccessRule(new FileSystemAccessRule(reader, FileSystemRights.ReadAndExecute,
                inheritRead ? (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit) : InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
            Directory.CreateDirectory(directory, security);
            // Applied explicitly so a folder that already existed also ends up with exactly this
            // ACL.
            Directory.SetAccessControl(directory, security);
            // Checked again after creation to catch a link that appeared between the first check
            // and the creation.
            VerifyNoReparse(directory, baseDirectory);
        }
        /// <summary>
        /// Works only when this process is SYSTEM in a non-zero session, using that session user's
        /// token to learn the user's SID. Returns null when not SYSTEM, in session 0, when no token
        /// or user is available, or on the listed errors, which are logged.
        /// </summary>
        internal static string ClipboardCacheForInteractiveUser() {
            using (WindowsIdentity service = WindowsIdentity.GetCurrent()) {
                if (!service.IsSystem) return null;
                IntPtr handle = IntPtr.Zero;
                try {
                    using (Process current = Process.GetCurrentProcess()) {
                        if (current.SessionId == 0 || !WTSQueryUserToken((uint)current.SessionId, out handle)) return null;
                        using (WindowsIdentity interactive = new WindowsIdentity(handle)) {
                            if (interactive.User == null) return null;
                            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                controlled = Path.Combine(common, "DalsaRio Clipboard"), cache = Path.Combine(controlled, interactive.User.Value);
                            // The shared parent grants authenticated users read access only on the
                            // folder itself, not inherited, so each per-user subfolder is readable
                            // only by its own user plus SYSTEM and Administrators.
                            CreateProtectedDirectory(controlled, common, new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), false);
                            CreateProtectedDirectory(cache, common, interactive.User, true);
                            return cache;
                        }
                    }
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                    ex is Win32Exception || ex is SecurityException) {
                    ConnectionDiagnostics.Write("clipboard.interactive-cache.failed", ex);
                    return null;
                } finally { if (handle != IntPtr.Zero) CloseHandle(handle); }
            }
        }
        /// <summary>
        /// Refuses to run unless this executable is exactly the copy inside the id's folder and the
        /// process is LocalSystem.
        /// </summary>
        static Configuration ReadConfiguration(string id) {
            id = ValidateId(id); VerifyNoReparse(Folder(id));
            if (!Path.GetFullPath(DalsaRio.Protocol.Compat.ProcessPath).Equals(Executable(id), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Eseguibile assistenza privilegiata non autorizzato.");
            using (WindowsIdentity current = WindowsIdentity.GetCurrent()) {
                if (!LaboratoryProfile.ServiceSupported || !current.IsSystem) throw new InvalidOperationException("Il componente assistenza richiede il servizio LocalSystem.");
                Configuration configuration = DalsaRio.Protocol.Json.Deserialize<Configuration>(File.ReadAllBytes(Path.Combine(Folder(id), "owner.json"))) ??
                    throw new InvalidDataException("Configurazione assistenza assente.");
                // The session must lie from 1 to int.MaxValue, the range of the signed session ids
                // it is later compared with.
                if (configuration.Id != id || configuration.OwnerPid <= 0 || configuration.OwnerStartedUtc <= 0 || configuration.SessionId == 0 || configuration.SessionId > int.MaxValue)
                    throw new InvalidDataException("Configurazione assistenza non valida.");
                return configuration;
            }
        }
        /// <summary>
        /// True only if the pid still runs, started at the recorded tick value and sits in the
        /// recorded session; a missing or inaccessible process counts as gone.
        /// </summary>
        internal static bool OwnerAlive(Configuration configuration) {
            try {
                using (Process owner = Process.GetProcessById(configuration.OwnerPid)) {
                    return !owner.HasExited && owner.StartTime.ToUniversalTime().Ticks == configuration.OwnerStartedUtc &&
                        owner.SessionId == configuration.SessionId;
                }
            } catch (Exception ex) when (ex is ArgumentException || ex is Win32Exception || ex is InvalidOperationException) {
                return false;
            }
        }
        /// <summary>
        /// Requires the caller to be in the configured session while the owner is alive, then sets
        /// the flags ConfirmAgentReady reads; like ReadConfiguration, it needs a LocalSystem
        /// process.
        /// </summary>
        internal static void AcceptAgent(string id) {
            Configuration configuration = ReadConfiguration(id);
            using (Process current = Process.GetCurrentProcess()) {
                if (current.SessionId != configuration.SessionId || !OwnerAlive(configuration))
                    throw new InvalidOperationException("La finestra di assistenza iniziale non è più attiva.");
                IsAgent = true; VerifyingSecureDesktop = configuration.VerifySecureDesktop;
                ConnectionDiagnostics.Write("attended.agent.started.session=" + current.SessionId, null);
            }
        }
        /// <summary>
        /// Does nothing unless AcceptAgent succeeded; the ready file releases RunBootstrap's
        /// polling loop, and verification starts only when the configuration asked for it and a
        /// form is given.
        /// </summary>
        internal static void ConfirmAgentReady(string id, Form verificationForm = null) {
            if (IsAgent) File.WriteAllText(Path.Combine(Folder(id), "ready"), "ready");
            if (IsAgent && VerifyingSecureDesktop && verificationForm != null)
                SecureDesktopVerification.Start(Path.Combine(Folder(id), "uac-verification.json"), verificationForm);
        }
        /// <summary>
        /// Must run in session 0 with the owner alive; ServiceBase.Run blocks until the service
        /// stops.
        /// </summary>
        internal static void RunService(string id) {
            Configuration configuration = ReadConfiguration(id);
            using (Process current = Process.GetCurrentProcess()) {
                if (current.SessionId != 0 || !OwnerAlive(configuration)) throw new InvalidOperationException("Avvio servizio assistenza non valido.");
                ServiceBase.Run(new AttendedBrokerService(configuration));
            }
        }
        internal static void RunBootstrap(string[] startupArguments) {
            if (!IsAdministrator) throw new InvalidOperationException("Windows deve autorizzare il controllo amministrativo.");
            // Parsed before anything is created, so a bad argument fails without leaving folders
            // or a service behind.
            string verificationDestination = VerificationReportArgument(startupArguments);
            using (Process current = Process.GetCurrentProcess()) {
                // A fresh random id per run keeps folder, executable and service name unique and
                // ties them together.
                string id = Guid.NewGuid().ToString("N"), folder = Folder(id), executable = Executable(id), name = ServiceName(id);
                bool serviceCreated = false;
                try {
                    // Each level is created and given the protected ACL in turn, from the parent
                    // of Root down to the id folder.
                    CreateProtectedDirectory(Path.GetDirectoryName(Root));
                    CreateProtectedDirectory(Root); CreateProtectedDirectory(folder);
                    // Overwrite is off, so the copy fails if the fresh folder somehow already
                    // holds an executable.
                    File.Copy(DalsaRio.Protocol.Compat.ProcessPath, executable, false);
                    File.SetAttributes(executable, FileAttributes.Normal);
                    UpdateSignature.Verify(executable);
                    // A null lease means another assistance already holds the running executable,
                    // so the run stops before any service exists.
                    using (UpdateLease lease = UpdateLease.TryAcquire(DalsaRio.Protocol.Compat.ProcessPath)) {
                        if (lease == null) throw new IOException("Il programma è già impegnato in un'assistenza.");
                        Configuration configuration = new Configuration { Id = id, OwnerPid = current.Id,
                            OwnerStartedUtc = current.StartTime.ToUniversalTime().Ticks, SessionId = (uint)current.SessionId,
                            VerifySecureDesktop = verificationDestination != null };
                        File.WriteAllText(Path.Combine(folder, "owner.json"), DalsaRio.Protocol.Json.Serialize(configuration));
                        IntPtr manager = OpenSCManager(null, null, ScManagerConnectAndCreate);
                        if (manager == IntPtr.Zero) throw new Win32Exception();
                        try {
                            // The binary path is quoted and carries the id, which
                            // ReadConfiguration later checks against the running path and
                            // owner.json.
                            IntPtr service = CreateService(manager, name, "DalsaRio - Assistenza amministrativa temporanea", ServiceAllAccess,
                                ServiceWin32OwnProcess, ServiceDemandStart, ServiceErrorNormal, "\"" + executable + "\" --attended-service " + id, null,
                                IntPtr.Zero, null, "LocalSystem", null);
                            // serviceCreated is set as soon as creation succeeds, so the finally
                            // block deletes the service even if starting it fails.
                            if (service == IntPtr.Zero) throw new Win32Exception(); serviceCreated = true; CloseServiceHandle(service);
                        } finally { CloseServiceHandle(manager); }
                        using (ServiceController controller = new ServiceController(name)) {
                            // WaitForStatus throws a timeout if the service is not running within
                            // 20 seconds.
                            controller.Start(); controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                            Stopwatch readiness = Stopwatch.StartNew(); string readyFile = Path.Combine(folder, "ready");
                            // Polls every 100 ms for the agent's ready file and gives up once the
                            // service has stopped or 30 seconds have passed.
                            while (!File.Exists(readyFile)) {
                                controller.Refresh();
                                if (controller.Status == ServiceControllerStatus.Stopped || readiness.Elapsed > TimeSpan.FromSeconds(30))
                                    throw new IOException("Il controllo amministrativo non è riuscito ad aprire la finestra di assistenza.");
                                Thread.Sleep(100);
                            }
                            ConnectionDiagnostics.Write("attended.bootstrap.ready", null); UpdateInstaller.ConfirmStarted(startupArguments);
                            // Blocks, checking every 500 ms, until the service stops on its own;
                            // only then is cleanup in the finally block run.
                            do { Thread.Sleep(500); controller.Refresh(); } while (controller.Status != ServiceControllerStatus.Stopped);
                            if (verificationDestination != null) {
                                // CreateNew means an existing file at the destination is never
                                // overwritten.
                                using (FileStream source = File.OpenRead(Path.Combine(folder, "uac-verification.json")))
                                using (FileStream destination = new FileStream(verificationDestination, FileMode.CreateNew,
                                    FileAccess.Write, FileShare.None)) source.CopyTo(destination);
                            }
                        }
                    }
                } finally { if (serviceCreated) RemoveService(name); CleanupFiles(id); }
            }
        }
        /// <summary>
        /// Without the flag returns null. Otherwise the flag must appear exactly once and be
        /// followed by a non-blank value, which is made absolute against the current directory. It
        /// must be a local, non-UNC path ending in .json that does not exist yet, inside an
        /// existing folder.
        /// </summary>
        internal static string VerificationReportArgument(string[] args) {
            int index = Array.IndexOf(args, "--verify-uac-report");
            if (index < 0) return null;
            if (args.Count(argument => argument == "--verify-uac-report") != 1 || index + 1 >= args.Length ||
                string.IsNullOrWhiteSpace(args[index + 1])) throw new InvalidDataException("Destinazione verifica UAC assente.");
            string destination = Path.GetFullPath(args[index + 1]);
            if (new Uri(destination).IsUnc || !destination.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                File.Exists(destination) || Directory.Exists(destination) || !Directory.Exists(Path.GetDirectoryName(destination)))
                throw new InvalidDataException("Scegli un nuovo file JSON locale per la verifica UAC.");
            UpdateInstaller.RejectReparse(destination); return destination;
        }
        /// <summary>
        /// Stops the service if needed (up to 15 s), then deletes it; if OpenService fails nothing
        /// is deleted. Errors are logged rather than thrown, so the caller's file cleanup still
        /// runs.
        /// </summary>
        static void RemoveService(string name) {
            try {
                using (ServiceController controller = new ServiceController(name)) {
                    controller.Refresh();
                    if (controller.Status != ServiceControllerStatus.Stopped) { controller.Stop(); controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15)); }
                }
                IntPtr manager = OpenSCManager(null, null, 1), service = IntPtr.Zero;
                if (manager == IntPtr.Zero) throw new Win32Exception();
                try { service = OpenService(manager, name, 0x10000); if (service != IntPtr.Zero && !DeleteService(service)) throw new Win32Exception(); }
                finally { if (service != IntPtr.Zero) CloseServiceHandle(service); CloseServiceHandle(manager); }
            } catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception || ex is System.ServiceProcess.TimeoutException) {
                ConnectionDiagnostics.Write("attended.cleanup.service.failed", ex);
            }
        }
        /// <summary>
        /// Called from inside the running service; failures are ignored because the service is
        /// already stopping.
        /// </summary>
        static void MarkForDeletion(string name) {
            IntPtr manager = OpenSCManager(null, null, 1);
            if (manager == IntPtr.Zero) return;
            try {
                IntPtr service = OpenService(manager, name, 0x10000);
                if (service != IntPtr.Zero) { DeleteService(service); CloseServiceHandle(service); }
            } finally { CloseServiceHandle(manager); }
        }
        /// <summary>
        /// A null destination with the delay flag queues deletion for the next restart; the files
        /// are queued before the folder so the folder is empty when its turn comes.
        /// </summary>
        static void QueueFileCleanup(string id) {
            string folder = Folder(id); VerifyNoReparse(folder);
            foreach (string name in new[] { "ready", "owner.json", "uac-verification.json", "DalsaRio-Client.exe" })
                MoveFileEx(Path.Combine(folder, name), null, MoveFileDelayUntilReboot);
            MoveFileEx(folder, null, MoveFileDelayUntilReboot);
        }
        /// <summary>
        /// Retries up to 50 times, 100 ms apart (about 5 s), because the copied executable can stay
        /// locked briefly after its processes exit. File.Delete does not fail on a file already
        /// gone, so each retry can start over. After the last failure everything is queued for
        /// reboot instead.
        /// </summary>
        static void CleanupFiles(string id) {
            string folder = Folder(id); VerifyNoReparse(folder);
            for (int attempt = 0; attempt < 50; attempt++) {
                try {
                    foreach (string name in new[] { "ready", "owner.json", "uac-verification.json", "DalsaRio-Client.exe" }) File.Delete(Path.Combine(folder, name));
                    if (Directory.Exists(folder)) Directory.Delete(folder, false);
                    return;
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                    if (attempt == 49) { ConnectionDiagnostics.Write("attended.cleanup.files.deferred", ex); QueueFileCleanup(id); }
                    else Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// State: worker runs the watch loop, agent holds the launched process until StopAgent
        /// takes it, and stop ends the loop from OnStop.
        /// </summary>
        sealed class AttendedBrokerService : ServiceBase {
            readonly Configuration configuration;
            Task worker;
            Process agent;
            readonly CancellationTokenSource stop = new CancellationTokenSource();
            internal AttendedBrokerService(Configuration configuration) {
                this.configuration = configuration; ServiceName = AttendedBroker.ServiceName(configuration.Id);
                CanStop = true; CanShutdown = true; AutoLog = false;
            }
            protected override void OnStart(string[] args) {
                // OnStart returns at once; the loop launches the agent in the owner's session,
                // then checks every 500 ms until stop is requested, the owner is gone or the agent
                // exits.
                worker = Task.Run(async () => {
                    try {
                        if (!AttendedBroker.OwnerAlive(configuration)) return;
                        agent = LaboratoryService.LaunchSystemProcess(configuration.SessionId, Executable(configuration.Id), "--attended-agent " + configuration.Id + " --skip-update-once");
                        while (!stop.IsCancellationRequested && AttendedBroker.OwnerAlive(configuration) && !agent.HasExited) await Task.Delay(500, stop.Token);
                    } catch (OperationCanceledException) {
                    } catch (Exception ex) { ConnectionDiagnostics.Write("attended.service.agent.failed", ex); } finally { StopAgent(); }
                });
                // Whenever the worker ends for any reason the service stops itself, which also
                // ends RunBootstrap's wait.
                worker.ContinueWith(_ => { try { Stop(); } catch (InvalidOperationException) { } }, TaskScheduler.Default);
            }
            void StopAgent() {
                // The exchange ensures the process is killed and disposed only once even if
                // several paths call this.
                Process process = Interlocked.Exchange(ref agent, null);
                if (process == null) return;
                try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } }
                catch (InvalidOperationException) { } finally { process.Dispose(); }
            }
            protected override void OnStop() {
                stop.Cancel();
                // Waits at most 10 seconds for the worker to finish killing the agent.
                try { worker?.Wait(10000); } catch (AggregateException) { }
                // With the owner gone, no bootstrap remains to clean up, so the service marks
                // itself for deletion and queues its files for reboot.
                if (!AttendedBroker.OwnerAlive(configuration)) { MarkForDeletion(ServiceName); QueueFileCleanup(configuration.Id); }
            }
            protected override void OnShutdown() => OnStop();
            protected override void Dispose(bool disposing) { if (disposing) stop.Dispose(); base.Dispose(disposing); }
        }
    }
}

/*
 * Decides which main form the process shows and swaps it when the network changes. The constructor
 * opens the first form for the given mode and starts the three-second timer only if that worked.
 * Timer ticks and address-change events both lead into RefreshAsync. When the probe reports a new
 * mode, RefreshAsync closes and disposes the old form, releases the laboratory mutex and calls
 * OpenForm again. The checking, changing and exiting flags are shared by these paths on the UI
 * thread, and ExitThreadCore tears everything down once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalsaRio.Desktop {
//
// Keeps the main form in step with the network: customer or laboratory. A laboratory
// instance without the local service holds a per-session mutex, and a network change
// closes the current form and opens the one for the new mode.
//
internal sealed class ClientApplicationContext : ApplicationContext {
    private readonly bool automatic;
    private readonly Func<Task<ClientNetworkMode>> probe;
    private readonly Func<bool> serviceInstalled;
    private readonly Func<bool, bool, MainForm> createForm;
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer {Interval = 3000};
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    private MainForm? form;
    private Mutex? instance;
    internal ClientNetworkMode Mode {get; private set;}
    internal MainForm? CurrentForm => form;
    internal bool Exiting => exiting;
    /// <summary>
    /// checking stops refreshes from overlapping, since a tick every 3000 ms can arrive while a
    /// probe is still pending. changing tells the FormClosed handler that a close is a swap and not
    /// a user exit.
    /// </summary>
    private bool checking;
    private bool changing;
    private bool exiting;

    /// <summary>
    /// Null delegates fall back to real detection, tied to the lifetime token so that
    /// ExitThreadCore cancels a probe in flight. They also fall back to the installed-service check
    /// and to a MainForm built from the automatic flag and the service result.
    /// </summary>
    public ClientApplicationContext(ClientNetworkMode mode, bool automatic, Func<Task<ClientNetworkMode>>? probe = null, Func<bool>? serviceInstalled = null, Func<bool, bool, MainForm>? createForm = null) {
        Mode = mode;
        this.automatic = automatic;
        this.probe = probe ?? (() => ClientNetwork.DetectAsync(lifetime.Token));
        this.serviceInstalled = serviceInstalled ?? (() => LaboratoryService.Installed);
        this.createForm = createForm ?? ((agent, management) => new MainForm(false, !management, agent, management));
        timer.Tick += async (_, _) => await RefreshAsync();
        NetworkChange.NetworkAddressChanged += NetworkChanged;
        if (OpenForm()) timer.Start();
    }

    private bool OpenForm() {
        LaboratoryProfile.Select(Mode);
        // In automatic mode only the laboratory is served; any other mode ends the application
        // instead of showing a form.
        if (automatic && Mode != ClientNetworkMode.Laboratory) {
            ExitThread();
            return false;
        }

        // With the local service installed, an interactive laboratory instance takes no mutex at
        // all.
        var service = Mode == ClientNetworkMode.Laboratory && !automatic && serviceInstalled();
        if (Mode == ClientNetworkMode.Laboratory && !service) {
            try {
                // The name ends in the session id, so one laboratory instance is allowed per
                // session. initiallyOwned is true, so a second instance sees owner false and
                // exits.
                instance = new Mutex(true, @"Global\DalsaRioLaboratory-" + Process.GetCurrentProcess().SessionId, out var owner);
                if (!owner) {instance.Dispose(); instance = null; ExitThread(); return false;}
            } catch (UnauthorizedAccessException) {
                ExitThread(); return false;
            }
        }

        form = createForm(automatic, service);
        // A user closing the form ends the application; closes made by RefreshAsync set changing
        // first and are ignored.
        form.FormClosed += (_, _) => {if (!changing) ExitThread();};
        form.Show();
        return true;
    }

    // Windows delivers this on a system thread. Hop to the UI.
    private void NetworkChanged(object? sender, EventArgs args) {
        var current = form;
        if (exiting || current is null || !current.IsHandleCreated) return;
        // The handle can still be destroyed between the check and BeginInvoke, and the catch
        // absorbs that case.
        try {current.BeginInvoke(new Action(async () => await RefreshAsync()));}
        catch (InvalidOperationException) {}
    }

    internal async Task RefreshAsync() {
        if (checking || exiting) return;
        checking = true;
        try {
            ClientNetworkMode next;
            // A probe that throws an I/O, cancellation or socket error counts as the customer
            // network.
            try {next = await probe();}
            catch (Exception ex) when (ex is IOException or OperationCanceledException or SocketException) {next = ClientNetworkMode.Customer;}
            // exiting is re-read after each await, because ExitThreadCore may run while the probe
            // or the form close is pending.
            if (exiting || next == Mode) return;
            changing = true;
            // Stop everything that is using the old data first.
            if (form is not null) {
                await form.CloseForNetworkChangeAsync();
                form.Dispose();
                form = null;
            }
            // Example: going from Customer to Laboratory closes the customer form and finds no
            // mutex to release. It then sets Mode, and OpenForm creates the session mutex.
            ReleaseInstance();
            if (exiting) return;
            Mode = next;
            OpenForm();
        }
        finally {changing = false; checking = false;}
    }

    private void ReleaseInstance() {
        if (instance is null) return;
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex;
        // the handle is disposed either way.
        try {instance.ReleaseMutex();} catch (ApplicationException) {}
        instance.Dispose();
        instance = null;
    }

    protected override void ExitThreadCore() {
        // ExitThread from OpenForm, FormClosed and Dispose all land here, so the teardown runs
        // only once.
        if (exiting) return;
        exiting = true;
        timer.Stop();
        lifetime.Cancel();
        // The static NetworkChange event would otherwise keep calling into this context after
        // exit.
        NetworkChange.NetworkAddressChanged -= NetworkChanged;
        ReleaseInstance();
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            ExitThreadCore();
            timer.Dispose();
            form?.Dispose();
            lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
}
}

/*
 * Watches local mouse input and derives the machine identity. LocalMouseMonitor runs its own
 * background thread. That thread installs a low-level mouse hook, pumps its own messages so the
 * hook gets called, and passes mouse flags to MousePriority. When the secure desktop is reachable,
 * the thread re-attaches the input desktop each cycle and unhooks whenever that fails.
 * MachineIdentity hashes the Windows MachineGuid into the device key that LinkConnection sends.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DalsaRio.Desktop;
sealed class LocalMouseMonitor : IDisposable
{
    readonly MousePriority priority;
    readonly Thread thread;
    readonly ManualResetEventSlim stop = new(false);
    /// <summary>
    /// Held in a field so the delegate stays alive while the native hook points to it.
    /// </summary>
    readonly HookProc callback;
    IntPtr hook;
    /// <summary>
    /// Written by the monitor thread and read by other threads through Ready.
    /// </summary>
    volatile bool ready;
    internal bool Ready => ready;
    public LocalMouseMonitor(MousePriority priority)
    {
        this.priority = priority; callback = OnMouse;
        thread = new Thread(Run) { IsBackground = true, Name = "DalsaRio local mouse" };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }
    void Run()
    {
        // Declared outside the try, so it is disposed only after the finally has removed the hook.
        using var desktop = new DesktopAttachment(171);
        var nextError = DateTime.MinValue;
        try
        {
            while (!stop.IsSet)
            {
                if (LaboratoryDesktop.CanAccessSecureDesktop && !desktop.TryAttachInput(Unhook))
                    Unhook();
                else if (hook == IntPtr.Zero)
                {
                    hook = SetWindowsHookEx(14, callback, GetModuleHandle(null), 0);
                    ready = hook != IntPtr.Zero;
                    // Failures are retried every cycle but logged at most once every 5 seconds.
                    if (!ready && DateTime.UtcNow >= nextError) { ConnectionDiagnostics.Write("mouse.monitor.failed", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error())); nextError = DateTime.UtcNow.AddSeconds(5); }
                }
                // The low-level hook is delivered through this thread's message loop, so pending messages are pumped here.
                while (PeekMessage(out var message, IntPtr.Zero, 0, 0, 1)) { TranslateMessage(ref message); DispatchMessage(ref message); }
                // Polls every 10 ms, so a Dispose call is noticed within one cycle.
                stop.Wait(10);
            }
        }
        finally { Unhook(); }
    }
    IntPtr OnMouse(int code, IntPtr message, IntPtr data)
    {
        // Negative codes and other message ids skip processing but are still passed on to the next
        // hook.
        if (code >= 0 && message.ToInt64() == 0x0200)
        {
            var mouse = Marshal.PtrToStructure<MouseData>(data);
            priority.Observe(0x0200, mouse.Flags);
        }
        return CallNextHookEx(hook, code, message, data);
    }
    void Unhook()
    {
        ready = false;
        if (hook != IntPtr.Zero) { UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
    }
    /// <summary>
    /// stop is disposed only if the thread ended within 2 seconds, because a thread that is still
    /// running keeps waiting on it.
    /// </summary>
    public void Dispose() { stop.Set(); if (thread.Join(2000)) stop.Dispose(); }
    delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);
    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetWindowsHookEx(int type, HookProc callback, IntPtr module, uint thread);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string? name);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
    [DllImport("user32.dll")] static extern bool PeekMessage(out Message message, IntPtr window, uint min, uint max, uint remove);
    [DllImport("user32.dll")] static extern bool TranslateMessage(ref Message message);
    [DllImport("user32.dll")] static extern IntPtr DispatchMessage(ref Message message);
    struct Message { public IntPtr Window; public uint Id; public UIntPtr WParam; public IntPtr LParam; public uint Time; public int X; public int Y; public uint Private; }
    struct MouseData { public int X; public int Y; public uint Data; public uint Flags; public uint Time; public UIntPtr Extra; }
}
static class MachineIdentity
{
    public static string Key()
    {
        using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // Throws IOException when the value is missing or is not a GUID. The 64-bit view is read
        // whatever the bitness of the process.
        if (!Guid.TryParse(key?.GetValue("MachineGuid") as string, out var id)) throw new IOException("Identità Windows del computer non disponibile.");
        using var sha = System.Security.Cryptography.SHA256.Create();
        // The same machine always gives the same key: SHA-256 of a fixed prefix plus the dashed
        // GUID, returned as 64 uppercase hex characters.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("DalsaRio/device/v1/" + id.ToString("D")))).Replace("-", "");
    }
}

/*
 * Desktop access used by the secure-desktop check and the local mouse monitor. LaboratoryDesktop
 * moves a worker thread onto the input desktop (DesktopAttachment), which only a LocalSystem agent
 * can reach. NativeInput checks that synthetic input is accepted. DxgiScreenCapture is a plain
 * stand-in for the DXGI duplication capture: it copies the screen through GDI and keeps the same
 * members, so the check runs; it records the failure code when the copy fails.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DalsaRio.Desktop;

internal static class LaboratoryDesktop
{
    [ThreadStatic] static DesktopAttachment? attachment;

    /// <summary>Only a LocalSystem process can open the secure (UAC) desktop.</summary>
    internal static bool CanAccessSecureDesktop
    {
        get
        {
            try { using var identity = WindowsIdentity.GetCurrent(); return identity.IsSystem; }
            catch (Exception ex) when (ex is PlatformNotSupportedException or NotSupportedException or System.Security.SecurityException) { return false; }
        }
    }

    internal static string LastAttachOperation => attachment?.LastOperation ?? "";
    internal static int LastAttachError => attachment?.LastError ?? 0;

    internal static bool PrepareThread(Action beforeDesktopChange)
    {
        attachment ??= new DesktopAttachment();
        try { return attachment.TryAttachInput(beforeDesktopChange); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    internal static void ReleaseThread() { attachment?.Dispose(); attachment = null; }
}

internal sealed class NativeInput
{
    bool enabled;

    internal void SetEnabled(bool value) => enabled = value;

    /// <summary>Sends a zero mouse movement; a refusal (blocked or wrong desktop) throws Win32Exception.</summary>
    internal void VerifyNoOp()
    {
        if (!enabled) throw new InvalidOperationException("Input non abilitato.");
        var input = new Input { Type = 0 };
        if (SendInput(1, new[] { input }, Marshal.SizeOf<Input>()) != 1) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Input { public int Type; public int X, Y; public uint Data, Flags, Time; public IntPtr Extra; long padding; }
    [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint count, Input[] inputs, int size);
}

internal sealed class DxgiScreenCapture : IDisposable
{
    internal int LastFailureHResult { get; private set; }

    internal bool TryCopy(Graphics target, Rectangle bounds, int width, int height)
    {
        try
        {
            using var screen = new Bitmap(bounds.Width, bounds.Height);
            using (var graphics = Graphics.FromImage(screen)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            target.InterpolationMode = InterpolationMode.HighQualityBilinear;
            target.DrawImage(screen, new Rectangle(0, 0, width, height));
            LastFailureHResult = 0;
            return true;
        }
        catch (Exception ex) when (ex is ExternalException or ArgumentException)
        {
            LastFailureHResult = Marshal.GetHRForException(ex);
            return false;
        }
    }

    public void Dispose() { }
}

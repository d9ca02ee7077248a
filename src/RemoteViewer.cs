/*
 * Shows the client's remote screen to the technician and turns local mouse and keyboard input into
 * InputCommand values passed to the send callback. Frames arrive through Present, possibly off the
 * UI thread. Only the newest frame for the selected monitor is kept, and it is marshalled to the
 * canvas with at most one pending BeginInvoke. Remote control is live only when SetPermission has
 * allowed it and a frame for the chosen monitor has been shown. Changing monitor clears the canvas
 * and blocks input again until that happens. RemoteCanvas letterboxes the frame, scales pointer
 * positions to 0–65535, throttles moves and synthesizes a Ctrl+V after PreparePaste.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalsaRio.Desktop;

using Protocol;

internal sealed class RemoteViewer : Form
{
    private readonly Action<InputCommand> send;
    private readonly RemoteCanvas canvas = new() { Dock = DockStyle.Fill };
    private readonly Label status = new () { Text = "Attesa dello schermo del cliente…", Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(8) };
    private readonly ComboBox monitors = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly Label control = new() { Text = "Attendo il collegamento…", AutoSize = true, ForeColor = BrandTheme.Primary, Margin = new Padding(12, 8, 8, 0) };
    private readonly Button blockLocal = new() { Text = "Blocca comandi cliente", AutoSize = true, Enabled = false };
    /// <summary>
    /// fillingMonitors stops SetMonitors from sending monitor commands while it refills the list.
    /// waitingForMonitor stays true from a monitor switch until the first matching frame is shown.
    /// </summary>
    private bool localBlocked, remoteControl, fillingMonitors, waitingForMonitor = true;
    /// <summary>
    /// Present reads this inside its lock on the frame-delivering thread, while the UI thread
    /// writes it.
    /// </summary>
    private volatile int desiredMonitor;
    /// <summary>
    /// frameGate guards pendingFrame, pendingFrameMonitor and postPending, which are shared between
    /// Present's caller and the posted UI callback.
    /// </summary>
    private readonly object frameGate = new();
    private Bitmap? pendingFrame;
    private int pendingFrameMonitor;
    private bool postPending;
    public event Action<bool>? LocalInputBlockRequested;
    public event Action? StopRequested;
    public RemoteViewer(Action<InputCommand> send,Func<Task> preparePaste)
    {
        this.send = send; Text = "DalsaRio · Schermo del cliente";Icon=BrandTheme.Icon; ClientSize = new Size(1200, 800); MinimumSize = new Size(740, 500); StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10F); BackColor = BrandTheme.Surface;
        FlowLayoutPanel actions = new () { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        Button stop = new() { Text = "Termina assistenza", AutoSize = true, BackColor = Color.FromArgb(180, 43, 52), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; BrandTheme.StyleButton(stop,true);
        actions.Controls.Add(monitors); actions.Controls.Add(control); actions.Controls.Add(stop);
        BrandTheme.StyleButton(blockLocal,false); actions.Controls.Add(blockLocal);
        // The button stays disabled until SetLocalInputBlock reports the outcome. The request asks
        // for the opposite of the current state.
        blockLocal.Click += (_,_) => { blockLocal.Enabled=false; LocalInputBlockRequested?.Invoke(!localBlocked); };
        Panel statusBar = new () { Dock = DockStyle.Bottom, Height = 42 };
        statusBar.Controls.Add(status);
        Controls.Add(canvas); Controls.Add(statusBar); Controls.Add(actions);
        canvas.Input += command =>
        {
            // Release commands pass through even in view-only mode, so keys or buttons held on the
            // client are always freed.
            if (command.Kind == "release" || remoteControl) send(command);
        };
        canvas.PreparePaste = preparePaste;
        canvas.PasteError += value=>status.Text=value;
        monitors.SelectedIndexChanged += (_, _) =>
        {
            if (!fillingMonitors && monitors.SelectedItem is MonitorChoice choice)
            {
                desiredMonitor=choice.Info.Index;
                waitingForMonitor = true;
                canvas.ControlEnabled = false;
                canvas.ClearFrame();
                // Releasing before switching keeps keys and buttons held on the old monitor from
                // staying pressed. Control stays off until Present shows a frame for the new
                // monitor.
                send(new InputCommand("release", X: 0, Y: 0, Key: 0, Button: 0, Delta: 0, Pressed: false));
                send(new InputCommand("monitor", X: 0, Y: 0, Key: choice.Info.Index, Button: 0, Delta: 0, Pressed: false));
            }
        };
        stop.Click += (_, _) => StopRequested?.Invoke();
        FormClosed += (_, _) =>
        {
 // Disposes a frame that was queued but never displayed. The lock keeps this from racing Present.
 lock(frameGate){ pendingFrame?.Dispose();pendingFrame=null; }
            StopRequested?.Invoke();
        };
        // Sends a release whenever the window loses activation, since key-up events will then go
        // to another window.
        Deactivate += (_, _) => send(new InputCommand("release", X: 0, Y: 0, Key: 0, Button: 0, Delta: 0, Pressed: false));
    }
    public void SetPermission(bool allowed)
    {
        remoteControl = allowed; control.Text = allowed ? "Mouse e tastiera attivi" : "Solo visualizzazione";
        // Even with permission, input stays off while waiting for the first frame of the selected
        // monitor.
        canvas.ControlEnabled = allowed&&!waitingForMonitor;
        status.Text = allowed ? "Collegamento cifrato · fai clic sullo schermo per controllare il PC" : "Solo visualizzazione · il cliente può abilitare mouse e tastiera";
    }
    public void SetStatus(string value) => status.Text = value;
    /// <summary>Tells the technician whether this window's session now shares the clipboard.</summary>
    public void SetClipboardFocus(bool enabled) => status.Text = enabled ? "Copia/incolla attivo per questo cliente." : "Copia/incolla attivo in un'altra sessione.";
    public void SetLocalInputBlock(bool blocked,bool available,string? error)
    {
        localBlocked=blocked;blockLocal.Enabled=available;blockLocal.Text=blocked?"Sblocca comandi cliente":"Blocca comandi cliente";
        if(!string.IsNullOrWhiteSpace(error))status.Text=error;else if(blocked)status.Text="Mouse e tastiera del cliente bloccati. Il cliente può sbloccare con Ctrl+Alt+Canc.";
    }
    public void SetMonitors(MonitorInfo[] values)
    {
        // Setting SelectedIndex below raises SelectedIndexChanged. The fillingMonitors flag makes
        // that handler ignore it.
        fillingMonitors = true; monitors.Items.Clear();
        foreach (MonitorInfo item in values.Take(32)) monitors.Items.Add(new MonitorChoice(item));
        // Reselects the entry matching desiredMonitor. If none matches, FindIndex returns -1 and
        // Math.Max picks the first entry.
        if (monitors.Items.Count > 0) monitors.SelectedIndex = Math.Max(0, monitors.Items.Cast<MonitorChoice>().ToList().FindIndex(item => item.Info.Index == desiredMonitor));
        fillingMonitors = false;
    }
    /// <summary>
    /// Takes ownership of frame and disposes it when it is not displayed. For example, if three
    /// frames arrive before the UI thread runs, the first two are disposed and only one callback is
    /// posted.
    /// </summary>
    public void Present(Bitmap frame,int monitor)
    {
        lock(frameGate)
        {
            // Frames for a monitor other than the one requested, or arriving after the handle is
            // gone, are dropped at once.
            if(IsDisposed||Disposing||!IsHandleCreated||monitor!=desiredMonitor){frame.Dispose();return;}
            pendingFrame?.Dispose();
            pendingFrame=frame;
            pendingFrameMonitor=monitor;
            // A callback is already queued, and it will pick up the frame just stored.
            if(postPending) return;
            postPending=true;
        }
        try
        {
            BeginInvoke(() =>
            {
                Bitmap? value;
                int ownerMonitor;
                lock(frameGate)
                {
                    value=pendingFrame;ownerMonitor=pendingFrameMonitor;pendingFrame=null;postPending=false;
                }
                if(value is null) return;
                // Checks the monitor again, since the selection may have changed after the frame
                // was queued.
                if(IsDisposed||ownerMonitor!=desiredMonitor){value.Dispose();return;}
                canvas.Present(value);waitingForMonitor=false;canvas.ControlEnabled=remoteControl;
            });
        }
        catch(InvalidOperationException)
        {
            // BeginInvoke throws InvalidOperationException when the window handle is unavailable.
            // Clearing postPending lets later frames try again.
            lock(frameGate) { pendingFrame?.Dispose(); pendingFrame=null; postPending=false; }
        }
    }
    private sealed record MonitorChoice(MonitorInfo Info)
    {
        public override string ToString() => $"{Info.Name} · {Info.Width} × {Info.Height}";
    }
}

internal sealed class RemoteCanvas : Control
{
    private Bitmap? image;
    private long lastMove;
    private bool pasting;
    private int focusGeneration;
    [Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] public bool ControlEnabled { get; set; }
    public event Action<InputCommand>? Input;
    public Func<Task>? PreparePaste{get;set;}
    public event Action<string>? PasteError;

    public RemoteCanvas()
    {
        DoubleBuffered = true; BackColor = Color.FromArgb(18, 26, 40); TabStop = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint, true);
    }
    /// <summary>
    /// Takes ownership of value and disposes the previously shown bitmap.
    /// </summary>
    public void Present(Bitmap value) { Bitmap? old = image;image = value; old?.Dispose(); Invalidate(); }
    public void ClearFrame() { Bitmap? old=image; image=null; old?.Dispose(); Invalidate(); }
    /// <summary>
    /// Scales the image to fit while keeping its aspect ratio, and centres it. For example, a
    /// 1920×1080 frame in a 1200×758 client gives scale 0.625, a 1200×675 rectangle and a top
    /// offset of 41.
    /// </summary>
    private Rectangle ImageBounds
    {
        get
        {
            if (image is null || ClientSize.Width == 0 || ClientSize.Height == 0) return Rectangle.Empty;
            double scale = Math.Min((double)ClientSize.Width / image.Width, (double)ClientSize.Height / image.Height);
            int width = Math.Max(1, (int)(image.Width * scale)), height = Math.Max(1, (int)(image.Height * scale));
            return new Rectangle((Width - width) / 2, (Height - height) / 2, width, height);
        }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (image is not null) e.Graphics.DrawImage(image, ImageBounds);
        else TextRenderer.DrawText(e.Graphics, "In attesa dello schermo…", Font, ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
    private bool MovePointer(Point location)
    {
        Rectangle bounds = ImageBounds; if (!ControlEnabled || bounds.IsEmpty || !bounds.Contains(location)) return false;
        // Maps the image rectangle onto 0–65535 on each axis. With width 1200, the left edge gives
        // 0, the right edge (offset 1199) gives 65535 and offset 600 gives 32794.
        int x = (int)((location.X - bounds.X) * 65535L / Math.Max(1, bounds.Width - 1)), y = (int)((location.Y - bounds.Y) * 65535L / Math.Max(1, bounds.Height - 1));
        Input?.Invoke(new InputCommand("move", X: x, Y: y, Key: 0, Button: 0, Delta: 0, Pressed: false)); return true;
    }
    /// <summary>
    /// Converts the stopwatch ticks to milliseconds and sends at most one move every 30 ms. Moves
    /// in between are dropped, not queued.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); long now = (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency)); if (now - lastMove < 30) return; lastMove = now; MovePointer(e.Location); }
    /// <summary>
    /// Only left, right and middle map to numbers 1–3. Other buttons give 0 and are not sent.
    /// </summary>
    private static int ButtonNumber(MouseButtons button) => button switch { MouseButtons.Left => 1, MouseButtons.Right => 2, MouseButtons.Middle => 3, _ => 0 };
    /// <summary>
    /// Focus routes keyboard input to the canvas. A press outside the image or while control is off
    /// is not sent. Capture ensures the matching mouse-up arrives even if the pointer leaves the
    /// control.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); if (!MovePointer(e.Location)) return; int button = ButtonNumber(e.Button); if (button != 0) { Capture=true; Input?.Invoke(new InputCommand("button", X: 0, Y: 0, Key: 0, Button: button, Delta: 0, Pressed: true)); } }
    /// <summary>
    /// The release is sent without a position check, so a button pressed inside the image is
    /// released even if it is let go outside.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (!ControlEnabled) return; int button = ButtonNumber(e.Button); if (button != 0) Input?.Invoke(new InputCommand("button", X: 0, Y: 0, Key: 0, Button: button, Delta: 0, Pressed: false)); Capture=false; }
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); if (ControlEnabled) Input?.Invoke(new InputCommand("wheel", X: 0, Y: 0, Key: 0, Button: 0, Delta: e.Delta, Pressed: false)); }
    /// <summary>
    /// Returning true makes arrows, Tab and similar keys reach OnKeyDown instead of moving focus
    /// between controls.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => true;
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!ControlEnabled)return;
        e.Handled = true;
        // While a paste is being prepared, further key presses are swallowed. OnKeyUp skips them
        // too.
        if (pasting)
        {
            e.SuppressKeyPress=true;
            return;
        }
        if (PreparePaste is not null && ((e.Control && e.KeyCode == Keys.V)
            || (e.Shift && e.KeyCode == Keys.Insert)))
        {
            e.SuppressKeyPress = true;pasting=true;
            // OnLostFocus increments focusGeneration, so a change here after the await means focus
            // left during the paste, and the synthetic keystroke is skipped.
            int focusVersion=focusGeneration;
            // Clears any modifiers held on the client, such as the Ctrl of this Ctrl+V, before
            // PreparePaste runs.
            Input?.Invoke(new InputCommand("release", 0, 0, 0, 0, 0, false));
            try
            {
                await PreparePaste();
                if (!IsDisposed && Focused && ControlEnabled && focusVersion == focusGeneration)
                {
                    // Sends a clean Ctrl+V, then a release. Modifiers still physically held
                    // locally are pressed again, so the client's modifier state matches the
                    // keyboard.
                    Input?.Invoke(new InputCommand("key", 0, 0, (int)Keys.ControlKey, 0, 0, true));
                    Input?.Invoke(new InputCommand("key", 0, 0, (int)Keys.V, 0, 0, true));
                    Input?.Invoke(new InputCommand("key", 0, 0, (int)Keys.V, 0, 0, false));
                    Input?.Invoke(new InputCommand("release", 0, 0, 0, 0, 0, false));
                    if ((ModifierKeys & Keys.Control) != 0) Input?.Invoke(new InputCommand("key", 0, 0, (int)Keys.ControlKey, 0, 0, true));
                    if ((ModifierKeys & Keys.Shift) != 0) Input?.Invoke(new InputCommand("key", 0, 0, (int)Keys.ShiftKey, 0, 0, true));
                    if ((ModifierKeys & Keys.Alt) != 0) Input?.Invoke(new InputCommand("key", 0, 0, (int)Keys.Menu, 0, 0, true));
                }
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException or System.Runtime.InteropServices.ExternalException or ArgumentException or UnauthorizedAccessException)
            {
                // Only the listed exception types are reported here. Cancellation gets a fixed
                // message, and the rest show the exception text.
                PasteError?.Invoke(exception is OperationCanceledException
                    ? "Incolla annullato: la copia o la sessione è cambiata."
                    : exception.Message);
            }
            finally{pasting=false;}
            return;
        }
        Input?.Invoke(new InputCommand("key", X: 0, Y: 0, Key: e.KeyValue, Button: 0, Delta: 0, Pressed: true));
    }
    protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); if (ControlEnabled&&!pasting) { Input?.Invoke(new InputCommand("key", X: 0, Y: 0, Key: e.KeyValue, Button: 0, Delta: 0, Pressed: false)); e.Handled = true; } }
    /// <summary>
    /// Marks character messages handled, since keys are forwarded as key codes in OnKeyDown and
    /// OnKeyUp.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e) { base.OnKeyPress(e); e.Handled = true; }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e);focusGeneration++;Input?.Invoke(new InputCommand("release", X: 0, Y: 0, Key: 0, Button: 0, Delta: 0, Pressed: false)); }
    protected override void Dispose(bool disposing) { if (disposing) image?.Dispose(); base.Dispose(disposing); }
}

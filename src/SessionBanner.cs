/*
 * A small always-on-top tool window that stays on screen during an assistance session. It shows
 * whether the session is active or the local input is blocked, along with the matching key
 * combination. It raises StopRequested from its stop button and also whenever it is closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalsaRio.Desktop;

internal sealed class SessionBanner : Form
{
    public event Action? StopRequested;
    public void SetInputBlocked(bool blocked)=>label.Text=blocked
        ? "DalsaRio · Comandi locali bloccati\nCtrl + Alt + Canc per sbloccare"
        : "DalsaRio · Assistenza attiva\nPer interrompere: Ctrl + Alt + F12";
    private readonly Label label=new(){ForeColor=Color.White,Dock=DockStyle.Fill,Padding=new Padding(10,5,0,0)};
    public SessionBanner()
    {
        Text = "DalsaRio · Assistenza attiva";Icon=BrandTheme.Icon;
        FormBorderStyle = FormBorderStyle.FixedToolWindow; TopMost = true; ShowInTaskbar = false;
        ClientSize = new Size(490, 54);
        // Places the banner 12 pixels from the right edge and 8 pixels below the top of the
        // primary screen's working area.
        StartPosition=FormStartPosition.Manual;Location=new Point(Screen.PrimaryScreen!.WorkingArea.Right-Width-12,Screen.PrimaryScreen.WorkingArea.Top+8);
        BackColor = BrandTheme.Primary;
        SetInputBlocked(false);
        Button stop = new() { Text = "INTERROMPI", Dock = DockStyle.Right, Width = 125, BackColor = Color.FromArgb(185, 42, 53), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        BrandTheme.StyleButton(stop,false); Controls.Add(label); Controls.Add(stop);
        stop.Click += (_, _) => StopRequested?.Invoke();
        // Closing the banner by any means is treated as a stop request.
        FormClosed += (_, _) => StopRequested?.Invoke();
    }
}

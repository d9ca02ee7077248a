/*
 * Asks the customer whether the technician may connect. OK allows, Cancel refuses; MainForm closes
 * the dialog when the request expires, which counts as a refusal.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DalsaRio.Desktop;

internal sealed class ConsentDialog : Form
{
    public ConsentDialog()
    {
        Text = "DalsaRio · Richiesta di assistenza";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; TopMost = true;
        ClientSize = new Size(420, 150); BackColor = BrandTheme.Surface;
        var text = new Label { Text = "Un tecnico chiede di vedere e controllare questo computer.\nConsenti l'assistenza remota?", Location = new Point(16, 16), Size = new Size(390, 60) };
        var allow = new Button { Text = "Consenti", DialogResult = DialogResult.OK, Location = new Point(200, 100), Size = new Size(100, 32) };
        var refuse = new Button { Text = "Rifiuta", DialogResult = DialogResult.Cancel, Location = new Point(308, 100), Size = new Size(100, 32) };
        Controls.AddRange(new Control[] { text, allow, refuse });
        AcceptButton = allow; CancelButton = refuse;
    }
}

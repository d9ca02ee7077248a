/*
 * Modal form that asks for the customer's name before a session and starts with a suggested name
 * filled in. Only the OK button's handler can close it with DialogResult.OK, and only when the
 * trimmed name is non-empty and has no control characters. Escape and Cancel close it with
 * DialogResult.Cancel. The caller reads ClientName afterwards.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DalsaRio.Desktop
{
    internal sealed class AssistanceDetailsDialog:Form
    {
        /// <summary>
        /// MaxLength limits only what the user types or pastes; the suggested name set in code can
        /// be longer, and Confirm rejects anything above 150 characters.
        /// </summary>
        private readonly TextBox clientName=new TextBox
        {
            Width=480,MaxLength=150,Font=new Font("Segoe UI",12)
        };

        /// <summary>
        /// Trimmed on every read, so a name made only of spaces reads as empty and fails the OK
        /// check.
        /// </summary>
        public string ClientName{get{return clientName.Text.Trim();}}

        public AssistanceDetailsDialog(string suggestedName="")
        {
            clientName.Text=suggestedName;
            Text="DalsaRio · Nuova assistenza";Icon=BrandTheme.Icon;ClientSize=new Size(540,300);
            FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;
            StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10);
            BackColor=BrandTheme.Surface;
            var panel=new FlowLayoutPanel
            {
                Dock=DockStyle.Fill,Padding=new Padding(25),FlowDirection=FlowDirection.TopDown,WrapContents=false
            };
            panel.Controls.Add(new Label
            {
                Text="Per chi stai avviando l'assistenza?",
                AutoSize=true,ForeColor=BrandTheme.Primary,Font=new Font("Segoe UI",16,FontStyle.Bold)
            });
            panel.Controls.Add(new Label
            {
                Text="Il nome verrà salvato nel registro con data, ora e durata.\nIl conteggio inizierà dopo il consenso e l'apertura del collegamento.",
                AutoSize=true,Margin=new Padding(0,10,0,18)
            });
            panel.Controls.Add(new Label{Text="Nome cliente o ragione sociale",AutoSize=true});
            panel.Controls.Add(clientName);
            var actions=new FlowLayoutPanel{AutoSize=true,Margin=new Padding(0,16,0,0)};
            var ok=new Button{Text="Avvia richiesta",AutoSize=true,Padding=new Padding(10,7,10,7)};
            var cancel=new Button
            {
                Text="Annulla",AutoSize=true,Padding=new Padding(10,7,10,7),
                DialogResult=DialogResult.Cancel
            };
            BrandTheme.StyleButton(ok,true);BrandTheme.StyleButton(cancel,false);
            actions.Controls.Add(ok);actions.Controls.Add(cancel);
            panel.Controls.Add(actions);
            Controls.Add(panel);
            // The OK button has no DialogResult of its own, so the form closes with OK only
            // through this handler, after the name passes the check.
            ok.Click+=delegate
            {
                if(ClientName.Length==0||ClientName.Any(char.IsControl))
                {
                    // An invalid name leaves the dialog open and puts the cursor back in the box.
                    clientName.Focus();return;
                }
                DialogResult=DialogResult.OK;Close();
            };
            // Enter runs the same checked click. Escape presses the cancel button, whose
            // DialogResult closes the form.
            AcceptButton=ok;CancelButton=cancel;
            // Focus moves to the name box once the form is visible, so typing can start at once.
            Shown+=delegate{clientName.Focus();};
        }
    }
}

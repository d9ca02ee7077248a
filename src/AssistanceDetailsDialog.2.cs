using System; using System.Drawing; using System.Windows.Forms; using System.Linq;

namespace DalsaRio.Desktop {
 internal sealed class AssistanceDetailsDialog:Form {
    /// <summary>
    /// MaxLength caps typed input at 150 characters; ClientName trims, so the stored value can be
    /// shorter.
    /// </summary>
    readonly TextBox clientName=new TextBox{Width=480,MaxLength=150,Font=new Font("Segoe UI",12)};
    /// <summary>
    /// Trimmed on every read, so a name of only spaces counts as empty.
    /// </summary>
    public string ClientName { get{return clientName.Text.Trim();} }
    public AssistanceDetailsDialog() { Text="DalsaRio · Nuova assistenza"; Icon=BrandTheme.Icon; ClientSize=new Size(540,300); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=MinimizeBox=false; StartPosition=FormStartPosition.CenterParent; Font=new Font("Segoe UI",10); BackColor=BrandTheme.Surface;
      var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(25),FlowDirection=FlowDirection.TopDown,WrapContents=false};
      panel.Controls.Add(new Label{Text="Per chi stai avviando l'assistenza?",AutoSize=true,ForeColor=BrandTheme.Primary,Font=new Font("Segoe UI",16,FontStyle.Bold)});
      panel.Controls.Add(new Label{Text="Il nome verrà salvato nel registro con data, ora e durata.\nIl conteggio inizierà dopo il consenso e l'apertura del collegamento.",AutoSize=true,Margin=new Padding(0,10,0,18)});
      panel.Controls.Add(new Label{Text="Nome cliente o ragione sociale",AutoSize=true}); panel.Controls.Add(clientName);
      var actions=new FlowLayoutPanel{AutoSize=true,Margin=new Padding(0,16,0,0)}; var start=new Button{Text="Avvia richiesta",AutoSize=true,Padding=new Padding(10,7,10,7)}; var cancel=new Button{Text="Annulla",AutoSize=true,Padding=new Padding(10,7,10,7),DialogResult=DialogResult.Cancel}; BrandTheme.StyleButton(start,true); BrandTheme.StyleButton(cancel,false); actions.Controls.Add(start); actions.Controls.Add(cancel); panel.Controls.Add(actions); Controls.Add(panel);
      // An empty name or one with control characters keeps the dialog open and refocuses the box
      // instead of returning OK; Enter triggers start and Escape returns Cancel.
      start.Click+=delegate{ if(ClientName.Length==0||ClientName.Any(char.IsControl)){clientName.Focus();return;} DialogResult=DialogResult.OK;Close(); }; AcceptButton=start;CancelButton=cancel; Shown+=delegate{clientName.Focus();};
    }
 }
}

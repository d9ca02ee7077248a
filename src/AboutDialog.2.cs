using System; using System.Drawing; using System.IO; using System.Reflection; using System.Text; using System.Windows.Forms; using System.Linq;

namespace DalsaRio.Desktop {
 internal sealed class AboutDialog:Form { public AboutDialog(){Text="Informazioni su DalsaRio";Icon=BrandTheme.Icon;ClientSize=new Size(700,500);StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10);
    var text=new StringBuilder("DalsaRio 1.7.0\r\nAssistenza remota · assistenza.example\r\nSoftware proprietario. Tutti i diritti riservati.\r\n\r\nUtilizza .NET Framework 4.8 installato in Windows. Il runtime non viene distribuito con questo programma.\r\n");
    // Licence texts are embedded resources whose names contain "Assets.Licenses"; ordinal sort
    // keeps their order stable, and each is headed by its resource name.
    var asm=Assembly.GetExecutingAssembly(); foreach(var name in asm.GetManifestResourceNames().Where(n=>n.IndexOf("Assets.Licenses",StringComparison.Ordinal)>=0).OrderBy(n=>n)) using(var s=asm.GetManifestResourceStream(name)) using(var r=new StreamReader(s)) text.Append("\r\n\r\n").Append(name).Append("\r\n").Append(r.ReadToEnd());
    // Read-only, so the listing can be selected and copied but not edited; vertical scrolling
    // covers long licence texts.
    Controls.Add(new TextBox{Text=text.ToString(),ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BackColor=Color.White});
 }
}
}

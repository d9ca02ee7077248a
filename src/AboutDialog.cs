/*
 * Builds a read-only information window. It holds a fixed header text, then every embedded
 * resource whose name contains Assets.Licenses, sorted by name, each placed under its resource
 * name, in a scrolling text box that fills the form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace DalsaRio.Desktop
{
    internal sealed class AboutDialog:Form
    {
        public AboutDialog()
        {
            Text="Informazioni su DalsaRio";Icon=BrandTheme.Icon;ClientSize=new Size(700,500);StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10);
            // The name match is an ordinal, case-sensitive substring test, so a resource under any
            // folder path that contains Assets.Licenses is included.
            var legal=new System.Text.StringBuilder("DalsaRio 2.6.1\r\nAssistenza remota · assistenza.example\r\nSoftware proprietario. Tutti i diritti riservati.\r\n\r\nUtilizza .NET Framework 4.8 installato in Windows. Il runtime non viene distribuito con questo programma.\r\n");var assembly=Assembly.GetExecutingAssembly();foreach(var name in assembly.GetManifestResourceNames().Where(value=>value.IndexOf("Assets.Licenses",StringComparison.Ordinal)>=0).OrderBy(value=>value))using(var stream=assembly.GetManifestResourceStream(name))using(var reader=new StreamReader(stream)){legal.Append("\r\n\r\n").Append(name).Append("\r\n").Append(reader.ReadToEnd());}Controls.Add(new TextBox{Text=legal.ToString(),ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BackColor=Color.White});
        }
    }
}

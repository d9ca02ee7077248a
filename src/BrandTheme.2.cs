using System; using System.Drawing; using System.IO; using System.Reflection; using System.Windows.Forms;

namespace DalsaRio.Desktop {
 internal static class BrandTheme {
    public static readonly Color Primary=Color.FromArgb(20,5,150),Hover=Color.FromArgb(42,25,181),Pressed=Color.FromArgb(14,3,108),Surface=Color.FromArgb(247,246,253),Tint=Color.FromArgb(237,234,252),Ink=Color.FromArgb(35,27,76);
    /// <summary>
    /// Loaded once on first use; the clone is returned so the resource stream and original icon can
    /// be disposed.
    /// </summary>
    static readonly Lazy<Icon> ApplicationIcon=new Lazy<Icon>(delegate{using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("DalsaRio.Brand.Icon")) using(var icon=new Icon(stream)) return (Icon)icon.Clone();});
    public static Icon Icon { get{return ApplicationIcon.Value;} }
    public static void StyleButton(Button button,bool primary=true){
      button.FlatStyle=FlatStyle.Flat;button.UseVisualStyleBackColor=false;button.FlatAppearance.BorderSize=1;
      button.FlatAppearance.MouseOverBackColor=primary?Hover:Tint;button.FlatAppearance.MouseDownBackColor=primary?Pressed:Color.FromArgb(221,216,249);
      // Colours are reapplied on every Enabled change, so a disabled button always shows the muted
      // tint and grey text.
      button.EnabledChanged+=delegate{UpdateColors(button,primary);};UpdateColors(button,primary);
    }
    /// <summary>
    /// Enabled primary buttons are filled with Primary and white text, secondary are white with
    /// Primary text; both share the Primary border.
    /// </summary>
    static void UpdateColors(Button button,bool primary){button.BackColor=button.Enabled?(primary?Primary:Color.White):Tint;button.ForeColor=button.Enabled?(primary?Color.White:Primary):Color.FromArgb(126,119,155);button.FlatAppearance.BorderColor=button.Enabled?Primary:Color.FromArgb(211,206,232);}
 }
}

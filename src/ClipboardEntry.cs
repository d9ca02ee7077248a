/*
 * Holds a name and a length for one clipboard entry, as plain settable properties with an empty
 * default name.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop {
internal sealed class ClipboardEntry {
    public string Name {get; set;} = "";
    public long Length {get; set;}
}
}

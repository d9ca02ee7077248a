/*
 * Pairs a staging directory with the release it was checked against, with the executable always
 * named client.exe there. While Directory is empty, Payload is just the bare file name.
 */
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using DalsaRio.Commands;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop {
internal sealed class UpdatePackage {
    public string Directory {get; set;} = "";
    internal string Payload => Path.Combine(Directory, "client.exe");
    public ClientRelease Release {get; set;} = new ClientRelease();
}
}

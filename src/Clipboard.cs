/*
 * Describes and checks clipboard data before it is applied: text or PNG bytes, or a list of local
 * files. The factory methods build a ClipboardContent and its ClipboardEntry list. Validate and
 * ValidateName enforce counts, sizes and file names, and DecodeImage checks a PNG header before
 * decoding it. Failures throw InvalidDataException with an Italian message for the user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace DalsaRio.Desktop {
 /// <summary>
 /// One clipboard item. For text and images there is a single entry named by the kind and holding
 /// the byte count. For files, each entry holds a file name and its size.
 /// </summary>
 internal sealed class ClipboardEntry { public string Name{get;set;}=""; public long Length{get;set;} }
 internal sealed class ClipboardContent {
    public string Kind{get;set;}="";
    /// <summary>
    /// The limits apply per copy: 2 MiB of text, 8 MiB of PNG, 512 MiB of files in total and at
    /// most 100 files.
    /// </summary>
    public const int MaxTextBytes=2*1024*1024;
    public const int MaxImageBytes=8*1024*1024;
    public const long MaxFileBytes=512L*1024*1024;
    public const int MaxFiles=100;
    public ClipboardEntry[] Entries{get;set;}=Array.Empty<ClipboardEntry>();
    /// <summary>
    /// Holds the data only for text and image content. Files content leaves it null and sets Paths
    /// instead.
    /// </summary>
    public byte[] Bytes{get;set;}
    public string[] Paths{get;set;}
    public long Revision{get;set;}
    /// <summary>
    /// The UTF-8 encoder throws on invalid surrogates instead of substituting, and writes no
    /// byte-order mark.
    /// </summary>
    /// <summary>Clears received bytes that were not applied.</summary>
    public void Dispose(){if(Bytes!=null)Array.Clear(Bytes,0,Bytes.Length);Bytes=null;}
    public static ClipboardContent Text(string value,long revision){return FromBytes("text",new UTF8Encoding(false,true).GetBytes(value),revision);}
    public static ClipboardContent FromBytes(string kind,byte[] bytes,long revision){return new ClipboardContent{Kind=kind,Bytes=bytes,Revision=revision,Entries=new[]{new ClipboardEntry{Name=kind,Length=bytes.Length}}};}
    /// <summary>
    /// Rejects missing paths, directories and reparse points. Each entry keeps only the bare file
    /// name, and the list is then checked with Validate.
    /// </summary>
    public static ClipboardContent Files(string[] paths,long revision){if(paths.Length==0||paths.Length>MaxFiles)throw new InvalidDataException("Puoi copiare fino a 100 file alla volta.");var entries=paths.Select(path=>{var info=new FileInfo(path);if(!info.Exists||(info.Attributes&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new InvalidDataException("Copia singoli file; per una cartella crea prima uno ZIP.");return new ClipboardEntry{Name=info.Name,Length=info.Length};}).ToArray();Validate("files",entries);return new ClipboardContent{Kind="files",Entries=entries,Paths=paths,Revision=revision};}
    /// <summary>
    /// Names are compared ignoring case, so "a.txt" and "A.TXT" count as duplicates. The total is
    /// summed in a checked context, so overflow throws. It is then compared with the limit for the
    /// kind: text allows 2,097,152 bytes and files allow 536,870,912.
    /// </summary>
    public static void Validate(string kind,ClipboardEntry[] entries){if(entries==null||entries.Length==0||entries.Length>MaxFiles)throw new InvalidDataException("Elenco file non valido.");if(kind!="text"&&kind!="image"&&kind!="files")throw new InvalidDataException("Formato appunti non supportato.");if(kind!="files"&&entries.Length!=1)throw new InvalidDataException("Formato appunti non valido.");long total=0;var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var entry in entries){if(entry==null||entry.Length<0||entry.Length>MaxFileBytes)throw new InvalidDataException("File oltre il limite di 512 MB.");ValidateName(entry.Name);if(!names.Add(entry.Name))throw new InvalidDataException("Due file hanno lo stesso nome: copiali separatamente.");total=checked(total+entry.Length);}long maxTotal=kind=="text"?MaxTextBytes:kind=="image"?MaxImageBytes:MaxFileBytes;if(total>maxTotal)throw new InvalidDataException("Appunti troppo grandi: massimo 2 MB di testo, 8 MB di immagine PNG o 512 MB di file per copia.");}
    /// <summary>
    /// The root is the text before the first dot, so "con.txt.bak" is rejected as CON. "COM1" and
    /// "LPT¹" are rejected, but "COM10" is allowed because its root has five characters.
    /// </summary>
    public static void ValidateName(string name){var invalidNames=new[]{"CON","PRN","AUX","NUL","CLOCK$","CONIN$","CONOUT$"};if(string.IsNullOrWhiteSpace(name)||name.Length>180||name=="."||name==".."||name.EndsWith(".")||name.EndsWith(" ")||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Path.GetFileName(name)!=name)throw new InvalidDataException("Nome file non valido.");string root=name.Split('.')[0];if(invalidNames.Contains(root,StringComparer.OrdinalIgnoreCase)||(root.Length==4&&(root.StartsWith("COM",StringComparison.OrdinalIgnoreCase)||root.StartsWith("LPT",StringComparison.OrdinalIgnoreCase))&&(char.IsDigit(root[3])||"¹²³".Contains(root[3]))))throw new InvalidDataException("Nome file riservato a Windows.");}
    /// <summary>
    /// The header is read before any decoding. The 33-byte minimum covers the 8-byte signature plus
    /// the full IHDR chunk, with width at offset 16 and height at offset 20. For example, 4000x4000
    /// passes, while 4001x4000 fails the 16,000,000-pixel cap.
    /// </summary>
    public static Bitmap DecodeImage(byte[] bytes){byte[] signature={137,80,78,71,13,10,26,10};if(bytes.Length<33||bytes.Length>MaxImageBytes||!bytes.Take(8).SequenceEqual(signature)||Encoding.ASCII.GetString(bytes,12,4)!="IHDR")throw new InvalidDataException("Immagine PNG non valida.");long width=ReadBigEndian(bytes,16),height=ReadBigEndian(bytes,20);if(width<=0||height<=0||width>16000||height>16000||width*height>16000000)throw new InvalidDataException("Immagine oltre il limite di 16 megapixel.");using(var input=new MemoryStream(bytes)) using(var image=Image.FromStream(input,false,true)) {if(image.Width!=width||image.Height!=height)throw new InvalidDataException("Dimensioni immagine non valide.");return new Bitmap(image);}}
    /// <summary>
    /// Reads four bytes, most significant first: 00 00 01 00 gives 256. Casting to long keeps a top
    /// byte of 0x80 or more from turning the value negative.
    /// </summary>
    static long ReadBigEndian(byte[] bytes,int offset){return ((long)bytes[offset]<<24)|((long)bytes[offset+1]<<16)|((long)bytes[offset+2]<<8)|bytes[offset+3];}
 }
 /// <summary>
 /// Carries an offer's id, kind, entry list, hash strings and a result string, all empty by
 /// default.
 /// </summary>
 internal sealed class ClipboardOffer { public string Id{get;set;}="";public string Kind{get;set;}="";public ClipboardEntry[] Entries{get;set;}=Array.Empty<ClipboardEntry>();public string[] Hashes{get;set;}=Array.Empty<string>();public string Result{get;set;}=""; }
}

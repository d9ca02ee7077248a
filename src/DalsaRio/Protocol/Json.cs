/*
 * JSON reading and writing for protocol messages, update descriptions and local state files, on
 * the framework's JavaScriptSerializer. Malformed input is reported as JsonException.
 */
using System;
using System.Text;
using System.Web.Script.Serialization;

namespace DalsaRio.Protocol;

public sealed class JsonException : Exception
{
    public JsonException(string message, Exception? inner = null) : base(message, inner) { }
}

public static class Json
{
    static JavaScriptSerializer Create() => new() { MaxJsonLength = 64 * 1024 * 1024 };

    public static string Serialize(object value) => Create().Serialize(value);

    public static byte[] SerializeToUtf8Bytes(object value) => Encoding.UTF8.GetBytes(Serialize(value));

    public static T? Deserialize<T>(byte[] data) where T : class
    {
        try { return Create().Deserialize<T>(Encoding.UTF8.GetString(data)); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException or OverflowException or MissingMethodException)
        { throw new JsonException("JSON non valido.", ex); }
    }
}

/*
 * Framing on the server WebSocket: one JSON message per text frame, relay data in binary frames.
 * ReceivePacketAsync joins fragments into one packet and returns null when the server closes.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaRio.Protocol;

public sealed class WirePacket
{
    public WirePacket(WebSocketMessageType kind, byte[] data) { Kind = kind; Data = data; }
    public WebSocketMessageType Kind { get; }
    public byte[] Data { get; }
}

public static class Wire
{
    const int MaxPacket = 16 * 1024 * 1024;

    public static async Task<WirePacket?> ReceivePacketAsync(WebSocket socket, CancellationToken cancellation, bool allowBinary)
    {
        var buffer = new byte[64 * 1024];
        using var data = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            if (result.MessageType == WebSocketMessageType.Binary && !allowBinary) throw new InvalidDataException("Dati binari non previsti.");
            data.Write(buffer, 0, result.Count);
            if (data.Length > MaxPacket) throw new InvalidDataException("Messaggio troppo grande.");
            if (result.EndOfMessage) return new WirePacket(result.MessageType, data.ToArray());
        }
    }

    public static Task SendAsync(WebSocket socket, Message message, CancellationToken cancellation)
        => socket.SendAsync(new ArraySegment<byte>(Json.SerializeToUtf8Bytes(message)), WebSocketMessageType.Text, true, cancellation);
}

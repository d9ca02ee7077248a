/*
 * Decides between the customer and laboratory networks by resolving one fixed host name and
 * pinging the answers, all within 2500 ms. The public DetectAsync wires real DNS and ping into the
 * internal overload. That overload holds the decision rules and turns every expected failure into
 * Customer.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop {
//
// This name resolves into the laboratory network. Only when every answer lies in the
// laboratory range and one of them answers a ping does the client switch to laboratory.
//

internal static class ClientNetwork {
    internal const string Host = "assistenza.example";

    // /24 only. 10.0.0.0/8 or 10.0.0.0/16 are common customer addresses too,
    // so they must not switch the client to laboratory.
    internal static bool IsCompanyAddress(IPAddress address) {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var raw = address.GetAddressBytes();
        return raw[0] == 10 && raw[1] == 0 && raw[2] == 0 && raw[3] is > 0 and < 255;
    }

    public static Task<ClientNetworkMode> DetectAsync(CancellationToken cancellation = default) =>
        DetectAsync(
            async ct => await Compat.WaitAsync(Dns.GetHostAddressesAsync(Host), ct).ConfigureAwait(false),
            // Resolver reachable != the office network: a customer VPN DNS server can
            // answer for this name without ever reaching the agent. Ping the address
            // before switching.
            async (address, ct) => {
            using var ping = new Ping();
            var reply = await Compat.WaitAsync(ping.SendPingAsync(address, 1000), ct).ConfigureAwait(false);
            // A reply counts only on Success, and its Address is returned so the caller can check
            // who answered.
            return reply.Status == IPStatus.Success ? reply.Address : null;
            },
            cancellation);

    internal static async Task<ClientNetworkMode> DetectAsync(
        Func<CancellationToken, Task<IPAddress[]>> resolve,
        Func<IPAddress, CancellationToken, Task<IPAddress?>> ping,
        CancellationToken cancellation = default) {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One 2500 ms budget covers the lookup and up to two 1000 ms pings, and the same token is
        // handed to resolve and to each ping.
        deadline.CancelAfter(2500);
        try {
            var addresses = (await Compat.WaitAsync(resolve(deadline.Token), deadline.Token).ConfigureAwait(false))
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork).Distinct().ToArray();
            if (addresses.Length == 0 || addresses.Any(a => !IsCompanyAddress(a))) return ClientNetworkMode.Customer;
            // Check at most two answers, without making a bad network wait for every distinct record.
            foreach (var address in addresses.Take(2)) {
                var reached = await Compat.WaitAsync(ping(address, deadline.Token), deadline.Token).ConfigureAwait(false);
                // The reply must come from the pinged address itself and still lie in the range.
                if (reached is not null && reached.Equals(address) && IsCompanyAddress(reached))
                    return ClientNetworkMode.Laboratory;
            }
        }
        catch (Exception ex) when (ex is SocketException or PingException or OperationCanceledException or InvalidOperationException or SecurityException) {}
        // Errors, timeouts and unanswered pings all fall through to Customer.
        return ClientNetworkMode.Customer;
    }
}
}

/*
 * The client's profile for the network it runs on. ClientApplicationContext selects it from
 * ClientNetwork's detection: on the company network the window is the laboratory one and links
 * only to the LAN server; elsewhere it is the customer window.
 */
using System;

namespace DalsaRio.Desktop;

internal static class LaboratoryProfile
{
    static volatile bool enabled;

    internal static bool Enabled => enabled;

    /// <summary>The permanent laboratory service exists only on Windows.</summary>
    internal static bool ServiceSupported => Environment.OSVersion.Platform == PlatformID.Win32NT;

    internal static void Select(ClientNetworkMode mode) => enabled = mode == ClientNetworkMode.Laboratory;
}

/*
 * Names the two network modes the desktop client distinguishes: Customer and Laboratory.
 */
using System.Net.WebSockets;

namespace DalsaRio.Desktop;

internal enum ClientNetworkMode { Customer, Laboratory }

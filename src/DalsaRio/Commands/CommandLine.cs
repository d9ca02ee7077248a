/*
 * Reads the program's command-line switches: a bare switch, or a switch followed by its value.
 */
using System;
using System.IO;

namespace DalsaRio.Commands;

internal static class CommandLine
{
    internal static bool Has(string[] args, string name) => Array.IndexOf(args, name) >= 0;

    /// <summary>The value after the switch; a switch without one is refused.</summary>
    internal static string? Value(string[] args, string name)
    {
        int index = Array.IndexOf(args, name);
        if (index < 0) return null;
        if (index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1])) throw new InvalidDataException("Valore mancante per " + name + ".");
        return args[index + 1];
    }
}

/*
 * Among an operator hub's session windows only one shares the clipboard at a time: the window that
 * was activated last. Selecting a window switches sharing off in the others before it is turned on
 * for the selected one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalsaRio.Desktop;

internal sealed class OperatorClipboardFocus
{
    readonly Dictionary<MainForm, Func<bool, Task>> windows = new();
    MainForm? selected;

    public void Register(MainForm window, Func<bool, Task> share) { windows[window] = share; }

    public void Remove(MainForm window)
    {
        windows.Remove(window);
        if (selected == window) selected = null;
    }

    public async Task SelectAsync(MainForm window)
    {
        if (selected == window || !windows.TryGetValue(window, out var share)) return;
        selected = window;
        foreach (var other in windows.Where(entry => entry.Key != window).Select(entry => entry.Value).ToArray()) await other(false);
        if (selected == window) await share(true);
    }
}

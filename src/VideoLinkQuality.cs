/*
 * Estimates link throughput and base latency, then turns them into pacing for the video sender.
 * Register records each sent frame, WaitAsync blocks while too many frames or bytes are
 * outstanding, and Acknowledge retires frames strictly in sequence while updating rate and
 * congestion. Probe feeds separate latency and bandwidth measurements. One lock guards all state,
 * and each acknowledgement completes and replaces a shared signal so blocked waiters re-check the
 * limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace DalsaRio.Desktop;
/// <summary>Adattamento adattivo locale della pipeline video.</summary>
internal sealed class VideoLinkQuality
{
    private readonly Func<double> clock;
    private readonly Dictionary<int, (int Bytes, double Time)> frames = new();
    private readonly object gate = new();
    private double baseline = double.NaN, rate = 262_144;
    private int lastSent, lastAcknowledged, good, bad;
    private bool congested;
    private TaskCompletionSource<bool> changed = NewSignal();
    internal VideoLinkQuality(Func<double>? clock = null)
    {
        // The default clock is Stopwatch time in milliseconds; passing a clock replaces it.
        this.clock = clock ?? (() =>
            System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 /
                System.Diagnostics.Stopwatch.Frequency);
    }
    internal double BytesPerSecond { get { lock (gate) return rate; } }
    internal double BaselineMilliseconds { get { lock (gate) return double.IsNaN(baseline) ? 0 : baseline; } }
    internal bool ReducedColors { get { lock (gate) return rate < 98_304 || congested; } }
    /// <summary>
    /// Example: at 262,144 B/s the interval is 33 ms, so 262,144×33/1000×0.85 ≈ 7,353 bytes. The
    /// result is clamped to 4,096–6,291,456.
    /// </summary>
    internal int Budget { get { lock (gate) return (int)Math.Max(4_096, Math.Min(6_291_456d, rate * IntervalMilliseconds / 1000d * 0.85)); } }
    internal int InitialBudget { get { lock (gate) return rate >= 4_194_304 && !congested ? (int)Math.Min(6_291_456d, rate * 0.120) : Budget; } }
    internal int IntervalMilliseconds
    {
        get { lock (gate) return rate >= 2_097_152 && !congested ? 16 :
                rate >= 262_144 && !congested ? 33 : 100; }
    }
    /// <summary>
    /// One frame when congested or below 524,288 B/s. Otherwise, enough frames to cover baseline
    /// plus 50 ms: with baseline 40 and interval 33, ceil(90/33) = 3, kept within 2–16.
    /// </summary>
    private int Window { get { return congested || rate < 524_288 ? 1 :
        Math.Min(16, Math.Max(2, (int)Math.Ceiling(((double.IsNaN(baseline) ? 0 : baseline)
            + 50) / IntervalMilliseconds))); } }
    private long InFlightBytes { get { return frames.Values.Sum(frame => (long)frame.Bytes); } }
    /// <summary>
    /// Byte cap for in-flight frames: rate × (baseline + 100 ms), kept between 64 KiB and 8 MiB.
    /// </summary>
    private double ByteWindow { get {
        return Math.Min(8 * 1024 * 1024, Math.Max(65_536,
            rate * ((double.IsNaN(baseline) ? 0 : baseline) + 100) / 1000d)); } }
    internal string Description { get { return ReducedColors
        ? "Linea lenta · colori ridotti" : "Qualità massima · connessione misurata"; } }
    internal void Probe(double milliseconds, int bytes)
    {
        lock (gate)
        {
            if (milliseconds <= 0 || bytes < 8)
                throw new InvalidDataException("Misura video non valida.");
            // Payloads of 64 bytes or less only measure latency, and baseline keeps the smallest
            // value seen.
            if (bytes <= 64)
            {
                baseline = double.IsNaN(baseline) ? milliseconds : Math.Min(baseline, milliseconds);
                return;
            }
            // Subtracts baseline so only transfer time counts. Example: 100,000 bytes in 120 ms
            // with baseline 20 gives 1,000,000 B/s. good is shared with Acknowledge, so two fast
            // probes in a row can clear congestion.
            double measured = bytes * 1000d /
                Math.Max(1, milliseconds - (double.IsNaN(baseline) ? 0 : baseline));
            rate = Math.Max(4_096, Math.Min(33_554_432d, measured));
            if (rate >= 262_144 && ++good >= 2)
            {
                congested = false;
                bad = 0;
            }
        }
    }
    internal void Register(int sequence, int bytes)
    {
        lock (gate)
        {
            // Sequences must rise strictly, and at most 16 frames may be outstanding. The time
            // recorded here is what Acknowledge measures against.
            if (sequence <= lastSent || bytes <= 0 || bytes > 6_291_456 || frames.Count >= 16)
                throw new InvalidDataException("Coda video non valida.");
            frames.Add(sequence, (bytes, clock()));
            lastSent = sequence;
        }
    }
    internal async Task WaitAsync(CancellationToken cancellation)
    {
        while (true)
        {
            Task<bool> wait;
            lock (gate)
            {
                // An empty queue always lets one frame through, even when ByteWindow is smaller
                // than that frame.
                if (frames.Count < Window && (frames.Count == 0 || InFlightBytes < ByteWindow))
                    break;
                // Captured under the lock, so an acknowledgement that lands right after the check
                // still releases this wait.
                wait = changed.Task;
            }
            using CancellationTokenSource timeout = CancellationTokenSource
                .CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(30_000);
            await Protocol.Compat.WaitAsync(wait, timeout.Token).ConfigureAwait(false);
        }
    }
    internal void Acknowledge(int sequence)
    {
        lock (gate)
        {
            if (sequence <= 0 || sequence > lastSent)
                throw new InvalidDataException("Conferma video non valida.");
            // Repeated or older confirmations are ignored, while gaps or unknown sequences throw.
            if (sequence <= lastAcknowledged)
                return;
            if (sequence != lastAcknowledged + 1 || !frames.TryGetValue(sequence, out var frame))
                throw new InvalidDataException("Ordine conferme video non valido.");
            double elapsed = Math.Max(1, clock() - frame.Time);
            double expected = double.IsNaN(baseline) ? 0 : baseline;
            // Measures delay beyond baseline and expected transfer time. Example: at rate
            // 1,000,000, a 50,000-byte frame needs 50 ms; with elapsed 260 and baseline 40 the
            // excess is 170 ms, a bad sample. Three bad samples in a row cut the rate by 40% and
            // mark congestion, and three good samples clear it.
            if (Math.Max(0, elapsed - expected - frame.Bytes * 1000d / rate) > 150)
            {
                good = 0;
                if (++bad >= 3)
                {
                    rate = Math.Max(4_096, rate * .6);
                    congested = true;
                    bad = 0;
                }
            }
            else
            {
                bad = 0;
                if (++good >= 3)
                {
                    congested = false;
                    good = 0;
                }
            }
            if (frame.Bytes >= 32_768 && elapsed - expected > 5)
            {
                double observed = frame.Bytes * 1000d / (elapsed - expected);
                // Only frames of 32 KiB or more adjust the rate, using an 80/20 blend with the
                // observation capped at 1.5× the current rate. Example: 1,000,000 with 2,000,000
                // observed gives 1,100,000.
                rate = Math.Min(33_554_432d, rate * .8 + Math.Min(rate * 1.5, observed) * .2);
            }
            frames.Remove(sequence);
            lastAcknowledged = sequence;
            // The new signal is installed before the old one completes, which wakes every
            // WaitAsync to re-check. RunContinuationsAsynchronously keeps those continuations from
            // running inside this lock.
            var previous = changed;
            changed = NewSignal();
            previous.TrySetResult(true);
        }
    }
    private static TaskCompletionSource<bool> NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}

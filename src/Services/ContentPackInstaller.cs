using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using BraleVo.Models;
using ZstdSharp;

namespace BraleVo.Services;

/// <summary>Client install/update progress snapshot for the UI.</summary>
internal sealed record InstallProgress(
    long DownloadedBytes, long TotalBytes, string? CurrentFile, bool Verifying);

/// <summary>A chunk source: a base URL and the release manifest it serves.</summary>
internal sealed record ManifestSource(string BaseUrl, ReleaseManifest Manifest);

/// <summary>
/// Shared byte counter for parallel workers; aggregates their transfers
/// into the progress display.
/// </summary>
internal sealed class ByteCounter
{
    private long _value;
    public long Value => Interlocked.Read(ref _value);
    /// <summary>
    /// Returns the new total after adding; negative deltas come from TransferMeter.Reset.
    /// </summary>
    public long Add(long delta) => Interlocked.Add(ref _value, delta);
}

/// <summary>
/// Per-source progress meter feeding a shared <see cref="ByteCounter"/>.
/// <see cref="Reset"/> gives a request that restarts from scratch back its
/// contribution, so re-read bytes are not counted twice.
/// </summary>
internal sealed class TransferMeter
{
    private readonly ByteCounter _counter;
    private long _bytes;

    public TransferMeter(ByteCounter counter) => _counter = counter;

    public long Bytes => Interlocked.Read(ref _bytes);

    public void Add(long delta)
    {
        // Zero or negative deltas are ignored, so the meter only grows until Reset.
        if (delta <= 0) return;
        Interlocked.Add(ref _bytes, delta);
        _counter.Add(delta);
    }

    /// <summary>This meter's transfer restarts: retract its contribution.</summary>
    public void Reset()
    {
        // Exchange reads and clears in one step, so two concurrent resets cannot both retract the
        // same bytes.
        var prev = Interlocked.Exchange(ref _bytes, 0);
        // The shared counter drops by exactly what this meter had added, e.g. 300 of a 1000 total
        // leaves 700 from other workers.
        if (prev > 0) _counter.Add(-prev);
    }
}

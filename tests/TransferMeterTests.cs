/*
 * Two meters share one ByteCounter, and each meter's Reset must take back only what it added.
 */
using BraleVo.Services;
using Xunit;

namespace BraleVo.Tests;

/// <summary>Progress counting of parallel transfers.</summary>
public sealed class TransferMeterTests
{
    [Fact]
    public void Reset_RetractsOnlyItsOwnBytes()
    {
        var counter = new ByteCounter();
        var first = new TransferMeter(counter);
        var second = new TransferMeter(counter);
        first.Add(300);
        first.Add(0);
        // Only 300 counts from first, so zero and negative amounts are ignored: 300 + 700 = 1000.
        first.Add(-50);
        second.Add(700);
        Assert.Equal(1000, counter.Value);

        first.Reset();
        // A second Reset retracts nothing more.
        first.Reset();
        Assert.Equal(700, counter.Value);
        Assert.Equal(700, second.Bytes);
    }
}

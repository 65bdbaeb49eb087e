/*
 * Runs SelfUpdater against the real update folder beside the test binaries, staging app.dll under
 * selfupdate-test so that it lands in _installed. One test walks the whole cycle: refuse without
 * the flag, apply with it, then clean up.
 */
using System;
using System.IO;
using BraleVo.Services;
using Xunit;

namespace BraleVo.Tests;

/// <summary>Applying a staged update beside the running program, then cleaning up after it.</summary>
public sealed class SelfUpdaterTests : IDisposable
{
    private readonly string _installed = Path.Combine(AppContext.BaseDirectory, "selfupdate-test");
    private readonly string _staging = Path.Combine(AppContext.BaseDirectory, "update");

    public void Dispose()
    {
        Directory.Delete(_installed, recursive: true);
        // A successful apply already deletes the staging folder, so it is removed here only if a
        // failed run left it.
        if (Directory.Exists(_staging)) Directory.Delete(_staging, recursive: true);
    }

    [Fact]
    public void TryApplyStaged_ReplacesTheFileAndCleanupRemovesTheOldOne()
    {
        var target = Path.Combine(Directory.CreateDirectory(_installed).FullName, "app.dll");
        File.WriteAllText(target, "v1");
        Directory.CreateDirectory(Path.Combine(_staging, "selfupdate-test"));
        File.WriteAllText(Path.Combine(_staging, "selfupdate-test", "app.dll"), "v2");

        // Without --apply-update nothing moves, even with a file staged.
        Assert.False(SelfUpdater.TryApplyStaged([]));
        Assert.Equal("v1", File.ReadAllText(target));

        Assert.True(SelfUpdater.TryApplyStaged(["--apply-update"]));
        Assert.Equal("v2", File.ReadAllText(target));
        Assert.Equal("v1", File.ReadAllText(target + ".old"));
        Assert.False(Directory.Exists(_staging));

        SelfUpdater.CleanupAfterUpdate();
        Assert.False(File.Exists(target + ".old"));
    }
}

using System;
using System.IO;
using System.Linq;

namespace BraleVo.Services;

/// <summary>
/// Applies an update staged in the <c>update</c> folder beside the launcher
/// when it is started with <c>--apply-update</c>, and removes the files that
/// the update replaced on the next normal start.
/// </summary>
internal static class SelfUpdater
{
    private const string ApplyFlag = "--apply-update";
    private const string StagingFolder = "update";
    private const string OldSuffix = ".old";

    /// <summary>
    /// Moves every staged file over the file at the same relative path beside
    /// the launcher and removes the staging folder. Returns false, touching
    /// nothing, without the flag or without staged files.
    /// </summary>
    public static bool TryApplyStaged(string[] args)
    {
        var root = AppContext.BaseDirectory;
        var staging = Path.Combine(root, StagingFolder);
        if (!args.Contains(ApplyFlag) || !Directory.Exists(staging)) return false;
        var staged = Directory.GetFiles(staging, "*", SearchOption.AllDirectories);
        if (staged.Length == 0) return false;

        foreach (var source in staged)
        {
            var target = Path.Combine(root, Path.GetRelativePath(staging, source));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Windows lets a running program's files be renamed but not overwritten, so the
            // current file steps aside as .old and is deleted on the next start.
            if (File.Exists(target)) File.Move(target, target + OldSuffix, overwrite: true);
            File.Move(source, target);
        }

        Directory.Delete(staging, recursive: true);
        return true;
    }

    /// <summary>Deletes the <c>*.old</c> files that an applied update left beside the launcher.</summary>
    public static void CleanupAfterUpdate()
    {
        foreach (var old in Directory.GetFiles(AppContext.BaseDirectory, "*" + OldSuffix, SearchOption.AllDirectories))
        {
            try
            {
                File.Delete(old);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still locked by the process that applied the update: a later start removes it.
            }
        }
    }
}

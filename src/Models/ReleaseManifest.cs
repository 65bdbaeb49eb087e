namespace BraleVo.Models;

/// <summary>
/// The release manifest that a chunk source serves. Nothing reads its
/// content yet, so it holds no members.
/// </summary>
internal sealed class ReleaseManifest
{
}

namespace BraleVo.Models;

/// <summary>The game server that the client is pointed at: host and port.</summary>
internal sealed record ShardEntry(string Host, int Port);

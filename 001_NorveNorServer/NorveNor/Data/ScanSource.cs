namespace NorveNor.Data;

/// <summary>
/// A folder or network share that the server may scan.
/// </summary>
/// <param name="Name">Display name.</param>
/// <param name="Path">Local folder or network URL.</param>
/// <param name="Enabled">Whether the source is scanned.</param>
/// <param name="ContentType">"tvshows", "movies" or "unset".</param>
/// <param name="IsKodiSource">Whether the source was reported by Kodi.</param>
public sealed record ScanSource(string Name, string Path, bool Enabled, string ContentType, bool IsKodiSource);

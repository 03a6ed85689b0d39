/*
 * Positional record holding one episode's file path, series, season, number and title.
 */
namespace NorveNor.Server.Scanning;

public sealed record ParsedEpisodeInfo(
    string FilePath,
    string SeriesName,
    int SeasonNumber,
    int EpisodeNumber,
    string Title);

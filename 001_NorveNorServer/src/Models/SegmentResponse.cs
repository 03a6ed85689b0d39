/*
 * Immutable record pairing a segment id with its type, start, end and source.
 */
using System;

namespace NorveNor.Server.Models;

public sealed record SegmentResponse(
    Guid Id,
    string Type,
    double Start,
    double End,
    string Source);

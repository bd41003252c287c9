/*
 * Describes one progress step of a work item, found by its Id, with an optional output path,
 * message, licence, limits or error.
 */
using System;

namespace SteganographyOnlineCodec.Client.Services;

public sealed record WorkUpdate(
    Guid Id,
    WorkPhase Phase,
    string? OutputPath = null,
    string? Message = null,
    BeldaTo.LicenseInfo? License = null,
    BeldaTo.LimitsInfo? Limits = null,
    BeldaTo.SteganographyApiException? Error = null);

/*
 * Immutable licence snapshot: permission, source, status, expiry, activation counts, plan,
 * allowance, validation times and remaining grace days.
 */
using System;

namespace SelroNix.Ui;

internal sealed record LicenceInfo(
    bool Allowed,
    LicenceSource Source,
    string Status,
    string Message,
    DateTime? ExpiresUtc = null,
    int ActiveActivations = 0,
    int MaxActivations = 0,
    DateTime? LastValidatedUtc = null,
    string? Plan = null,
    string? Allowance = null,
    string? OnlineError = null,
    int GraceDaysLeft = 0);

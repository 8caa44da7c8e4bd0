using System;

namespace JobTracker.Client.Core.Models.Accounts;

/// <summary>Outcome of an account image upload request.</summary>
public sealed record AccountImageClientResult(bool Success, string? Message, string? Version = null);

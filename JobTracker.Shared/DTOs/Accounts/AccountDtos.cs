/*
 * Immutable data carriers for an account, its profile image state and its device sessions. Every
 * property is init-only, so it is set once in an object initializer, and the non-nullable strings
 * start as empty rather than null.
 */
using System;

namespace JobTracker.Shared.DTOs.Accounts
{
    public sealed class AccountDto
    {
        public Guid AccountId { get; init; }
        public string DisplayName { get; init; } = string.Empty;
        public string Email { get; init; } = string.Empty;
        public JobTracker.Shared.Enums.Accounts.AccountStatus Status { get; init; }
        public bool IsAdministrator { get; init; }
        public string? ProfileImageVersion { get; init; }
        public DateTime CreatedUtc { get; init; }
        public DateTime? LastLoginUtc { get; init; }
    }

    public sealed class AccountImageDto
    {
        public string? Version { get; init; }

        /// <summary>
        /// Null, empty and whitespace-only versions all count as no image, so a Version of " "
        /// gives false.
        /// </summary>
        public bool HasImage => !string.IsNullOrWhiteSpace(Version);
    }

    public sealed class DeviceSessionDto
    {
        public Guid DeviceSessionId { get; init; }
        public string DeviceName { get; init; } = string.Empty;
        public bool IsCurrent { get; init; }
        public bool IsOnline { get; init; }
        public DateTime CreatedUtc { get; init; }
        public DateTime LastAuthenticatedUtc { get; init; }
        public DateTime ExpiresUtc { get; init; }
    }
}

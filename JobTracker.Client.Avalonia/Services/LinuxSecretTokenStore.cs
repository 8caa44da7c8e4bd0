/*
 * Keeps the refresh token in the desktop secret service by running secret-tool as a child process,
 * and keeps a copy in memory for the life of the process. SaveAsync, LoadAsync and ClearAsync each
 * hold a one-slot semaphore, so their secret-tool runs never overlap and the memory copy changes
 * together with the keyring entry. Each of them goes through RunAsync, which writes any input to
 * stdin and returns the exit code, output and error text. LoadAsync returns the memory copy first
 * and looks in the keyring only when there is none. Probe runs once, on first use, to decide
 * whether the service can be used at all.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyvaTia.Networking.JwtRestClient.Interfaces;
using CyvaTia.Networking.JwtRestClient.Models;
using JobTracker.Client.Avalonia.Logging;
using Microsoft.Extensions.Logging;

namespace JobTracker.Client.Avalonia.Services;

/// <summary>
/// Refresh-token storage in the desktop secret service (GNOME Keyring, KWallet) through the
/// libsecret secret-tool command. Like the Windows store, a token is written to the keyring only
/// when remembered sign-in was chosen; otherwise it lives in memory for this process.
/// </summary>
public sealed class LinuxSecretTokenStore : ITokenStore, IDisposable
{
    /// <summary>
    /// Attribute name and value pairs that identify the one stored entry. Store, lookup and clear
    /// all pass the same pairs, so they all address the same secret. The probe uses a different
    /// kind value, so it never reads this entry.
    /// </summary>
    private static readonly string[] Attributes = ["application", "jobtracker", "kind", "remembered-session"];
    /// <summary>
    /// Probe starts a process and can block for up to five seconds, so Lazy makes it run at most
    /// once, when IsAvailable is first read.
    /// </summary>
    private static readonly Lazy<bool> Available = new(Probe);

    /// <summary>
    /// One slot, so only one save, load or clear runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ILogger<LinuxSecretTokenStore> _logger;
    /// <summary>
    /// The token for this process, remembered or not. It is set after a successful save or load and
    /// set to null by ClearAsync.
    /// </summary>
    private StoredToken? _sessionToken;

    public LinuxSecretTokenStore(ILogger<LinuxSecretTokenStore> logger) => _logger = logger;

    /// <summary>
    /// True on Linux when secret-tool is installed and a secret service answers on the session bus;
    /// false elsewhere, so the program keeps tokens in memory only.
    /// </summary>
    public static bool IsAvailable => Available.Value;

    public async Task SaveAsync(StoredToken token, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(token);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A sign-in that is not remembered is kept in memory only. Any stored entry is
            // cleared, so an earlier remembered sign-in does not return on the next start.
            if (!token.RememberMe)
            {
                _sessionToken = token;
                await RunAsync(["clear", .. Attributes], null, cancellationToken).ConfigureAwait(false);
                return;
            }

            // The token goes to secret-tool as JSON on stdin, not on the command line.
            var result = await RunAsync(["store", "--label=JobTracker sign-in", .. Attributes],
                JsonSerializer.Serialize(token), cancellationToken).ConfigureAwait(false);
            // On failure an IOException carries secret-tool's error text, and the memory copy is
            // left as it was.
            if (result.ExitCode != 0)
                throw new IOException("The sign-in could not be saved in the secret service. " + result.Error);
            _sessionToken = token;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<StoredToken?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A memory copy wins, even one that is not remembered, so the keyring is not read
            // again.
            if (_sessionToken is not null) return _sessionToken;
            var result = await RunAsync(["lookup", .. Attributes], null, cancellationToken).ConfigureAwait(false);
            // A non-zero exit, as when nothing is stored, or empty output both mean there is no
            // token.
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Output)) return null;
            try
            {
                var token = JsonSerializer.Deserialize<StoredToken>(result.Output);
                // A stored value without the remember flag, subject or refresh token is removed
                // rather than returned.
                if (token is null || !token.RememberMe || string.IsNullOrWhiteSpace(token.Subject)
                    || string.IsNullOrWhiteSpace(token.RefreshToken))
                {
                    await RunAsync(["clear", .. Attributes], null, cancellationToken).ConfigureAwait(false);
                    return null;
                }
                _sessionToken = token;
                return token;
            }
            catch (JsonException exception)
            {
                // Unreadable JSON is logged and the entry removed, so the same failure does not
                // repeat on every start.
                JobTrackerLog.RememberedSessionLoadFailed(_logger, exception);
                await RunAsync(["clear", .. Attributes], null, cancellationToken).ConfigureAwait(false);
                return null;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _sessionToken = null;
            await RunAsync(["clear", .. Attributes], null, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _gate.Dispose();

    private static bool Probe()
    {
        if (!OperatingSystem.IsLinux() || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS")))
            return false;
        try
        {
            // A lookup that finds nothing exits with 1 and prints nothing; without a secret service
            // it prints an error.
            var result = RunAsync(["lookup", "application", "jobtracker", "kind", "probe"], null, CancellationToken.None)
                .WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            return result.ExitCode is 0 or 1 && string.IsNullOrWhiteSpace(result.Error);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or TimeoutException or IOException)
        {
            // Win32Exception is what Process.Start throws when secret-tool is not installed, and
            // TimeoutException comes from the five-second wait.
            return false;
        }
    }

    private static async Task<(int ExitCode, string Output, string Error)> RunAsync(string[] arguments, string? input, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo("secret-tool")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // ArgumentList passes each value as its own argument, with no quoting needed.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("secret-tool could not be started.");
        if (input is not null) await process.StandardInput.WriteAsync(input).ConfigureAwait(false);
        // Closing stdin, even with no input, tells secret-tool that its input has ended, so it
        // does not wait for more.
        process.StandardInput.Close();
        // Output and error are read while the process runs, not after it exits. If either pipe
        // filled up unread, secret-tool would block and WaitForExitAsync would never finish.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return (process.ExitCode, await output.ConfigureAwait(false), await error.ConfigureAwait(false));
    }
}

using System.Globalization;
using System.Text;
using JobTracker.Shared.Commands.Requests.Echo;

namespace JobTracker.Client.Core.Services.Diagnostics;

/// <summary>Holds recent, non-sensitive client actions and outcomes for support export.</summary>
public sealed partial class SupportLog
{
    private readonly object _gate = new();
    private readonly Queue<string> _entries = new();

    /// <summary>Raised when a retained entry changes.</summary>
    public event Action? Changed;

    /// <summary>Records a normalized transport-state transition.</summary>
    public void Connection(string state)
        => Add("Connection", state is "Connected" or "Disconnected" or "Connecting" or "Reconnecting" ? state : "State changed");

    /// <summary>Records a completed user request without request or response bodies.</summary>
    /// <param name="command">Dispatched request type.</param>
    /// <param name="result">Known operation outcome.</param>
    /// <param name="milliseconds">Client elapsed milliseconds, when measured.</param>
    public void Request(Type command, string result, long milliseconds = 0)
    {
        // Echo requests are skipped so they do not fill the log.
        if (command == typeof(EchoRequest)) return;
        var name = command.Name.EndsWith("Request", StringComparison.Ordinal) ? command.Name[..^7]
            : command.Name.EndsWith("Action", StringComparison.Ordinal) ? command.Name[..^6]
            : command.Name;
        // Only request types from the shared command assembly are named; any other type is logged
        // as "Request" so unknown names never reach the export.
        var operation = command.Assembly == typeof(EchoRequest).Assembly
            ? Words().Replace(name, " $1").Trim()
            : "Request";
        // Unrecognised outcomes collapse to "Finished", so free text never enters the log.
        var description = result is "Started" or "Completed" or "Rejected" or "Cancelled" or "Failed" ? result : "Finished";
        var suffix = milliseconds > 0 ? $" ({milliseconds} ms)" : string.Empty;
        Add(operation, description + suffix);
    }

    /// <summary>Records an update-process step or outcome.</summary>
    public void Update(string result)
        => Add("Updates", result is "Checking" or "Checked" or "Downloading" or "Verified" or "Failed" ? result : "Finished");

    /// <summary>Returns the retained session log in display order.</summary>
    public string Snapshot()
    {
        // Joins under the lock so an export never sees a half-trimmed queue.
        lock (_gate) return string.Join(Environment.NewLine, _entries);
    }

    /// <summary>Builds the text written by the explicit user export action.</summary>
    public string Export(string version, int build)
        => new StringBuilder()
            .AppendLine($"JobTracker {version} · build {build}")
            .AppendLine($"Platform: {Environment.OSVersion.Platform}; 64-bit: {Environment.Is64BitProcess}")
            .AppendLine("Times are UTC. Session operation metadata only; no customer details or credentials.")
            .AppendLine()
            .Append(Snapshot())
            .ToString();

    private void Add(string operation, string result)
    {
        lock (_gate)
        {
            _entries.Enqueue($"{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}  {operation}: {result}");
            // Keeps at most 500 entries, dropping the oldest first; a while loop still trims if
            // the count ever exceeds the cap by more than one.
            while (_entries.Count > 500)
            {
                _entries.Dequeue();
            }
        }

        // Raised outside the lock so a handler calling Snapshot does not run while the gate is
        // held.
        Changed?.Invoke();
    }

    /// <summary>
    /// Splits PascalCase before each capital followed by a lowercase letter, except at the start,
    /// so "MergeCustomers" becomes "Merge Customers"; a run of capitals such as "XML" stays joined.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?<!^)([A-Z][a-z])", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex Words();
}

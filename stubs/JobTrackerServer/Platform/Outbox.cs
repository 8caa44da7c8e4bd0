namespace JobTracker.Server;

/// <summary>
/// Stands in for the e-mail service of the JobTracker server: nothing is sent. Each message (verification, recovery
/// and invite codes) is written to the console and appended to the outbox file (setting Outbox:Path, default
/// stubs/JobTrackerServer/outbox.log) for a person or a test to read.
/// </summary>
internal sealed class Outbox(IConfiguration settings)
{
    private readonly object _fileLock = new();

    public string FilePath => Path.GetFullPath(settings["Outbox:Path"] is { Length: > 0 } path ? path : "outbox.log", ServerHost.ProjectDirectory);

    public void Send(string to, string subject, string body)
    {
        var text = $"--- {DateTime.UtcNow:O}\nTo: {to}\nSubject: {subject}\n\n{body}\n";
        Console.WriteLine($"[outbox] {text}");
        lock (_fileLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.AppendAllText(FilePath, text + "\n");
        }
    }
}

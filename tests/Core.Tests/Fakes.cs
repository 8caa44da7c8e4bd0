/*
 * Test doubles for the Core tests. Fake<T> is a DispatchProxy that implements a client service
 * interface: only methods registered through On answer, and every call's name and first argument
 * are recorded so tests can read the requests back. Server supplies canned success and failure
 * responses. Its Session method wires fakes for the organizations and preferences services into a
 * real OrganizationSessionStore and initializes that store.
 */
using System.Reflection;
using CyvaTia.Security.Permissions.Snapshots;
using JobTracker.Client.Core.Services.Abstractions;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Shared.DTOs.Organizations;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace Core.Tests;

/// <summary>
/// Stands in for the JobTracker server behind a client service interface: the methods a test names
/// answer, every call is recorded with its first argument, and any other call throws.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    /// <summary>
    /// Answers are keyed by method name alone, so overloads share one answer, and registering the
    /// same name again replaces the earlier answer.
    /// </summary>
    private readonly Dictionary<string, Func<object?[], object?>> _answers = [];

    public List<(string Method, object? Request)> Calls { get; } = [];
    public T Service => (T)(object)this;

    /// <summary>
    /// DispatchProxy.Create returns the proxy typed as T; casting through object recovers the
    /// Fake&lt;T&gt; so that On and Calls are reachable.
    /// </summary>
    public static Fake<T> Create() => (Fake<T>)(object)Create<T, Fake<T>>();

    public Fake<T> On(string method, Func<object?[], object?> answer)
    {
        // Returns this so that several On registrations can be chained.
        _answers[method] = answer;
        return this;
    }

    /// <summary>Answers an async request method with the response the function builds.</summary>
    public Fake<T> On<TRequest, TData>(string method, Func<TRequest, CommandResponse<TData>> answer)
        => On(method, args => Task.FromResult(answer((TRequest)args[0]!)));

    public IEnumerable<TRequest> Requests<TRequest>(string method)
        => Calls.Where(call => call.Method == method).Select(call => (TRequest)call.Request!);

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // The call is recorded before the lookup, so an unfaked call still appears in Calls even
        // though it throws.
        Calls.Add((method!.Name, args is { Length: > 0 } ? args[0] : null));
        return _answers.TryGetValue(method.Name, out var answer)
            ? answer(args ?? [])
            : throw new NotSupportedException($"{typeof(T).Name}.{method.Name} is not faked.");
    }
}

public static class Server
{
    public static readonly Guid Org = Guid.Parse("0191d3a0-0000-7000-8000-000000000001");

    public static CommandResponse<T> Ok<T>(T data) => CommandResponse<T>.Ok(data, null);

    public static CommandResponse<T> Fail<T>(ErrorType type, string message) => CommandResponse<T>.Fail(type, message);

    /// <summary>A session whose single membership is selected, with exactly the given rights.</summary>
    public static async Task<OrganizationSessionStore> Session(params string[] permissions)
    {
        var organizations = Fake<IOrganizationsClientService>.Create().On(
            nameof(IOrganizationsClientService.GetMyOrganizationsAsync), _ => Task.FromResult(Ok(new List<OrganizationDto>
            {
                new()
                {
                    OrganizationId = Org, Name = "Acme",
                    PermissionSnapshot = new EffectivePermissionSnapshot("1", 1, DateTimeOffset.UtcNow, permissions)
                }
            })));
        // Get answers with whatever was passed as its second argument, so no stored preference
        // ever overrides it.
        var preferences = Fake<IPreferencesService>.Create().On(nameof(IPreferencesService.Get), args => args[1]);
        var session = new OrganizationSessionStore(organizations.Service, preferences.Service);
        // The test fails here if the store's initialization does not report success.
        Assert.True(await session.InitializeAsync());
        return session;
    }
}

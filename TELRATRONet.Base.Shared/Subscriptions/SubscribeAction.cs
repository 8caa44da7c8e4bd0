using TELRATRONet.Base.Shared.Commands.Interfaces;

namespace TELRATRONet.Base.Shared.Subscriptions;

/// <summary>Asks the server to push the events of these topics to this connection.</summary>
public sealed class SubscribeAction : IValidatedActionCommand
{
    public List<string> Topics { get; set; } = [];
}

/// <summary>Asks the server to stop pushing the events of these topics.</summary>
public sealed class UnsubscribeAction : IValidatedActionCommand
{
    public List<string> Topics { get; set; } = [];
}

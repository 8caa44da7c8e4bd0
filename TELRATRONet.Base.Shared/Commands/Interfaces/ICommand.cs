namespace TELRATRONet.Base.Shared.Commands.Interfaces;

/// <summary>Any message that travels over the command connection.</summary>
public interface ICommand;

/// <summary>A command the server answers with <typeparamref name="TResponse"/>.</summary>
public interface IRequestCommand<TResponse> : ICommand
    where TResponse : Responses.CommandResponse;

/// <summary>A message the server pushes without a request.</summary>
public interface INotificationCommand : ICommand;

/// <summary>An action the server validates and answers with a plain <see cref="Responses.CommandResponse"/>.</summary>
public interface IValidatedActionCommand : ICommand;

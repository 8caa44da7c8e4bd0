/*
 * Runs the rest of the pipeline and catches any exception it throws, including cancellation,
 * logging it as an error or, without a logger, writing the message and stack trace to the console.
 * The exception is not rethrown, so code calling this middleware sees the command complete
 * normally. GlobalMiddleware marks it as enabled by default when assemblies are scanned.
 */
using CyvaTia.Commands.CommandFlow.Interfaces;
using CyvaTia.Commands.CommandFlow.Attributes;
using Microsoft.Extensions.Logging;

namespace CyvaTia.Commands.CommandFlow.Middlewares.Defaults;

[GlobalMiddleware]
public sealed class ExceptionHandlingMiddleware : ICommandMiddleware
{
    private readonly ILogger<ExceptionHandlingMiddleware>? _logger;

    public ExceptionHandlingMiddleware(ILogger<ExceptionHandlingMiddleware>? logger = null)
    {
        _logger = logger;
    }

    public async Task InvokeAsync(ICommandContext context, CommandDelegate next, CancellationToken cancellationToken)
    {
        try
        {
            await next(context, cancellationToken);
        }
        catch (Exception ex)
        {
            var message = $"[ExceptionHandlingMiddleware] Handled exception of type {ex.GetType().Name}: {ex.Message}";
            if (_logger != null)
            {
                _logger.LogError(ex, "{Message}", message);
            }
            else
            {
                 System.Console.WriteLine(message + "\n" + ex.StackTrace);
            }
        }
    }
}

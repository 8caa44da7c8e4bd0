/*
 * Logs one line before the rest of the pipeline runs and one after it, including elapsed
 * milliseconds. When no logger was injected, it writes to the console instead. Failures are logged
 * as errors and then rethrown, so callers still see them.
 */
using CyvaTia.Commands.CommandFlow.Interfaces;
using CyvaTia.Commands.CommandFlow.Attributes;
using Microsoft.Extensions.Logging;

namespace CyvaTia.Commands.CommandFlow.Middlewares.Defaults;

[GlobalMiddleware]
public sealed class LoggingMiddleware : ICommandMiddleware
{
    private readonly ILogger<LoggingMiddleware>? _logger;

    public LoggingMiddleware(ILogger<LoggingMiddleware>? logger = null)
    {
        _logger = logger;
    }

    public async Task InvokeAsync(ICommandContext context, CommandDelegate next, CancellationToken cancellationToken)
    {
        // Only the payload length is logged, never its content; a null payload counts as 0.
        var message = $"[LoggingMiddleware] Before executing command: payload length {context.Payload?.Length ?? 0}";
        if (_logger != null)
        {
            _logger.LogInformation("{Message}", message);
        }
        else
        {
            Console.WriteLine(message);
        }

        // Elapsed time is the difference of two UTC readings, printed with two decimals; for
        // example, 12.3456 ms appears as 12.35ms.
        var startTime = DateTime.UtcNow;

        try
        {
            await next(context, cancellationToken);
            
            var elapsed = DateTime.UtcNow - startTime;
            var successMsg = $"[LoggingMiddleware] After executing command: success in {elapsed.TotalMilliseconds:F2}ms";
            if (_logger != null)
            {
                _logger.LogInformation("{Message}", successMsg);
            }
            else
            {
                Console.WriteLine(successMsg);
            }
        }
        catch (Exception ex)
        {
            var elapsed = DateTime.UtcNow - startTime;
            var errorMsg = $"[LoggingMiddleware] After executing command: failed after {elapsed.TotalMilliseconds:F2}ms";
            if (_logger != null)
            {
                _logger.LogError(ex, "{Message}", errorMsg);
            }
            else
            {
                Console.WriteLine(errorMsg + ". Error: " + ex.Message);
            }
            // A bare throw keeps the original stack trace while passing the failure on to the
            // caller.
            throw;
        }
    }
}

/*
 * Error kinds a CommandError carries; Unknown is zero, so an error whose Type was never set reads
 * as Unknown.
 */
namespace TELRATRONet.Base.Shared.Commands.Responses;

public enum ErrorType
{
    Unknown = 0,
    Validation,
    NotFound,
    DocumentNotFound,
    Unauthenticated,
    Unauthorized,
    Forbidden,
    AccessDenied,
    Conflict,
    ConcurrencyConflict,
    Concurrency,
    StateConflict,
    StateChanged,
    Network,
    NetworkError,
    NetworkException,
    Timeout,
    TimeoutException,
    RequestTimeout,
    Cancelled,
    Unreachable,
    ServiceUnavailable,
    InternalError,
    InternalServerError,
    DatabaseConnectionError,
    PersistenceException,
    CyvaTiaException,
    ResponseUncertain,
    OperationPending
}

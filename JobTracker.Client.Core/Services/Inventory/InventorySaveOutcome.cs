/*
 * Marks three server-side error types as unconfirmed: database connection, internal server error
 * and service unavailable. A null or any other type is not unconfirmed.
 */
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Client.Core.Services.Inventory;

internal static class InventorySaveOutcome {
	public static bool IsUnconfirmed(ErrorType? type) => type is
		ErrorType.DatabaseConnectionError or
		ErrorType.InternalServerError or
		ErrorType.ServiceUnavailable;
}

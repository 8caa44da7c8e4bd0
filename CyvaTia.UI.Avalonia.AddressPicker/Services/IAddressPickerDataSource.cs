/*
 * Asynchronous, cancellable two-step lookup contract: a search yields suggestions, then one
 * suggestion is resolved into a selection.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyvaTia.UI.Avalonia.AddressPicker.Models;

namespace CyvaTia.UI.Avalonia.AddressPicker.Services;

public interface IAddressPickerDataSource
{
    Task<IReadOnlyList<AddressSuggestion>> SearchAsync(AddressSearchRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a suggestion of the type SearchAsync returns, plus a session token string.
    /// </summary>
    Task<AddressSelection> ResolveAsync(AddressSuggestion suggestion, string sessionToken, CancellationToken cancellationToken = default);
}

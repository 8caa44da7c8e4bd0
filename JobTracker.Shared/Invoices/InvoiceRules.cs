using System;
using System.Collections.Generic;
using System.Linq;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Invoices;

namespace JobTracker.Shared.Invoices;

/// <summary>
/// Pure, side-effect free guards for invoice links and drafts.
/// </summary>
public static class InvoiceRules
{
    /// <summary>
    /// Whether a draft invoice's own figures may still be edited.  A draft tied to a quote
    /// version takes its contents from that version, so its contents are the quote's to
    /// change rather than the invoice's.  Links can still be cleared, which detaches the
    /// invoice to regain editability.
    /// </summary>
    public static bool CanEditContents(InvoiceStatus status, bool hasQuoteSource)
    {
        // Both conditions must hold, so an issued or void invoice is never editable, and a draft
        // becomes editable again only once its quote link is cleared.
        return status is InvoiceStatus.Draft && !hasQuoteSource;
    }

    /// <summary>
    /// Links may be attached or cleared freely until the invoice is void.  An issued invoice
    /// still grows payments, and a cleared link is also how an accidental association between
    /// a customer and a project is undone.
    /// </summary>
    public static bool CanChangeLinks(InvoiceStatus status)
    {
        // Draft, issued and any other non-void status all allow link changes; void is the single
        // terminal state here.
        return status is not InvoiceStatus.Void;
    }

    /// <summary>
    /// Whether the link to a quote version may be cleared.  Links must still be changeable,
    /// and an invoice taken from a quote version keeps that link once it has payment history.
    /// </summary>
    public static bool CanDetach(InvoiceStatus status, bool fromQuoteVersion, bool hasPaymentHistory)
    {
        // Detaching is refused only when the invoice is from a quote version and also has
        // payments; either alone still allows it.
        return CanChangeLinks(status) && (!fromQuoteVersion || !hasPaymentHistory);
    }

    /// <summary>
    /// Whether an invoice may be deleted outright: only when it has no payment history.
    /// </summary>
    public static bool CanDelete(bool hasPaymentHistory)
    {
        return !hasPaymentHistory;
    }

    /// <summary>
    /// The quote version a new draft should prefill from.  A specific version may be requested;
    /// otherwise the most recent accepted version wins, and failing that the newest issued one
    /// that is still current (not declined and not past its expiry).  A declined version or an
    /// expired proposal is never suggested.
    /// </summary>
    public static QuoteVersionDto? SelectSource(
        IEnumerable<QuoteVersionDto> issuedVersions,
        int? requested,
        DateTime utcNow)
    {
        // An accepted version counts as current even after its expiry, because acceptance fixes
        // it; a declined one is always excluded.
        IEnumerable<QuoteVersionDto> current = issuedVersions.Where(version =>
            version.DeclinedUtc is null
            && (version.AcceptedUtc is not null || version.ExpiresUtc is null || version.ExpiresUtc > utcNow));

        // A requested version that is declined or expired yields null rather than falling back to
        // automatic selection.
        if (requested is int version)
        {
            return current.FirstOrDefault(candidate => candidate.Version == version);
        }

        // Accepted versions sort first since true orders above false; within each group the
        // highest version number wins. An empty sequence yields null.
        return current
            .OrderByDescending(version => version.AcceptedUtc is not null)
            .ThenByDescending(version => version.Version)
            .FirstOrDefault();
    }
}

/*
 * Kinds of document template, each pinned to an explicit number.
 */
namespace JobTracker.Shared.Printing;

public enum DocumentTemplateKind { JobCard = 0, Quote = 1, Invoice = 2, Receipt = 3 }

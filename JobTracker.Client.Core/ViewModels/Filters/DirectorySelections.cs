/*
 * Builds an Active/Archived checklist with only Active selected, so FilterValues starts as
 * [false].
 */
using System;

namespace JobTracker.Client.Core.ViewModels.Filters;

public static class DirectorySelections
{
    public static CheckedSelection<bool> Archive(Action changed) =>
        new(new[] { (false, "Active"), (true, "Archived") }, changed, [false]);
}

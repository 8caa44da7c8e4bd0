using CyvaTia.Security.Permissions.Catalog;

namespace JobTracker.Server;

/// <summary>The organization permission catalogue: every key the client checks (JobTracker.Shared *PermissionKeys and the rest it names).</summary>
public static class PermissionCatalogue
{
    private static readonly (string Category, string Name, string Description, (string Key, string Name)[] Permissions)[] Areas =
    [
        ("jobs", "Jobs", "Jobs, their items and suggestions.",
        [
            ("jobs.view", "View jobs"), ("jobs.create", "Create jobs"), ("jobs.edit", "Edit jobs"), ("jobs.assign", "Assign jobs"),
            ("jobs.complete", "Complete own jobs"), ("jobs.complete.others", "Complete others' jobs"), ("jobs.close", "Close jobs"),
            ("jobs.reopen", "Reopen jobs"), ("jobs.print", "Print job cards"), ("jobs.archive", "Archive jobs"), ("jobs.restore", "Restore jobs"),
            ("jobs.items.record", "Record job items"), ("jobs.items.edit", "Edit job items"), ("jobs.items.remove", "Remove job items"),
            ("jobs.items.return", "Return job items"), ("jobs.suggestions.view", "View item suggestions"),
            ("jobs.suggestions.create", "Create item suggestions"), ("jobs.suggestions.edit", "Edit item suggestions"),
            ("jobs.suggestions.remove", "Remove item suggestions"),
        ]),
        ("customers", "Customers", "Customer records, merging and Xero contacts.",
        [
            ("customers.view", "View customers"), ("customers.create", "Create customers"), ("customers.edit", "Edit customers"),
            ("customers.archive", "Archive customers"), ("customers.restore", "Restore customers"), ("customers.merge", "Merge customers"),
            ("customers.import", "Import customers"), ("customers.export", "Export customers"),
        ]),
        ("quotes", "Quotes", "Quotes and their versions.",
        [
            ("quotes.view", "View quotes"), ("quotes.create", "Create quotes"), ("quotes.edit", "Edit quotes"), ("quotes.issue", "Issue quotes"),
            ("quotes.accept", "Accept or decline quotes"), ("quotes.link", "Link quotes"), ("quotes.print", "Print quotes"),
        ]),
        ("invoices", "Invoices", "Invoices, payments and receipts.",
        [
            ("invoices.view", "View invoices"), ("invoices.create", "Create invoices"), ("invoices.edit", "Edit invoices"),
            ("invoices.issue", "Issue invoices"), ("invoices.link", "Link invoices"), ("invoices.print", "Print invoices"),
            ("invoices.payments", "Record payments"), ("invoices.correct", "Correct payments"), ("invoices.delete", "Delete invoices"),
            ("invoices.void", "Void invoices"),
        ]),
        ("inventory", "Inventory", "Catalogue items and stock.",
        [
            ("inventory.view", "View inventory"), ("inventory.create", "Create catalogue items"), ("inventory.edit", "Edit catalogue items"),
            ("inventory.archive", "Archive catalogue items"), ("inventory.restore", "Restore catalogue items"),
            ("inventory.receive", "Receive stock"), ("inventory.adjust", "Adjust stock"), ("inventory.use", "Use stock"),
            ("inventory.settings", "Change inventory settings"),
        ]),
        ("organisation", "Organisation", "Organisation details, members and access.",
        [
            ("organisation.details.view", "View organisation details"), ("organisation.details.edit", "Edit organisation details"),
            ("organisation.members.view", "View members"), ("organisation.members.invite", "Invite members"),
            ("organisation.members.manage", "Manage members"), ("organisation.activity.view", "View activity"),
            ("organisation.access.manage", "Manage access"),
        ]),
    ];

    public static PermissionCatalog Catalog { get; } = PermissionCatalog.Create(builder =>
    {
        for (var i = 0; i < Areas.Length; i++)
        {
            var (category, name, description, permissions) = Areas[i];
            var order = i;
            builder.Category(category, name, c => c.Describe(description).Order(order));
            for (var j = 0; j < permissions.Length; j++)
            {
                var position = j;
                builder.Permission(permissions[j].Key, permissions[j].Name, category, p => p.Describe(permissions[position].Name + ".").Order(position));
            }
        }
    });
}

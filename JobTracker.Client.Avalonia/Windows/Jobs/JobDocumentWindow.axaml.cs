/*
 * Defines a job document window whose behavior comes entirely from its base class,
 * DraftDocumentWindow.
 */
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.Services;
using JobTracker.Client.Core.ViewModels.Customers;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Windows.Jobs
{
    public class JobDocumentWindow : DraftDocumentWindow
    {
        /// <summary>
        /// The body is empty, so only the implicit base constructor call runs.
        /// </summary>
        public JobDocumentWindow()
        {
        }
    }
}

using JobTracker.Client.Core.Enums.Jobs;
using JobTracker.Client.Core.ViewModels.Workspace;

namespace JobTracker.Client.Core.ViewModels.Jobs
{
    /// <summary>
    /// One of the nine frozen dashboard cards. The open delegate it is given is
    /// the view's navigation delegate; the tile carries no other knowledge of the browser.
    /// </summary>
    public sealed class JobDashboardTileViewModel
        : DashboardCountViewModel
    {
        public JobDashboardTileViewModel(string title, JobDashboardSection section, Action<JobDashboardSection> open)
            : base(title, () => open(section)) => Section = section;

        /// <summary>
        /// Fixed at construction; the dashboard maps it to the matching count after each load.
        /// </summary>
        public JobDashboardSection Section
        {
            get;
        }
    }
}

/*
 * Where job work happens: Workshop (0, the default) or OnSite.
 */
namespace JobTracker.Shared.Enums.Jobs;

public enum JobWorkSetting { Workshop, OnSite }

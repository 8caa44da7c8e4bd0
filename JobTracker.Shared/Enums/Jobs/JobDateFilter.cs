namespace JobTracker.Shared.Enums.Jobs;

/// <summary>
/// The calendar-day switch over a job's Date. Appended only; never renumber (the values are a
/// persisted cache identity).
/// </summary>
public enum JobDateFilter { All = 0, Today, Tomorrow, ThisWeek, Overdue, Yesterday, Upcoming, LastWeek, NextWeek }

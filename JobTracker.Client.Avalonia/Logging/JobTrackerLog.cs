/*
 * Declares source-generated log methods for failures when reading, saving or cleaning up
 * preferences and remembered sessions. Each method takes the logger and the caught exception, and
 * the generator writes the body.
 */
using System;
using Microsoft.Extensions.Logging;

namespace JobTracker.Client.Avalonia.Logging;

// LoggerMessage source generation provides typed event IDs and avoids string
// interpolation overhead when a given log level is disabled.
internal static partial class JobTrackerLog
{
	/// <summary>
	/// Each method has a fixed event ID from 2000 to 2005. Temporary cleanup and single-key read
	/// failures log at Debug; whole-file load/save and session failures log at Warning.
	/// </summary>
	[LoggerMessage(
		EventId = 2000,
		Level = LogLevel.Debug,
		Message = "A temporary JobTracker preference file could not be removed.")]
	internal static partial void PreferenceCleanupFailed(
		ILogger logger,
		Exception exception);

	/// <summary>
	/// The {PreferenceKey} placeholder binds to the preferenceKey parameter, so the key is recorded
	/// as a structured property as well as in the text.
	/// </summary>
	[LoggerMessage(
		EventId = 2001,
		Level = LogLevel.Debug,
		Message = "A JobTracker preference could not be read. Key={PreferenceKey}")]
	internal static partial void PreferenceReadFailed(
		ILogger logger,
		Exception exception,
		string preferenceKey);

	[LoggerMessage(
		EventId = 2002,
		Level = LogLevel.Warning,
		Message = "JobTracker preferences could not be loaded; defaults will be used.")]
	internal static partial void PreferencesLoadFailed(
		ILogger logger,
		Exception exception);

	[LoggerMessage(
		EventId = 2003,
		Level = LogLevel.Warning,
		Message = "JobTracker preferences could not be saved.")]
	internal static partial void PreferencesSaveFailed(
		ILogger logger,
		Exception exception);

	[LoggerMessage(
		EventId = 2004,
		Level = LogLevel.Warning,
		Message = "The invalid remembered JobTracker session file could not be removed.")]
	internal static partial void RememberedSessionCleanupFailed(
		ILogger logger,
		Exception exception);

	[LoggerMessage(
		EventId = 2005,
		Level = LogLevel.Warning,
		Message = "The remembered JobTracker session could not be loaded and was discarded.")]
	internal static partial void RememberedSessionLoadFailed(
		ILogger logger,
		Exception exception);
}

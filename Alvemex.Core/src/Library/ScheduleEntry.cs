namespace Alvemex.Core.Library;

/// <summary>One timeline mark: from this wall-clock moment, show this library item.</summary>
public readonly record struct ScheduleEntry(TimeOnly From, string ItemId);

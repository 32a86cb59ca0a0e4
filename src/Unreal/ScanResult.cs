/*
 * What a scan found: the team instances in object order, their readouts, the player's object entry
 * and the property that is read and written; and the outcome of one write.
 */
using System.Collections.Generic;

namespace ShieldwallReflect.Unreal;

public sealed record ScanResult(IReadOnlyList<ObjectEntry> Instances, IReadOnlyList<TeamReadout> Teams, TeamReadout PlayerReadout, ObjectEntry Player, PropertyInfo ValueProperty);

public sealed record TeamReadout(string Name, bool IsPlayer, IReadOnlyList<ColumnValue> Columns, int CurrentValue);

public readonly record struct ColumnValue(string Name, string Value);

public sealed record WriteOutcome(bool Success, int Previous, int ReadBack, string Message, string? Hint, bool Retryable);

/*
 * Immutable data records for a saved job tester profile, an active profile with its history, and
 * job geometry as an outline with holes, with no behavior beyond record equality and copying.
 */
using RalveTo.Core;
using Nest = RalveTo.Nesting;

namespace RalveTo.UI.Jobs;

/// <summary>
/// Both fields are nullable, so a value may carry a boolean, an integer, both or neither.
/// </summary>
public readonly record struct JobTesterParameterValue(
    bool? Boolean,
    int? Integer);

public sealed record JobTesterProfile(
    int SchemaVersion,
    string CandidateId,
    string CandidateName,
    string ContentIdentity,
    string BuildIdentity,
    int ParameterSchemaVersion,
    int EvaluatorVersion,
    bool UsePowerMode,
    string Goal,
    Dictionary<string, JobTesterParameterValue> Overrides,
    string ConfirmationDirectory,
    string LayoutFingerprint,
    DateTimeOffset AcceptedAt,
    bool Recommended)
{
    public const int CurrentSchemaVersion = 1;
}

public sealed record JobTesterProfileConfiguration(
    JobTesterProfile Active,
    JobTesterProfile[] History);

/// <summary>
/// SourceGeometry defaults to null when omitted.
/// </summary>
public sealed record JobGeometry(
    Point2D[] Outline,
    Point2D[][] Holes,
    SourceGeometry? SourceGeometry = null);

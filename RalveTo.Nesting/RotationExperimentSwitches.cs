using System.Reflection;

namespace RalveTo.Nesting;

/// <summary>Runtime switches for reproducible experiments in one nest process.</summary>
public static class RotationExperimentSwitches
{
	/// <summary>
	/// Field initializers run before the static constructor body, so these defaults are the state
	/// before the environment variable is applied.
	/// </summary>
	public static bool CentredHoleCandidate = true;

	/// <summary>When true, let a compatible filler stay in a primary hole when it fits.</summary>
	public static bool HoleAwareFillerEligibility = true;

	/// <summary>When true, prefer a primary-hole filler when score ties.</summary>
	public static bool HoleWinsScoreTie = true;

	public static bool BoundaryCompactionRotation = true;

	public static bool BoundaryCompactionRotateInPlace;

	/// <summary>When true, a sheet may remnant-stop later after a better earlier material use.</summary>
	public static bool UsefulRemnantAcrossSheets = true;

	/// <summary>When true, inspect a useful remnant before placing the material's last known sheet.</summary>
	public static bool UsefulRemnantBeforeLastSheet;

	/// <summary>When true, spend worst-known-sheet search effort for equal boundary compaction after normal placement.</summary>
	public static bool BoundaryCompactionWorstSheet = true;

	/// <summary>When true, a successful host+filler joint beats a nearly equal old row.</summary>
	public static bool RewardHoleNesting = true;

	/// <summary>When true, that reward raises only that pair's remnant floor for length.</summary>
	public static bool RewardHoleNestingAboveRemnant;

	/// <summary>When true, use one bounded trial order that puts the filler after accepted hosts.</summary>
	public static bool FillerFollowsHost;

	/// <summary>When true, add bounded host/filler local starts for assembled sheets.</summary>
	public static bool HostFillerPairHints = true;

	public static bool NeighborRotationEvacuation = true;

	/// <summary>When true, score complete primary holes by previous-angle insertion opportunity.</summary>
	public static bool PocketGeometryAngleOrder = true;

	public static bool HostFillerJointPlacement = true;

	public static bool HostFillerJointPlacementAt90Degrees;

	/// <summary>When true, also lay down a bounded row of repeated host/filler assemblies.</summary>
	public static bool HostFillerAssemblyStrips;

	/// <summary>When true, let assembly strips track their current width before adding a variant.</summary>
	public static bool GuardedAssemblyStrips = true;

	/// <summary>When true, add bounded two-part starts for adjacent enclosing-parent shapes.</summary>
	public static bool MixedShapePairHints = true;

	/// <summary>
	/// Maps a case-insensitive switch name to the name of a public static bool field of this class.
	/// Apply and Snapshot find that field by reflection, so a value that names no field makes
	/// GetField return null and fails there.
	/// </summary>
	private static readonly Dictionary<string, string> SwitchFields = new(StringComparer.OrdinalIgnoreCase)
	{
		[vj.avp.qR()] = vj.avp.qr(),
		[vj.avp.qS()] = vj.avp.qs(),
		[vj.avp.qT()] = vj.avp.qt(),
		[vj.avp.qU()] = vj.avp.qu(),
		[vj.avp.qV()] = vj.avp.qv(),
		[vj.avp.qW()] = vj.avp.qw(),
		[vj.avp.qX()] = vj.avp.qx(),
		[vj.avp.qY()] = vj.avp.qy(),
		[vj.avp.qZ()] = vj.avp.qz(),
		[vj.avp.RA()] = vj.avp.Ra(),
		[vj.avp.RB()] = vj.avp.Rb(),
		[vj.avp.RC()] = vj.avp.Rc(),
		[vj.avp.RD()] = vj.avp.Rd(),
		[vj.avp.RE()] = vj.avp.Re(),
		[vj.avp.RF()] = vj.avp.Rf(),
		[vj.avp.RG()] = vj.avp.Rg(),
		[vj.avp.RH()] = vj.avp.Rh(),
		[vj.avp.RI()] = vj.avp.Ri(),
		[vj.avp.RJ()] = vj.avp.Rj(),
	};

	/// <summary>Snapshot of every named switch's current value.</summary>
	public static IReadOnlyDictionary<string, bool> Snapshot()
		=> SwitchFields.ToDictionary(
			item => item.Key,
			item => (bool)typeof(RotationExperimentSwitches)
				.GetField(item.Value)!
				.GetValue(null)!);

	/// <summary>
	/// Runs once, before the first use of this type. The variable holds comma-separated names; for
	/// example " +X , -Y" applies "+X" and then "-Y" after trimming.
	/// </summary>
	static RotationExperimentSwitches()
	{
		string? environmentValue = Environment.GetEnvironmentVariable(vj.avp.RK());
		if (string.IsNullOrWhiteSpace(environmentValue))
		{
			// An unset or blank variable keeps the declared defaults.
			return;
		}
		// Names apply in order, so a later entry overrides an earlier one, and the all-off name
		// resets whatever came before it. Unknown names are skipped because Apply's result is
		// ignored.
		foreach (string field in environmentValue.Split(
			',',
			StringSplitOptions.RemoveEmptyEntries))
		{
			Apply(field.Trim());
		}
	}

	/// <summary>
	/// Applies an experiment name. A leading '+' turns it on; a leading '-'
	/// or no prefix turns it off. A special name turns all of them off,
	/// giving a repeatable old baseline.
	/// </summary>
	public static bool Apply(string name)
	{
		// The all-off name is checked before any prefix is stripped, so it is recognised only
		// without '+' or '-'.
		if (string.Equals(name, vj.avp.Rk(), StringComparison.OrdinalIgnoreCase))
		{
			SetAll(false);
			return true;
		}
		// Only '+' enables. '-' and a bare name both disable.
		bool enabled = name.StartsWith('+');
		// Only one prefix character is removed, so "+" alone becomes an empty name and is not
		// found.
		string stripped = name.StartsWith('+') ||
			name.StartsWith('-')
			? name[1..]
			: name;
		if (!SwitchFields.TryGetValue(stripped, out string? field))
		{
			// An unknown name changes nothing.
			return false;
		}
		typeof(RotationExperimentSwitches)
			.GetField(field)!
			.SetValue(null, enabled);
		return true;
	}

	/// <summary>Turns every named experiment in or out together.</summary>
	public static void SetAll(bool value)
	{
		// The six switches that default to false are not set here, so SetAll(false) leaves any of
		// them that were turned on earlier still on.
		MixedShapePairHints = value;
		GuardedAssemblyStrips = value;
		HostFillerJointPlacement = value;
		PocketGeometryAngleOrder = value;
		NeighborRotationEvacuation = value;
		HostFillerPairHints = value;
		RewardHoleNesting = value;
		BoundaryCompactionWorstSheet = value;
		UsefulRemnantAcrossSheets = value;
		BoundaryCompactionRotation = value;
		HoleWinsScoreTie = value;
		HoleAwareFillerEligibility = value;
		CentredHoleCandidate = value;
	}

	/// <summary>Describes the effective setting for logs.</summary>
	public static string Describe()
		=> $"{vj.avp.RL()}{On(CentredHoleCandidate)}{vj.avp.Rl()}{On(HoleAwareFillerEligibility)}{vj.avp.kq()}" +
		   $"{vj.avp.RM()}{On(HoleWinsScoreTie)}{vj.avp.Rm()}{On(BoundaryCompactionRotation)}{vj.avp.kq()}" +
		   $"{vj.avp.RN()}{On(BoundaryCompactionRotateInPlace)}{vj.avp.kq()}" +
		   $"{vj.avp.Rn()}{On(UsefulRemnantAcrossSheets)}{vj.avp.RO()}{On(UsefulRemnantBeforeLastSheet)}{vj.avp.kq()}" +
		   $"{vj.avp.Ro()}{On(BoundaryCompactionWorstSheet)}{vj.avp.RP()}{On(RewardHoleNesting)}{vj.avp.kq()}" +
		   $"{vj.avp.Rp()}{On(FillerFollowsHost)}{vj.avp.RQ()}{On(HostFillerPairHints)}{vj.avp.kq()}" +
		   $"{vj.avp.Rq()}{On(RewardHoleNestingAboveRemnant)}{vj.avp.kq()}{vj.avp.RR()}{On(NeighborRotationEvacuation)}" +
		   $"{vj.avp.Rr()}{On(PocketGeometryAngleOrder)}{vj.avp.RS()}{On(HostFillerJointPlacement)}{vj.avp.kq()}" +
		   $"{vj.avp.Rs()}{On(HostFillerJointPlacementAt90Degrees)}{vj.avp.RT()}{On(HostFillerAssemblyStrips)}" +
		   $"{vj.avp.kq()}{vj.avp.Rt()}{On(GuardedAssemblyStrips)}{vj.avp.RU()}{On(MixedShapePairHints)}";

	private static string On(bool value)
		=> value ? vj.avp.S() : vj.avp.O();
}

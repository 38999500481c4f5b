// Stand-in for the workplace licence check, which is not part of this code. It always refuses: no
// licence file is ever valid and no key is made.
namespace RalveTo.UI.Licensing;

public sealed record LicenseInstallResult(bool IsValid, string Message);

public sealed class WorkplaceLicenseGate
{
    /// <summary>The code shown to the user for this computer: its name, no key.</summary>
    public string MachineCode => Environment.MachineName;

    /// <summary>Always false: this computer holds no valid licence.</summary>
    public bool HasValidLicense() => false;

    /// <summary>Always refuses the file.</summary>
    public LicenseInstallResult Install(string path) => new(false,
        "Lisenssiä ei hyväksytty: tässä versiossa ei ole lisenssipalvelua. / The licence was not accepted: this build has no licence service.");
}

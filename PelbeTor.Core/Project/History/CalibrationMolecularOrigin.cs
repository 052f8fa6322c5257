namespace PelbeTor.Core.History;

/// <summary>
/// Where a control-molecular (D → Mw) calibration came from: the control folder and the data root
/// it was measured on, with the keys that may authenticate it.
/// </summary>
public sealed class CalibrationMolecularOrigin
{
    public string ControlFolder { get; set; } = "";
    public string SourceRoot { get; set; } = "";
    public List<string> CandidateKeys { get; set; } = new();
    public string SourceFingerprint { get; set; } = "";

    /// <summary>Throws unless one of the keys authenticates the origin.</summary>
    public static void Authenticate(IReadOnlyList<string> keys) => throw new NotImplementedException();
}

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

    /// <summary>
    /// Throws unless one of the keys authenticates the origin. The caller passes the candidate keys
    /// followed by the source fingerprint: the fingerprint (the last key) must be present and equal
    /// one of the candidates (ignoring case), so an origin whose source was re-keyed is refused.
    /// </summary>
    public static void Authenticate(IReadOnlyList<string> keys)
    {
        var fingerprint = keys.Count == 0 ? "" : keys[^1];
        if (string.IsNullOrWhiteSpace(fingerprint) || !keys.Take(keys.Count - 1).Any(k => string.Equals(k, fingerprint, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(UiText.L("El origen de la calibración molecular del control no se puede autenticar.",
                "The control's molecular-calibration origin cannot be authenticated."));
    }
}

/*
 * Builds minimal flow records by hand, giving every field a fixed default so that rule tests can
 * vary one field at a time.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.Flow;

/// <summary>Small hand-made diagnoses for the flow rules.</summary>
internal static class FlowTestData
{
    /// <summary>
    /// Every ramp has the same three-point attenuation curve; only the id and Δ vary.
    /// </summary>
    public static FlowRamp Ramp(string id, double deltaMs = 50) =>
        new(id, id, deltaMs, [0.1, 0.5, 1.0], [1.0, 0.6, 0.3], null, [1.0, 0.6, 0.3], 0.01, true, "", true);

    /// <summary>
    /// leaveOut sets how many leave-one-out fits the model carries, each at the model's own D.
    /// </summary>
    public static FlowModelFit Model(string name, double d = 0.5, bool converged = true, bool excluded = false, double spread = 0.02, int leaveOut = 3) =>
        new(name, d, 0.01, 0.01, 0.1, converged, false, spread, 0, 0, 0,
            Enumerable.Range(0, leaveOut).Select(i => new FlowLeaveOut("r" + i, d, 0.01)).ToArray(), true, excluded, 0, []);

    /// <summary>
    /// The signal gets rampCount ramps at Δ = 50, 100, 150 ms and so on; estimability is
    /// "estimable" only for the no_detectable_convection state.
    /// </summary>
    public static FlowDiagnosis Diagnosis(string label, double ppm, string state, bool reference = false, FlowRampDiagnostic[]? ramps = null, FlowModelFit[]? models = null, int rampCount = 3) =>
        new(new FlowSignal(label, ppm, reference, Enumerable.Range(0, rampCount).Select(i => Ramp("r" + i, 50 + 50 * i)).ToArray()),
            state == "no_detectable_convection" ? "estimable" : "conditionally_estimable", "diffusion_only", [],
            new FlowDetection(state, "common_distribution", []), ramps ?? [], models ?? [Model("diffusion_only")], null, null);

    /// <summary>
    /// The id is "r" plus Δ, and the same D fills all three D fields.
    /// </summary>
    public static FlowRampDiagnostic RampRow(double deltaMs, double d) => new("r" + deltaMs, deltaMs, d, d, d, 0.99, 0, 1, 0.1, 0.01);

    /// <summary>
    /// The study key is "key-" plus the root, and the timestamp is the current UTC time.
    /// </summary>
    public static FlowAudit Audit(string root, params FlowDiagnosis[] diagnoses) =>
        new(FlowAudit.CurrentSchema, DateTimeOffset.UtcNow,
            new FlowStudy(new FlowInput(root, new AnalysisSettings(), [], 0.035, null), "key-" + root, diagnoses.Select(d => d.Input).ToArray(), []),
            diagnoses, [], "");
}

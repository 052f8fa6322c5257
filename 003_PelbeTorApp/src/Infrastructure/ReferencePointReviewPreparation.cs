/*
 * Builds the data for a reference-point review of one sample. It records the raw inputs, discovers
 * the experiments in the ramp and checks them, loads each spectrum, computes one b-value per
 * experiment, and hands everything to the shared attenuation inspection. VerifyInputs is called on
 * the recorded inputs both before and after that inspection, so the verification brackets the
 * spectrum work.
 */
using System.IO;
using PelbeTor.Core;

namespace PelbeTor.App.Infrastructure;

public static class ReferencePointReviewPreparation
{
    public static ReferenceAttenuationReviewData Inspect(SampleConfiguration sample, AnalysisSettings settings, ReferenceExtractionSpec specification, CancellationToken cancellationToken = default)
    {
        var service = new BrukerSpectrumService();
        ReferenceInputHash[] raw = SharedReferenceAttenuation.CaptureRawInputs(sample.DataRoot, ExperimentExpression.Parse(sample.ExperimentExpression), sample.ProcessNumber, cancellationToken);
        // A custom calibration is passed to discovery as a one-element array. Without one,
        // discovery receives null.
        var experiments = RampDetector.ValidateRange(sample, service.Discover(sample.DataRoot, sample.ProcessNumber, settings.CustomCalibration is { } calibration ? new[] { calibration } : null));
        MolecularDomain.Validate(experiments);
        var raws = new List<SpectrumData>();
        // Cancellation is checked before each spectrum is loaded.
        foreach (var experiment in experiments) { cancellationToken.ThrowIfCancellationRequested(); raws.Add(service.Load(sample.DataRoot, experiment.Number, sample.ProcessNumber)); }
        double[] bValues;
        // A calibration with explicit inputs needs the sample's confirmed gradient input. If that
        // input is missing, this throws before any b-value is computed.
        if (settings.CustomCalibration is { UsesExplicitInputs: true } cal)
            bValues = (sample.GradientInput ?? throw new InvalidDataException("Confirm this ramp's effective encoding before reviewing reference points."))
                .ValidateAndGetB(cal, sample, experiments);
        else
        {
            double coefficient = NativeCalibration.Resolve(settings, experiments[0]).Item2;
            // The coefficient comes from the first experiment and must be finite and positive.
            // Every experiment must then match it to within a relative 1e-12. For example, a ratio
            // of 1.000000001 throws.
            if (!double.IsFinite(coefficient) || coefficient <= 0 || experiments.Any(a => Math.Abs(NativeCalibration.Resolve(settings, a).Item2 / coefficient - 1) > 1e-12))
                throw new InvalidDataException("The instrumental diffusion coefficient varies within this ramp.");
            // Each b-value is (gradient percent / 100)² / coefficient × 1e9. For example, 50% with
            // a coefficient of 1 gives 0.25e9.
            bValues = experiments.Select(a => Math.Pow((a.GradientPercent ?? throw new InvalidDataException("Measured gradient is missing.")) / 100.0, 2) / coefficient * 1e9).ToArray();
        }
        SharedReferenceAttenuation.VerifyInputs(raw, cancellationToken);
        ReferenceAttenuationReviewData data = SharedReferenceAttenuation.Inspect(specification, raws, bValues, raw, cancellationToken);
        SharedReferenceAttenuation.VerifyInputs(raw, cancellationToken);
        return data;
    }
}

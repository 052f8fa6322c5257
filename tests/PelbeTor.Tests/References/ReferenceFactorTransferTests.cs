/*
 * Tests moving a reference factor from one ramp to others. A sealed source is captured from a
 * context, extraction evidence and a request, then targets are checked for blockers and for mere
 * differences. Decisions are confirmed singly or prepared per target, and the
 * no-internal-reference choice is covered. Contexts store their own SHA-256: Sealed reseals after
 * a with-edit, while plain with-edits on Context() keep the old hash.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.References;

public class ReferenceFactorTransferTests
{
    /// <summary>
    /// Four experiments, 10 to 13, each with a matching acquisition record.
    /// </summary>
    static ReferenceFactorTransferContext Context()
    {
        var c = new ReferenceFactorTransferContext
        {
            DataRoot = "/data/a", ProcessNumber = 1, ExperimentNumbers = [10, 11, 12, 13],
            Acquisitions = [new() { Number = 10 }, new() { Number = 11 }, new() { Number = 12 }, new() { Number = 13 }],
            Solvent = "CDCl3", MeanTemperatureK = 298.15
        };
        // The hash is computed before ContextSha256 is set, and the result is stored in a copy.
        return c with { ContextSha256 = c.ComputeSha256() };
    }

    /// <summary>
    /// An accepted automatic selection using the first three of four rows, with a measured D of
    /// 0.8.
    /// </summary>
    static ReferenceExtractionEvidence Evidence(bool accepted = true) => new()
    {
        Spec = new ReferenceExtractionSpec { CenterPpm = 0.2, PointSelection = new ReferencePointSelectionPolicy() },
        Experiments = [10, 11, 12, 13], BValues = [0, 1, 2, 3], Signals = [4, 3, 2, 1], Used = [true, true, true, false],
        MeasuredD = 0.8, DStandardError = 0.01, R2 = 0.999,
        PointSelection = new ReferencePointSelectionEvidence { Accepted = accepted }
    };

    /// <summary>
    /// With ExpectedD 1.0 and a measured D of 0.8, the only consistent factor is 1.25.
    /// </summary>
    static ReferenceFactorSourceRequest Request(double factor) => new()
    {
        Label = "TTMS", RadiusAngstrom = 3.65, ExpectedD = 1.0, ReferenceFactor = factor, ReferenceCI95 = 0.05, IdentityEvidence = "reviewed"
    };

    [Fact]
    public void Only_accepted_automatic_or_confirmed_manual_selections_are_transferable()
    {
        // An accepted automatic selection maps to the v2 protocol. A rejected selection, or no
        // selection at all, throws. Three rows are flagged as used.
        Assert.Equal("prime-window-signed-mean.v2", ReferenceFactorTransfer.SelectionProtocol(Evidence()));
        Assert.Throws<InvalidDataException>(() => ReferenceFactorTransfer.SelectionProtocol(Evidence(accepted: false)));
        Assert.Throws<InvalidDataException>(() => ReferenceFactorTransfer.SelectionProtocol(Evidence() with { Spec = new() { CenterPpm = 0.2 }, PointSelection = null }));
        Assert.Equal(3, ReferenceFactorTransfer.SelectedRows(Evidence()));
    }

    [Fact]
    public void Source_factor_must_be_expected_over_measured_D()
    {
        // SourceSha256 is 64 hex characters and also serves as SourceId. A factor of 1.3
        // contradicts 1.25, and an unreviewed capture is refused.
        var source = ReferenceFactorTransfer.CaptureSource(Context(), Evidence(), Request(1.25), reviewed: true);
        Assert.Equal(64, source.SourceSha256.Length);
        Assert.Equal(source.SourceSha256, source.SourceId);
        Assert.Throws<InvalidDataException>(() => ReferenceFactorTransfer.CaptureSource(Context(), Evidence(), Request(1.3), reviewed: true));
        Assert.Throws<InvalidOperationException>(() => ReferenceFactorTransfer.CaptureSource(Context(), Evidence(), Request(1.25), reviewed: false));
        // 1.0 / 0.4 = 2.5 lies outside [0.5, 2].
        Assert.Throws<InvalidDataException>(() => ReferenceFactorTransfer.CaptureSource(Context(), Evidence() with { MeasuredD = 0.4 }, Request(2.5), reviewed: true));
    }

    [Fact]
    public void Context_hash_detects_any_edit() =>
        Assert.Throws<InvalidDataException>(() => (Context() with { MeanTemperatureK = 300 }).Validate());

    [Fact]
    public void No_standard_choice_needs_reason_and_no_enabled_reference_and_stays_bound_to_its_ramp()
    {
        // A too-short reason is refused. An added reference blocks the choice until it is
        // disabled. The decision is then bound to run R1 and to its exact reason.
        var sample = new SampleConfiguration { DataRoot = "/data/a", ExperimentExpression = "10-13", ProcessNumber = 1 };
        Assert.Throws<InvalidOperationException>(() => NoInternalReferenceChoice.Confirm(sample, "R1", "too short", "me", true));
        sample.References.Add(new ReferenceSelection { Label = "TTMS" });
        Assert.Throws<InvalidOperationException>(() => NoInternalReferenceChoice.Confirm(sample, "R1", "No standard was added to this tube.", "me", true));
        sample.References[0].Enabled = false;
        var decision = NoInternalReferenceChoice.Confirm(sample, "R1", "No standard was added to this tube.", "me", true);
        decision.Validate(sample, "R1");
        Assert.Throws<InvalidDataException>(() => decision.Validate(sample, "R2"));
        Assert.Throws<InvalidDataException>(() => (decision with { Reason = "edited reason for the decision" }).Validate(sample, "R1"));
    }

    /// <summary>
    /// Blanks the stored hash before recomputing it, so the new hash covers the edited fields.
    /// </summary>
    static ReferenceFactorTransferContext Sealed(ReferenceFactorTransferContext c) => c with { ContextSha256 = (c with { ContextSha256 = "" }).ComputeSha256() };

    [Fact]
    public void Targets_are_blocked_by_local_references_or_a_different_measurement_but_not_by_temperature()
    {
        var source = ReferenceFactorTransfer.CaptureSource(Context(), Evidence(), Request(1.25), reviewed: true);
        // The unchanged context is compatible. A warmer target stays compatible with exactly one
        // difference, while active local references or a different solvent block it.
        Assert.True(ReferenceFactorTransfer.CheckTarget(source, Context()).Compatible);
        var warmer = ReferenceFactorTransfer.CheckTarget(source, Sealed(Context() with { MeanTemperatureK = 303.15 }));
        Assert.True(warmer.Compatible);
        Assert.Single(warmer.Differences);
        Assert.Equal(["target-has-active-local-references"], ReferenceFactorTransfer.CheckTarget(source, Context() with { ActiveLocalReferences = 1 }).Blockers);
        Assert.Contains("solvent-differs", ReferenceFactorTransfer.CheckTarget(source, Context() with { Solvent = "D2O" }).Blockers);
    }

    [Fact]
    public void Confirmed_decision_needs_reason_acknowledgement_and_a_compatible_target()
    {
        var source = ReferenceFactorTransfer.CaptureSource(Context(), Evidence(), Request(1.25), reviewed: true);
        // This target differs only by DataRoot and is resealed, so it is compatible.
        var target = Sealed(Context() with { DataRoot = "/data/b" });
        // A short reason, a missing acknowledgement, or a target with active local references each
        // refuse the confirmation.
        Assert.Throws<InvalidOperationException>(() => ReferenceFactorTransfer.Confirm(source, target, "short", "me", true));
        Assert.Throws<InvalidOperationException>(() => ReferenceFactorTransfer.Confirm(source, target, "Same probe and tube series.", "me", false));
        Assert.Throws<InvalidOperationException>(() => ReferenceFactorTransfer.Confirm(source, Sealed(target with { ActiveLocalReferences = 2 }), "Same probe and tube series.", "me", true));
        var decision = ReferenceFactorTransfer.Confirm(source, target, "Same probe and tube series.", "me", true);
        // The 64-character decision hash appears in the English description.
        Assert.Equal(64, decision.DecisionSha256.Length);
        Assert.Contains(decision.DecisionSha256, ReferenceFactorTransfer.Describe(decision, "en"));
    }

    [Fact]
    public void Prepared_decisions_carry_the_typed_reason_one_per_target_and_refuse_what_Confirm_refuses()
    {
        var source = ReferenceFactorTransfer.CaptureSource(Context(), Evidence(), Request(1.25), reviewed: true);
        ReferenceFactorTransferContext[] targets = [Sealed(Context() with { DataRoot = "/data/b" }), Sealed(Context() with { DataRoot = "/data/c" })];
        const string text = "Same probe and tube series · TTMS 10-13 → b, c";
        // One decision per target, in target order. Both reason and selection text are the typed
        // text, and the hash equals ReferenceHashing.Json over the decision with that field
        // blanked.
        var decisions = ReferenceFactorTransfer.PrepareDecisions(targets, source, text);
        Assert.Equal(targets, decisions.Select(d => d.Target));
        Assert.All(decisions, d =>
        {
            Assert.Equal(text, d.Reason);
            Assert.Equal(text, d.SelectionText);
            Assert.Equal(ReferenceHashing.Json(d with { DecisionSha256 = "" }), d.DecisionSha256);
        });
        // A short reason, or one blocked target anywhere in the list, refuses the whole batch.
        Assert.Throws<InvalidOperationException>(() => ReferenceFactorTransfer.PrepareDecisions(targets, source, "too short"));
        Assert.Throws<InvalidOperationException>(() => ReferenceFactorTransfer.PrepareDecisions([targets[0], Sealed(targets[1] with { ActiveLocalReferences = 1 })], source, text));
    }

    [Fact]
    public void A_short_typed_reason_is_refused_before_the_selection_text_is_built()
    {
        // The reason "x" is rejected. Otherwise the trimmed reason is joined to the label with " ·
        // " and to the comma-separated targets with " → ".
        Assert.Throws<InvalidOperationException>(() => ReferenceFactorTransfer.SelectionText("x", "TTMS 10-13 · archived source", ["b", "c"]));
        Assert.Equal("Same probe and tube series · TTMS → b, c", ReferenceFactorTransfer.SelectionText(" Same probe and tube series ", "TTMS", ["b", "c"]));
    }
}

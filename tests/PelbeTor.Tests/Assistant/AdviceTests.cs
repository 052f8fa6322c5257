/*
 * Checks the assistant's advice layer. AdviceCadence is driven through a scripted timeline of
 * observations, starts, failures and touches. The tests also cover snapshot keys and question
 * answering over articles, loopback-only endpoint parsing and client construction. The rest covers
 * peak inspection of a synthetic spectrum, hashed RAG retrieval and projection legend text.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.Assistant;

public sealed class AdviceTests
{
    /// <summary>
    /// A fixed start instant keeps every cadence offset below deterministic.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void CadenceWaitsForStabilityRunsOnceAndBacksOff()
    {
        // The timeline below fits these arguments as a 3 s stability wait, a 20 s minimum interval
        // between starts and a 1 min backoff after failure.
        var cadence = new AdviceCadence(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1));
        cadence.Observe("k1", T0);
        Assert.False(cadence.TryStart("k1", T0.AddSeconds(1)));          // not yet stable
        Assert.True(cadence.TryStart("k1", T0.AddSeconds(4)));
        Assert.False(cadence.TryStart("k1", T0.AddSeconds(40)));         // each context once
        // ReviewAgain re-arms a context that has already run, so the same key may start again at
        // 40 s.
        cadence.ReviewAgain("k1");
        Assert.True(cadence.TryStart("k1", T0.AddSeconds(40)));
        cadence.Observe("k2", T0.AddSeconds(41));
        // k2 has been stable for 4 s, but only 5 s have passed since the start at 40 s, under the
        // 20 s interval.
        Assert.False(cadence.TryStart("k2", T0.AddSeconds(45)));         // minimum interval since the last start
        cadence.Failure(T0.AddSeconds(60));
        // At 100 s, only 40 s have passed since the failure at 60 s. At 121 s it is 61 s, past the
        // one-minute backoff.
        Assert.False(cadence.TryStart("k2", T0.AddSeconds(100)));        // backing off
        Assert.True(cadence.TryStart("k2", T0.AddSeconds(121)));
        cadence.Observe("k3", T0.AddSeconds(200));
        cadence.Touch(T0.AddSeconds(210));
        Assert.False(cadence.TryStart("k3", T0.AddSeconds(211)));        // interaction restarts the stability wait
    }

    [Fact]
    public void SnapshotKeyFollowsContentNotBusyAndAnswerRanksDocuments()
    {
        var docs = SecondaryAdviceSnapshot.Articles("en", "summary", "components");
        var snapshot = new SecondaryAdviceSnapshot("components", "Signal 1", "Draft", "C2", docs, false) { NextStep = "Apply" };
        // Flipping the last constructor flag leaves Key unchanged, but changing the signal name
        // alters it.
        Assert.Equal(snapshot.Key, new SecondaryAdviceSnapshot("components", "Signal 1", "Draft", "C2", docs, true) { NextStep = "Apply" }.Key);
        Assert.NotEqual(snapshot.Key, new SecondaryAdviceSnapshot("components", "Signal 2", "Draft", "C2", docs, false) { NextStep = "Apply" }.Key);
        // The question about components must rank the "components" article first, and the answer
        // text must carry the snapshot's NextStep.
        var answer = SecondaryQuestions.Answer(snapshot, "How do I review distribution components?", "en");
        Assert.Equal("components", answer.Documents[0].Id);
        Assert.Contains("Next step: Apply", answer.Text);
        // An unknown article id raises KeyNotFoundException rather than being skipped.
        Assert.Throws<KeyNotFoundException>(() => SecondaryAdviceSnapshot.Articles("en", "missing"));
    }

    [Theory]
    [InlineData("http://localhost:11434", true)]
    [InlineData("http://127.0.0.1:8080/v1", true)]
    [InlineData("http://[::1]:8080", true)]
    [InlineData("http://192.168.1.20:11434", false)]
    [InlineData("https://example.org", false)]
    [InlineData("file:///tmp/model", false)]
    [InlineData("localhost:11434", false)]
    public void StationEndpointMustBeOnThisMachine(string endpoint, bool accepted)
    {
        // Only the three loopback http forms are accepted. The LAN address, the public https host,
        // the file URI and the scheme-less host:port all throw.
        if (accepted) Assert.NotNull(BeatrixStationSettings.LocalEndpointUri(endpoint));
        else Assert.Throws<ArgumentException>(() => BeatrixStationSettings.LocalEndpointUri(endpoint));
    }

    [Fact]
    public void ClientsRefuseMissingEndpointAndDisabledJev()
    {
        // Settings with no endpoint make construction fail with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new BeatrixVisionClient(new BeatrixStationSettings()));
        // The Jev client refuses settings that have an endpoint but do not set JevEnabled.
        Assert.Throws<InvalidOperationException>(() => new BeatrixJevClient(new BeatrixStationSettings { LocalEndpoint = "http://localhost:1" }));
        // A non-loopback endpoint fails with ArgumentException, the same rule as LocalEndpointUri.
        Assert.Throws<ArgumentException>(() => new BeatrixVisionClient(new BeatrixStationSettings { LocalEndpoint = "http://10.0.0.5:1" }));
    }

    [Fact]
    public void SpectrumInspectionFindsPeaksAboveNoise()
    {
        int n = 2001;
        double[] ppm = Enumerable.Range(0, n).Select(i => 10 - i * 0.005).ToArray();
        var random = new Random(7);
        // The axis runs from 10 ppm down in 0.005 ppm steps. It holds a +100 Gaussian at 7.26, a
        // −40 Gaussian at 2.0, and uniform noise in ±0.5 from a fixed seed.
        double[] y = ppm.Select(p => 100 * Math.Exp(-Math.Pow((p - 7.26) / 0.01, 2)) - 40 * Math.Exp(-Math.Pow((p - 2.0) / 0.02, 2)) + random.NextDouble() - 0.5).ToArray();
        var inspection = BeatrixSpectrumVision.Inspect(new SpectrumData { Ppm = ppm, Intensity = y }, 24);
        Assert.Equal(2, inspection.Peaks.Count);
        // Peaks are expected with the positive 7.26 ppm line first and the negative line second.
        Assert.Equal(7.26, inspection.Peaks[0].Ppm, 2);
        Assert.Equal("negative", inspection.Peaks[1].Polarity);
        // The warning may be phrased in English or Spanish, so both words are accepted.
        Assert.Contains(inspection.Warnings, w => w.Contains("negative", StringComparison.OrdinalIgnoreCase) || w.Contains("negativos", StringComparison.OrdinalIgnoreCase));
        // A two-point spectrum is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => BeatrixSpectrumVision.Inspect(new SpectrumData { Ppm = [1, 2], Intensity = [1, 2] }, 24));
    }

    [Fact]
    public void RagRetrievesOwnTextsWithHashes()
    {
        var hits = BeatrixRag.Search("convection velocity", "en", 6);
        Assert.Contains(hits, h => h.FragmentId == ConvectionGuidance.Kind + ":convection");
        // Every hit carries an uppercase hex SHA-256 of 64 characters.
        Assert.All(hits, h => Assert.Matches("^[0-9A-F]{64}$", h.Sha256));
        // An empty query returns no hits.
        Assert.Empty(BeatrixRag.Search("", "en", 6));
        // The built context names each fragment in a "fragment_id" field.
        Assert.Contains($"\"fragment_id\":\"{ConvectionGuidance.Kind}:convection\"", BeatrixRag.BuildContext(hits, "en"));
    }

    [Fact]
    public void ProjectionLegendFollowsPlotState()
    {
        Assert.Contains("none active", ProjectionGuidance.Legend(false, false, "en"));
        Assert.Contains("Gaussian dictionary", ProjectionGuidance.Legend(true, true, "en"));
        Assert.Contains("mixture lobes", ProjectionGuidance.Legend(true, false, "en", true));
    }
}

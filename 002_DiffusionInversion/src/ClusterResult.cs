/*
 * Immutable record pairing center and influence-width arrays under a default caveat label.
 */
namespace DiffusionInversion;

public sealed record ClusterResult(double[] Centers,double[] InfluenceWidths,string Interpretation="Legacy fuzzy display candidates, axis-height dependent; not molecular assignments");

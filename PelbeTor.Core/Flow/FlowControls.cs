namespace PelbeTor.Core;

// Independent controls for the complex flow review, imported from reviewed JSON. They are data,
// not UI controls: a control is evidence measured apart from the held attenuation.

/// <summary>An independent control for one ramp of one signal; null parts are simply absent.</summary>
public sealed record FlowObservationControl(string Signal, string Ramp, FlowScaleControl? Scale, FlowCovarianceControl? Covariance = null);

/// <summary>Absolute echo scale in the same normalised units, with its standard error and source.</summary>
public sealed record FlowScaleControl(double Scale, double StandardError, string Source, bool Reviewed);

/// <summary>Measured noise covariance of the echoes of one ramp.</summary>
public sealed record FlowCovarianceControl(double[][] Matrix, string Source, bool Reviewed);

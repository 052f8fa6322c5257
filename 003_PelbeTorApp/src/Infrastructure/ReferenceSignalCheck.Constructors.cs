using PelbeTor.Core;

namespace PelbeTor.App.Infrastructure;

// The older reference-propagation pass (MainViewModel.EvaluateReferencePropagationAsync) builds a check
// from a status, a text and a code; every other caller uses the initializer form.
public sealed partial record ReferenceSignalCheck
{
    public ReferenceSignalCheck() { }

    /// <summary>The status becomes the three-way presence: known correct is present, absent is not, unknown and review stay unstated.</summary>
    public ReferenceSignalCheck(ReferenceSignalStatus status, string details, string code)
    {
        SignalPresent = status switch { ReferenceSignalStatus.KnownCorrect => true, ReferenceSignalStatus.Absent => false, _ => null };
        Details = details;
        Code = code;
    }
}

using PelbeTor.Core;

namespace PelbeTor.App.Infrastructure;

// The older reference-propagation pass (MainViewModel.EvaluateReferencePropagationAsync) builds a check
// from a status, a text and a code; every other caller uses the initializer form.
public sealed partial record ReferenceSignalCheck
{
    public ReferenceSignalCheck() { }

    public ReferenceSignalCheck(ReferenceSignalStatus status, string details, string code) => throw new NotImplementedException();
}

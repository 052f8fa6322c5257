using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

// The LLM step of the proactive advisor, which TickAsync starts without awaiting; no file declared it.
public sealed partial class ProactiveAdvisorViewModel
{
    private Task AnalyzeAsync(ScientificHelpContext context, string key) => throw new NotImplementedException();
}

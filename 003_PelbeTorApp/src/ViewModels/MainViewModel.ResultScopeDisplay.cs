/*
 * Groups init-only display values for a result scope: sigma notes, a statistics flag, and saved
 * mono notes with an optional summary table.
 */
using System.Data;
using PelbeTor.App.Infrastructure;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private sealed partial record ResultScopeDisplay
    {
        public string GlobalSigmaNote { get; init; } = string.Empty;
        public string RampSigmaNote { get; init; } = string.Empty;
        public bool HasStatistics { get; init; }
        public string SavedMonoGlobalNote { get; init; } = string.Empty;
        public string SavedMonoRampNote { get; init; } = string.Empty;
        /// <summary>
        /// Stays null unless set at initialization, while the note strings default to empty.
        /// </summary>
        public DataView? SavedMonoSummary { get; init; }
    }
}

/*
 * Helper predicates used after a shared-review mutation fails, to decide whether selection state
 * still needs protecting.
 */
using PelbeTor.Core;
using System.Text.Json;

namespace PelbeTor.App.Infrastructure;

/// <summary>Preserves selections that may be needed after an accepted shared-review mutation returned failure.</summary>
internal static class ReferencePropagationFailure
{
    /// <summary>
    /// Peaks and references are compared as serialized JSON text with the same options, so two
    /// structurally equal selections compare equal.
    /// </summary>
    public static bool HasUncommittedSelectionChanges(SampleConfiguration before, SampleConfiguration draft) =>
        JsonSerializer.Serialize(before.Peaks, JsonDefaults.Options) != JsonSerializer.Serialize(draft.Peaks, JsonDefaults.Options) ||
        JsonSerializer.Serialize(before.References, JsonDefaults.Options) != JsonSerializer.Serialize(draft.References, JsonDefaults.Options);

    public static bool RequiresMappingBlocker(bool referenceWorkStarted, bool uncommittedSelectionChanges) =>
        !referenceWorkStarted || uncommittedSelectionChanges;
}

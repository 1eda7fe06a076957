/*
 * Bundles results, their issues and an optional elimination projection, set only at
 * initialization.
 */
using System.Collections.Generic;
using FenraTor.Infrastructure.ResultEditing;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Services.Results;

public sealed class ResultProjection
{
    /// <summary>
    /// Defaults to empty rather than null when not initialized.
    /// </summary>
    public IReadOnlyList<EditorCanonicalResult> Results { get; init; } = System.Array.Empty<EditorCanonicalResult>();
    public IReadOnlyList<ResultEditorIssue> Issues { get; init; } = System.Array.Empty<ResultEditorIssue>();
    /// <summary>
    /// Null unless an initializer supplies it.
    /// </summary>
    public EliminationProjection? Elimination { get; init; }
}

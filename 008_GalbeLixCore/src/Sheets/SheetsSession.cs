using System.Runtime.CompilerServices;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Sheets;

/// <summary>
/// Sheet set and reviewer name of each open <see cref="ProjectDocument"/>, attached to the document itself,
/// so that each document keeps its own state. Accessed through <see cref="SheetSet"/>, <see cref="Reviewer"/>
/// and their setters.
/// </summary>
public static class SheetsSession
{
    // Weak keys: a document's state goes away when the document is collected.
    private static readonly ConditionalWeakTable<ProjectDocument, State> Store = new();

    /// <summary>Session state of <paramref name="doc"/>, created with an empty
    /// <see cref="SheetSet"/> and reviewer on first use.</summary>
    private static State For(ProjectDocument doc) => Store.GetValue(doc, _ => new State());

    /// <summary>Sheet set of <paramref name="doc"/>.</summary>
    public static SheetSet SheetSet(ProjectDocument doc) => For(doc).Set;

    /// <summary>Replaces the sheet set of <paramref name="doc"/>; <c>null</c> gives an empty set.</summary>
    public static void SetSheetSet(ProjectDocument doc, SheetSet set) =>
        For(doc).Set = set ?? new SheetSet();

    /// <summary>Reviewer name of <paramref name="doc"/>.</summary>
    public static string Reviewer(ProjectDocument doc) => For(doc).Reviewer;

    /// <summary>Sets the reviewer name of <paramref name="doc"/>, trimmed; <c>null</c> gives an empty name.</summary>
    public static void SetReviewer(ProjectDocument doc, string? name) =>
        For(doc).Reviewer = (name ?? "").Trim();

    /// <summary>Clears the sheet set and reviewer name of <paramref name="doc"/>.</summary>
    public static void Reset(ProjectDocument doc)
    {
        // For creates state on first use, so resetting a document never used before still attaches
        // fresh state.
        var state = For(doc);
        // A new instance is assigned rather than the old one being cleared, so callers already
        // holding the previous SheetSet keep its contents.
        state.Set = new SheetSet();
        state.Reviewer = "";
    }

    private sealed class State
    {
        /// <summary>
        /// These initializers are the empty state a document gets on first access.
        /// </summary>
        public SheetSet Set { get; set; } = new();
        public string Reviewer { get; set; } = "";
    }
}

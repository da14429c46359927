/*
 * Resolves the current text style name: the document's live style first, then the saved setting,
 * then "Standard". Set trims the name, uses Standard when it is blank, and writes it to both the
 * document and the settings.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Text;

public static class TextStyleCurrent
{
    public const string DefaultName = "Standard";

    public static string Effective(ProjectDocument? doc, DraftingSettings? settings)
    {
        string live = (doc?.TextStyles.CurrentStyleName ?? "").Trim();
        if (live.Length > 0) return live;

        string persisted = (settings?.TextstylePath ?? "").Trim();
        return persisted.Length > 0 ? persisted : DefaultName;
    }

    public static string Set(ProjectDocument? doc, DraftingSettings? settings, string? name)
    {
        string n = (name ?? "").Trim();
        if (n.Length == 0) n = DefaultName;
        doc?.TextStyles.Modify(n, _ => { });
        doc?.TextStyles.SetCurrent(n);
        if (settings != null) settings.TextstylePath = n;
        return n;
    }
}

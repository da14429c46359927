using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AUTOCAD-COMPATIBLE — GETVAR. The inverse of <see cref="SetVarCommand"/>: it prompts for
/// a variable name and prints its current value via <see cref="CommandContext.Msg"/>.
/// Variables resolve through the shared <see cref="SetVarCommand.TryResolveName"/> catalogue,
/// plus MTEXTCOMMANDACTIVE, DIMTMOVE, TEXTSIZE, ANNOALLVISIBLE and COUNTNUMBER. The prompt
/// keeps the <see cref="CadCommandBase"/> contract: <see cref="Prompt"/> names the expected
/// input, <see cref="OnText"/> looks the variable up, <see cref="OnEnter"/> ends the command,
/// and <see cref="CadCommandBase.OnCancel"/> is inherited. Pure lookup helpers are exposed
/// for callers and tests.
/// </summary>
public sealed class GetVarCommand : CadCommandBase
{
    public override string Name => "GETVAR";

    /// <summary>
    /// Human-readable list of variable names GETVAR can resolve, built from SETVAR's hint.
    /// </summary>
    public static string SupportedHint
        => SetVarCommand.SupportedHint + ", TEXTSIZE, ANNOALLVISIBLE";

    public override void Start(CommandContext ctx)
    {
        Prompt = "GETVAR — tên biến hệ thống:";
        ctx.Msg("GETVAR: nhập tên biến (MVP: " + SupportedHint + ").");
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string name = (text ?? "").Trim();
        if (string.IsNullOrEmpty(name))
            return CommandResult.Continue;

        if (TryFormat(name, ctx, out string canonical, out string formatted))
        {
            ctx.Msg("GETVAR: " + canonical + " = " + formatted);
            return CommandResult.Completed;
        }

        ctx.Msg($"GETVAR: không nhận biến '{name}'. Hỗ trợ MVP: {SupportedHint}.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Resolves <paramref name="name"/> (case-insensitively) against MTEXTCOMMANDACTIVE,
    /// DIMTMOVE, the shared <see cref="SetVarCommand"/> catalogue and the TEXTSIZE /
    /// ANNOALLVISIBLE / COUNTNUMBER variables, and formats its current value.
    /// Returns false for a null/blank or unknown name; <paramref name="canonical"/> /
    /// <paramref name="formatted"/> are cleared on the failure path.
    /// </summary>
    public static bool TryFormat(string name, CommandContext ctx,
        out string canonical, out string formatted)
    {
        canonical = "";
        formatted = "";
        if (string.IsNullOrWhiteSpace(name))
            return false;

        // MTEXTCOMMANDACTIVE and DIMTMOVE are read through the context.
        if (string.Equals(name.Trim(), "MTEXTCOMMANDACTIVE", System.StringComparison.OrdinalIgnoreCase))
        {
            canonical = "MTEXTCOMMANDACTIVE";
            formatted = MtextcommandactiveCommand.Current(ctx).ToString(CultureInfo.InvariantCulture);
            return true;
        }
        if (string.Equals(name.Trim(), "DIMTMOVE", System.StringComparison.OrdinalIgnoreCase))
        {
            canonical = "DIMTMOVE";
            formatted = DimTmoveCommand.Hien(ctx).ToString(CultureInfo.InvariantCulture);
            return true;
        }
        // Names that are not read through the context fall through to the overload that uses
        // settings only.
        return TryFormat(name, ctx.Settings, out canonical, out formatted);
    }

    public static bool TryFormat(string name, DraftingSettings settings,
        out string canonical, out string formatted)
    {
        canonical = "";
        formatted = "";
        if (string.IsNullOrWhiteSpace(name))
            return false;

        // The SETVAR catalogue is consulted first, so a name in it takes precedence over the three
        // names in the switch below.
        if (SetVarCommand.TryResolveName(name, out var kind, out _))
        {
            canonical = SetVarCommand.CanonicalName(kind);
            formatted = SetVarCommand.FormatCurrent(kind, settings);
            return true;
        }

        // ToUpperInvariant keeps the case-insensitive match independent of the user's culture.
        string key = name.Trim().ToUpperInvariant();
        switch (key)
        {
            case "TEXTSIZE":
                canonical = "TEXTSIZE";
                // The size comes from the stored value and is shown with an mm suffix; the other
                // variables are shown without a unit.
                formatted = TextSizeCommand.FormatTextSize(TextSizeCommand.ResolveStoredTextSize(settings)) + " mm";
                return true;
            case "ANNOALLVISIBLE":
                canonical = "ANNOALLVISIBLE";
                formatted = AnnoAllVisibleCommand.FormatAnnoAllVisible(settings.AnnoAllVisible);
                return true;
            case "COUNTNUMBER":
                canonical = "COUNTNUMBER";
                formatted = settings.CountNumber.ToString(CultureInfo.InvariantCulture);
                return true;
        }

        return false;
    }

    /// <summary>Normalised set of variable names GETVAR can resolve (SETVAR's catalogue plus TEXTSIZE/ANNOALLVISIBLE/COUNTNUMBER/DIMTMOVE).</summary>
    public static bool IsKnownName(string name)
    {
        // The SETVAR catalogue is checked before the blank test, so a blank name depends on
        // SetVarCommand.IsKnownName returning false.
        if (SetVarCommand.IsKnownName(name))
            return true;
        if (string.IsNullOrWhiteSpace(name))
            return false;
        string key = name.Trim().ToUpperInvariant();
        // DIMTMOVE is listed here, but MTEXTCOMMANDACTIVE is not, although TryFormat resolves it.
        return key == "TEXTSIZE" || key == "ANNOALLVISIBLE" || key == "COUNTNUMBER" || key == "DIMTMOVE";
    }
}

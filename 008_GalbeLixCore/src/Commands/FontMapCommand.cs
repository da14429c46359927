/*
 * Manages DraftingSettings.FontMap, which maps a missing font name to the font used in its place,
 * through list, add-or-update and remove options. The command is a small state machine: _step
 * records which question the next typed text answers, and _pendingMissing carries the missing name
 * between the two prompts of a stepwise add. OnText routes text by _step to HandleOption or to the
 * finishing helpers. The static List, Add and Remove do the map work and return Completed or
 * Continue. The helpers go back to the option step only on Completed, so a rejected name leaves
 * the current prompt in place.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FONTMAP: bản đồ ánh xạ font thiếu → font thay thế.
/// L = List, A = Add (fontA fontB hoặc nhập từng bước), R = Remove.
/// </summary>
public sealed class FontMapCommand : CadCommandBase
{
    /// <summary>
    /// Current prompt stage; Start resets it to Option, so a reused instance never begins partway
    /// through an add.
    /// </summary>
    private Step _step;
    /// <summary>
    /// Missing font name typed at the first add prompt, held until the substitute arrives; reset to
    /// null once an add completes.
    /// </summary>
    private string? _pendingMissing;

    public override string Name => "FONTMAP";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Option;
        _pendingMissing = null;
        Prompt = "FONTMAP [L]ist / [A]dd thiếu→thay / [R]emove <Enter=list>:";
        ctx.Msg($"FONTMAP: {ctx.Settings.FontMap.Count} ánh xạ");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter at a name prompt only repeats the request and stays in that stage; at the option
        // prompt, Enter lists the map.
        return _step switch
        {
            Step.AddMissing => NeedName(ctx, "FONTMAP A: cần tên font thiếu."),
            Step.AddSubstitute => NeedName(ctx, "FONTMAP A: cần tên font thay thế."),
            Step.RemoveMissing => NeedName(ctx, "FONTMAP R: cần tên font thiếu."),
            _ => List(ctx),
        };
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        // Blank text is handled exactly like Enter.
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        return _step switch
        {
            Step.AddMissing => BeginSubstitutePrompt(raw, ctx),
            Step.AddSubstitute => FinishAdd(_pendingMissing, raw, ctx),
            Step.RemoveMissing => FinishRemove(raw, ctx),
            _ => HandleOption(raw, ctx),
        };
    }

    private CommandResult HandleOption(string input, CommandContext ctx)
    {
        // Only the first space splits the option word from its argument; for example, 'A Arial
        // Helvetica' gives word 'A' and rest 'Arial Helvetica'.
        var space = input.IndexOf(' ');
        string word;
        string? rest = null;
        if (space > 0)
        {
            word = input[..space].Trim();
            rest = input[(space + 1)..].Trim();
            if (rest.Length == 0)
                rest = null;
        }
        else
        {
            word = input;
        }

        switch (word.ToUpperInvariant())
        {
            case "LIST":
            case "?":
            case "L":
                return List(ctx);
            case "ADD":
            case "A":
                return ParseAddRemainder(rest, ctx);
            case "DEL":
            case "REMOVE":
            case "DELETE":
            case "R":
                // With an inline name, removal is tried at once; if that name is not mapped,
                // Remove returns Continue and the step stays at Option.
                if (rest != null)
                    return FinishRemove(rest, ctx);
                _step = Step.RemoveMissing;
                Prompt = "FONTMAP R — tên font thiếu cần bỏ:";
                ctx.Msg("FONTMAP R: nhập tên font thiếu trong bản đồ.");
                return CommandResult.Continue;
            default:
                ctx.Msg("FONTMAP: dùng L (List), A (Add), hoặc R (Remove).");
                return CommandResult.Continue;
        }
    }

    private CommandResult ParseAddRemainder(string? rest, CommandContext ctx)
    {
        if (rest == null)
        {
            _step = Step.AddMissing;
            Prompt = "FONTMAP A — tên font thiếu:";
            ctx.Msg("FONTMAP A: nhập tên font thiếu, rồi tên font thay thế.");
            return CommandResult.Continue;
        }

        // A null separator splits on any whitespace, and rest is non-empty here, so parts has at
        // least one entry. For 'Arial Narrow Helvetica', 'Arial' is the missing font and 'Narrow
        // Helvetica' is the substitute, so in this inline form only the substitute can contain
        // spaces.
        var parts = rest.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
        {
            var missing = parts[0];
            var substitute = string.Join(' ', parts[1..]);
            return FinishAdd(missing, substitute, ctx);
        }

        // With a single name, that name becomes the missing font and the user is asked for the
        // substitute.
        return BeginSubstitutePrompt(parts[0], ctx);
    }

    private CommandResult BeginSubstitutePrompt(string missing, CommandContext ctx)
    {
        if (string.IsNullOrWhiteSpace(missing))
        {
            ctx.Msg("FONTMAP A: cần tên font thiếu.");
            return CommandResult.Continue;
        }

        _pendingMissing = missing.Trim();
        _step = Step.AddSubstitute;
        Prompt = $"FONTMAP A — font thay thế cho '{_pendingMissing}':";
        return CommandResult.Continue;
    }

    private CommandResult FinishAdd(string? missing, string substitute, CommandContext ctx)
    {
        var result = Add(ctx, missing, substitute);
        if (result == CommandResult.Completed)
        {
            _step = Step.Option;
            _pendingMissing = null;
        }

        return result;
    }

    private CommandResult FinishRemove(string missing, CommandContext ctx)
    {
        var result = Remove(ctx, missing);
        if (result == CommandResult.Completed)
            _step = Step.Option;
        return result;
    }

    /// <summary>Hiển thị bản đồ ánh xạ.</summary>
    public static CommandResult List(CommandContext ctx)
    {
        var map = ctx.Settings.FontMap;
        if (map.Count == 0)
        {
            ctx.Msg("FONTMAP L: chưa có ánh xạ font nào (dùng A để thêm).");
            return CommandResult.Completed;
        }

        ctx.Msg($"FONTMAP L — {map.Count} ánh xạ:");
        // Entries are printed sorted by key, ignoring case, whatever order the map itself keeps.
        foreach (var kv in map.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            ctx.Msg($"  {kv.Key} → {kv.Value}");
        return CommandResult.Completed;
    }

    /// <summary>Thêm hoặc cập nhật ánh xạ.</summary>
    public static CommandResult Add(CommandContext ctx, string? missingFont, string? substituteFont)
    {
        var missing = (missingFont ?? "").Trim();
        var substitute = (substituteFont ?? "").Trim();
        if (string.IsNullOrEmpty(missing))
        {
            ctx.Msg("FONTMAP A: cần tên font thiếu.");
            return CommandResult.Continue;
        }

        if (string.IsNullOrEmpty(substitute))
        {
            ctx.Msg("FONTMAP A: cần tên font thay thế.");
            return CommandResult.Continue;
        }

        var map = ctx.Settings.FontMap;
        // An existing key is overwritten, not rejected; this check only picks between the update
        // and add messages. No undo step is recorded for map edits.
        var replacing = map.ContainsKey(missing);
        map[missing] = substitute;

        ctx.Msg(replacing
            ? $"FONTMAP A: cập nhật '{missing}' → '{substitute}'"
            : $"FONTMAP A: thêm '{missing}' → '{substitute}'");
        return CommandResult.Completed;
    }

    /// <summary>Xóa ánh xạ theo tên font thiếu.</summary>
    public static CommandResult Remove(CommandContext ctx, string? missingFont)
    {
        var missing = (missingFont ?? "").Trim();
        if (string.IsNullOrEmpty(missing))
        {
            ctx.Msg("FONTMAP R: cần tên font thiếu.");
            return CommandResult.Continue;
        }

        // A false result means the name was not in the map; returning Continue keeps the remove
        // prompt open for another try.
        if (!ctx.Settings.FontMap.Remove(missing))
        {
            ctx.Msg($"FONTMAP R: không tìm thấy ánh xạ cho '{missing}'.");
            return CommandResult.Continue;
        }

        ctx.Msg($"FONTMAP R: đã bỏ '{missing}'");
        return CommandResult.Completed;
    }

    private enum Step
    {
        Option,
        AddMissing,
        AddSubstitute,
        RemoveMissing,
    }

    private static CommandResult NeedName(CommandContext ctx, string message)
    {
        ctx.Msg(message);
        return CommandResult.Continue;
    }
}

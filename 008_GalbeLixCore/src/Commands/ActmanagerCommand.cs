/*
 * Runs a command-line manager for saved action macros and keeps an on/off value for it. Input
 * arrives through OnText in a fixed order: a pending name prompt (tracked in _phase) takes the
 * whole line first, then an option keyword parsed by TryParseOption, then an enable value parsed
 * by TryParseInput. Delete, current and rename options typed without a name set _phase and change
 * the prompt, so the next line supplies the name. Rename can take two such lines and keeps the old
 * name in _pendingName between them. Macro files go through the store from ActionRecorder.Store,
 * while the enable value and last-run flag live in DraftingSettings.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Port of AutoCAD ACTMANAGER — the action recorder's macro library manager.
/// Enabled 0 = off, 1 = on. Where real ACTMANAGER opens a dialog, these inline
/// options run from the command line: ? lists the actions folder, D name deletes
/// a macro, R old new renames one, C name makes one ACTPLAY's current macro
/// (the Play button plays that one). Macro names are checked by
/// ActionMacroStore.IsValidName.
/// </summary>
/// <example>
/// Rename a saved action, then play it:
/// <code language="text">ACTMANAGER R Kitchen LivingRoom</code>
/// <code language="text">ACTPLAY LivingRoom</code>
/// To change the current macro without playing one:
/// <code language="text">ACTMANAGER C LivingRoom</code>
/// Delete a saved action:
/// <code language="text">ACTMANAGER D LivingRoom</code>
/// </example>
public sealed class ActmanagerCommand : CadCommandBase
{
    /// <summary>
    /// Fallback whenever the stored enable value is outside 0..1, and the value TryParseInput
    /// leaves in its output when parsing fails.
    /// </summary>
    public const int DefaultEnabled = 0;

    /// <summary>
    /// Which name the next line of text answers; Option means no name is pending, so input is
    /// parsed as an option or an enable value.
    /// </summary>
    private Phase _phase;
    /// <summary>
    /// Trimmed old name held from AskNewName until RenameMacro; it is only read in the RenameNew
    /// phase.
    /// </summary>
    private string _pendingName = "";

    public override string Name => "ACTMANAGER";

    public override void Start(CommandContext ctx)
    {
        // Both fields are reset here, so a phase or pending name left on this instance does not
        // carry into a new run.
        _phase = Phase.Option;
        _pendingName = "";
        // The default shown in the prompt is the resolved value, so an out-of-range stored value
        // displays as 0.
        int current = ResolveEnabled(ctx.Settings);
        Prompt = $"ACTMANAGER (0=off, 1=on, ON/OFF, ?=liệt kê, D xóa, R đổi tên, C chọn) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // While a name is pending, a bare Enter does not finish: it asks for the name and keeps
        // the command open in the same phase.
        if (_phase != Phase.Option)
        {
            ctx.Msg("ACTMANAGER: cần tên macro.");
            return CommandResult.Continue;
        }

        // With no pending name, Enter reports the status and lists the macros without changing the
        // setting.
        ReportCurrent(ctx);
        EchoList(ctx);
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, and blank text is handled exactly like Enter.
        string input = (text ?? "").Trim();
        if (input.Length == 0)
            return OnEnter(ctx);

        // A pending phase takes the whole line as a name. For example, typing D in the Delete
        // phase deletes a macro named D rather than being read as the delete option again.
        switch (_phase)
        {
            case Phase.Delete:
                return DeleteMacro(input, ctx);
            case Phase.RenameOld:
                return AskNewName(input, ctx);
            case Phase.RenameNew:
                return RenameMacro(_pendingName, input, ctx);
            case Phase.Current:
                return SetCurrent(input, ctx);
        }

        // Options are tried before enable values; no option keyword is 0, 1, ON or OFF, so the two
        // kinds of input never overlap.
        if (TryParseOption(input, out char option, out string rest))
            return Execute(option, rest, ctx);

        // Anything else, such as 2 or an unknown word, prints the usage line and keeps the prompt
        // open.
        if (!TryParseInput(input, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("ACTMANAGER: dùng 0, 1, ON, OFF, ? (liệt kê), D tên (xóa), R cũ mới (đổi tên), C tên (chọn).");
            return CommandResult.Continue;
        }

        // Stores the value, marks the last run and, for 1, lists the macros.
        return RunActmanager(enabled, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACTMANAGER: đã hủy.");
        base.OnCancel(ctx);
    }

    // A bare option with no argument switches the prompt mode: the next line is
    // taken as the name.
    private CommandResult Execute(char option, string rest, CommandContext ctx)
    {
        // The L option (also ? and LIST) ignores any text after it and ends after listing.
        switch (option)
        {
            case 'D':
                // D with no name switches to the Delete phase and shows the list to pick from; D
                // with a name deletes at once.
                if (rest.Length == 0)
                {
                    _phase = Phase.Delete;
                    Prompt = "Tên macro để xóa:";
                    EchoList(ctx);
                    return CommandResult.Continue;
                }
                return DeleteMacro(rest, ctx);

            // C works like D: with no name it waits for one, and with a name it sets the current
            // macro at once.
            case 'C':
                if (rest.Length == 0)
                {
                    _phase = Phase.Current;
                    Prompt = "Tên macro để chọn:";
                    EchoList(ctx);
                    return CommandResult.Continue;
                }
                return SetCurrent(rest, ctx);

            case 'L':
                EchoList(ctx);
                return CommandResult.Completed;
        }

        // Rename: "R old new". Old name without a new one asks for it.
        int split = rest.IndexOf(' ');
        // Only R reaches this point, because TryParseOption yields just L, D, R or C.
        if (rest.Length == 0)
        {
            _phase = Phase.RenameOld;
            Prompt = "Tên macro cần đổi:";
            EchoList(ctx);
            return CommandResult.Continue;
        }
        // With one name only, that name is checked and the new name is asked for, as in the
        // RenameOld phase.
        if (split < 0)
            return AskNewName(rest, ctx);

        // Example: rest "Kitchen  LivingRoom" gives split 7, old "Kitchen" and new "LivingRoom"
        // after the trim. Any further words stay in the new name and meet the IsValidName check.
        string newName = rest[(split + 1)..].Trim();
        return RenameMacro(rest[..split], newName, ctx);
    }

    /// <summary>
    /// Checks that the old name exists before moving to RenameNew, so the second prompt only
    /// appears for a real macro. On a miss the phase is left as it was and the list is shown.
    /// </summary>
    private CommandResult AskNewName(string oldName, CommandContext ctx)
    {
        var store = ActionRecorder.Store(ctx);
        if (!store.Exists(oldName))
        {
            ctx.Msg($"ACTMANAGER: không có macro '{oldName.Trim()}'.");
            EchoList(ctx);
            return CommandResult.Continue;
        }

        _pendingName = oldName.Trim();
        _phase = Phase.RenameNew;
        Prompt = $"Tên mới cho '{_pendingName}':";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Returns Completed both on success and on a miss, so a wrong name ends the command after the
    /// list has been shown.
    /// </summary>
    private static CommandResult DeleteMacro(string rawName, CommandContext ctx)
    {
        string name = rawName.Trim();
        var store = ActionRecorder.Store(ctx);
        if (!store.Delete(name))
        {
            ctx.Msg($"ACTMANAGER: không có macro '{name}' để xóa.");
            EchoListStatic(store, ctx);
            return CommandResult.Completed;
        }

        ctx.Msg($"ACTMANAGER: đã xóa macro '{name}'.");
        // A command already registered under the macro's name stays registered for
        // the session. Say so instead of looking broken.
        if (ctx.Commands != null && ctx.Commands.IsRegistered(name))
            ctx.Msg($"ACTMANAGER: tên lệnh {name} chỉ hết hẳn sau khi mở lại ZalleTia.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Runs its checks in this order: the source exists, the target name is valid, no macro already
    /// has the target name, and the target is not a registered command. A missing source or a
    /// failed store rename ends the command. Target failures return Continue, and in the RenameNew
    /// phase the next line is then taken as another new name.
    /// </summary>
    private static CommandResult RenameMacro(string oldName, string newName, CommandContext ctx)
    {
        string from = oldName.Trim();
        string to = newName.Trim();

        var store = ActionRecorder.Store(ctx);
        if (!store.Exists(from))
        {
            ctx.Msg($"ACTMANAGER: không có macro '{from}'.");
            return CommandResult.Completed;
        }
        if (!ActionMacroStore.IsValidName(to))
        {
            ctx.Msg("ACTMANAGER: tên macro chỉ gồm chữ, số, '_' và '-', không có khoảng trắng.");
            return CommandResult.Continue;
        }
        if (store.Exists(to))
        {
            ctx.Msg($"ACTMANAGER: '{to}' đã có — xóa nó trước hoặc chọn tên khác.");
            return CommandResult.Continue;
        }
        if (ctx.Commands != null && ctx.Commands.IsRegistered(to))
        {
            ctx.Msg($"ACTMANAGER: '{to}' đã là tên lệnh của ZalleTia — chọn tên khác.");
            return CommandResult.Continue;
        }

        if (!store.Rename(from, to))
        {
            ctx.Msg($"ACTMANAGER: không đổi được tên '{from}' thành '{to}'.");
            return CommandResult.Completed;
        }

        // Registered as a command under the new name.
        if (ctx.Commands != null)
            ActionRecorder.RegisterMacroCommand(ctx.Commands, to);

        ctx.Msg($"ACTMANAGER: đã đổi tên macro '{from}' thành '{to}'.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// A miss returns Continue; in the Current phase the next line is tried as another name.
    /// </summary>
    private static CommandResult SetCurrent(string rawName, CommandContext ctx)
    {
        string name = rawName.Trim();
        var store = ActionRecorder.Store(ctx);
        if (!store.Exists(name))
        {
            ctx.Msg($"ACTMANAGER: không có macro '{name}'.");
            EchoListStatic(store, ctx);
            return CommandResult.Continue;
        }

        // CurrentName is what ACTPLAY shows as its default and plays when the user presses Enter.
        store.CurrentName = name;
        ctx.Msg($"ACTMANAGER: macro hiện tại là '{name}' — ACTPLAY (nút Play) sẽ phát macro này.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // Accepts ?, L (list), D (delete), R (rename), C (current)
    // with names separated by the first space — R takes two names on that line.
    public static bool TryParseOption(string input, out char option, out string rest)
    {
        // Both outputs are set first, so every false return leaves '\0' and an empty rest.
        option = '\0';
        rest = "";
        string text = (input ?? "").Trim();
        if (text.Length == 0)
            return false;

        int space = text.IndexOf(' ');
        // Only the keyword is upper-cased, and the names after it keep their case. Example: "r
        // Kitchen LivingRoom" gives 'R' with rest "Kitchen LivingRoom".
        string keyword = (space < 0 ? text : text[..space]).ToUpperInvariant();
        string remainder = space < 0 ? "" : text[(space + 1)..].Trim();

        option = keyword switch
        {
            "?" or "L" or "LIST" => 'L',
            "D" or "DELETE" => 'D',
            "R" or "RENAME" => 'R',
            "C" or "CURRENT" => 'C',
            _ => '\0',
        };
        if (option == '\0')
            return false;

        rest = remainder;
        return true;
    }

    /// <summary>
    /// EnsureDefaults writes the default back into the settings, so an invalid stored value is
    /// replaced with 0 even when the user only asks for the status.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ActmanagerLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved stored value: it marks the last run and, when that value is 1, lists
    /// the macros.
    /// </summary>
    public static CommandResult RunActmanager(CommandContext ctx)
    {
        return RunActmanager(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunActmanager(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("ACTMANAGER: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ActmanagerEnabled = enabled;
        var result = Finish(ctx);
        if (enabled == 1)
        {
            // Only turning the setting on lists the macros; turning it off just prints the
            // summary.
            EchoList(ctx);
        }

        return result;
    }

    public static void EchoList(CommandContext ctx)
    {
        EchoListStatic(ActionRecorder.Store(ctx), ctx);
    }

    private static void EchoListStatic(ActionMacroStore store, CommandContext ctx)
    {
        ctx.Msg($"ACTMANAGER: macro trong {store.RootDirectory}");
        foreach (string line in ActionRecorder.FormatMacroList(store))
            ctx.Msg("  " + line);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ActmanagerEnabled))
            settings.ActmanagerEnabled = DefaultEnabled;
    }

    /// <summary>
    /// Unlike EnsureDefaults, this leaves the settings untouched and only substitutes the default
    /// in the returned value.
    /// </summary>
    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ActmanagerEnabled))
            return DefaultEnabled;
        return settings.ActmanagerEnabled;
    }

    /// <summary>
    /// ON and OFF match in any case, while 1 and 0 must match exactly. Other text is tried as an
    /// integer, first in the invariant culture and then in the current one, and is kept only if it
    /// is 0 or 1. Example: "01" parses to 1 and is accepted, while "2" parses but fails the range
    /// check.
    /// </summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string text = input.Trim();
        if (text.Equals("ON", StringComparison.OrdinalIgnoreCase) || text == "1")
        {
            enabled = 1;
            return true;
        }
        if (text.Equals("OFF", StringComparison.OrdinalIgnoreCase) || text == "0")
        {
            enabled = 0;
            return true;
        }

        bool parsed = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            || int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled);
        return parsed && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 are printed as plain numbers with no label.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        // Uses the resolved value, so an invalid stored value is reported as 0 (off).
        return $"ACTMANAGER hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.ActmanagerLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"ACTMANAGER = {ResolveEnabled(settings)} (quản lý macro của ACTRECORD / ACTSTOP trên dòng lệnh: ? liệt kê, D xóa, R đổi tên, C chọn; mốc trong macro do ACTUSERINPUT / ACTBASEPOINT chèn).";
    }

    /// <summary>
    /// Each value except Option stands for a name prompt waiting on the next line of text.
    /// </summary>
    private enum Phase
    {
        Option,
        Delete,
        RenameOld,
        RenameNew,
        Current,
    }
}

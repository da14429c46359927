/*
 * Keeps a watch list of SETVAR variables with an expected-value snapshot for each, and later
 * compares the live values against those snapshots. Names are resolved and formatted through
 * SetVarCommand. The list and the snapshot dictionary live in the shared drafting settings, so
 * they persist between runs. The option step dispatches keywords. A and R either take the name on
 * the same line or switch to a name step that stays active until a name is accepted. Turning
 * monitoring on re-baselines every snapshot, while Check and the Enter status report only compare
 * and print warnings.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SYSVARMONITOR — bật/tắt giám sát SETVAR và phát hiện thay đổi không mong đợi.</summary>
public sealed class SysVarMonitorCommand : CadCommandBase
{
    /// <summary>
    /// AddName and RemoveName keep the command open until FinishAdd or FinishRemove succeeds. At
    /// Option, text is routed to HandleOption.
    /// </summary>
    private enum Step
    {
        Option,
        AddName,
        RemoveName,
    }

    private Step _step;

    public override string Name => "SYSVARMONITOR";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Option;
        Prompt = "SYSVARMONITOR [ON/OFF/TOGGLE/L/A/R/C] <Enter=status+check>:";
        ctx.Msg($"{Name}: {FormatStatus(ctx.Settings)}");
    }

    /// <summary>
    /// In a name step, Enter does not leave the step and only repeats the request. At the option
    /// step it prints the status and runs a quiet check.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step is Step.AddName or Step.RemoveName)
        {
            ctx.Msg(_step == Step.AddName ? "SYSVARMONITOR A: cần tên biến." : "SYSVARMONITOR R: cần tên biến.");
            return CommandResult.Continue;
        }

        return ShowStatusAndCheck(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        return _step switch
        {
            Step.AddName => FinishAdd(t, ctx),
            Step.RemoveName => FinishRemove(t, ctx),
            _ => HandleOption(t, ctx)
        };
    }

    /// <summary>
    /// Splits on the first space, so "A ORTHOMODE" gives first "A" and rest "ORTHOMODE" and an add
    /// or remove can finish in one entry. The keyword is upper-cased for the switch, and "1" and
    /// "0" work as ON and OFF.
    /// </summary>
    private CommandResult HandleOption(string input, CommandContext ctx)
    {
        string first;
        string? rest = null;
        var space = input.IndexOf(' ');
        if (space > 0)
        {
            first = input[..space].Trim();
            rest = input[(space + 1)..].Trim();
            if (rest.Length == 0)
                rest = null;
        }
        else
            first = input;

        switch (first.ToUpperInvariant())
        {
            case "ON":
            case "1":
                return SetEnabled(ctx, true);
            case "OFF":
            case "0":
                return SetEnabled(ctx, false);
            case "TOGGLE":
            case "T":
                return SetEnabled(ctx, !ctx.Settings.SysVarMonitorEnabled);
            case "LIST":
            case "L":
                return ListMonitored(ctx);
            case "ADD":
            case "A":
                if (rest != null)
                    return FinishAdd(rest, ctx);
                _step = Step.AddName;
                Prompt = "SYSVARMONITOR A — tên biến cần theo dõi:";
                ctx.Msg("SYSVARMONITOR A: nhập tên biến (MVP: " + SetVarCommand.SupportedHint + ").");
                return CommandResult.Continue;
            case "REMOVE":
            case "R":
                if (rest != null)
                    return FinishRemove(rest, ctx);
                _step = Step.RemoveName;
                Prompt = "SYSVARMONITOR R — tên biến cần bỏ theo dõi:";
                ctx.Msg("SYSVARMONITOR R: nhập tên biến trong danh sách theo dõi.");
                return CommandResult.Continue;
            case "CHECK":
            case "C":
                return Check(ctx);
            default:
                ctx.Msg($"{Name}: dùng ON, OFF, TOGGLE, L, A, R, hoặc C.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Enabling re-snapshots every listed variable, so any change made while monitoring was off
    /// becomes the new expected value instead of a warning. Disabling leaves the snapshots
    /// untouched.
    /// </summary>
    public static CommandResult SetEnabled(CommandContext ctx, bool enabled)
    {
        ctx.Settings.SysVarMonitorEnabled = enabled;
        if (enabled)
            RefreshAllSnapshots(ctx.Settings);

        ctx.Msg($"SYSVARMONITOR: {(enabled ? "ON" : "OFF")} — {FormatStatus(ctx.Settings)}");
        return CommandResult.Completed;
    }

    public static CommandResult ListMonitored(CommandContext ctx)
    {
        var names = ctx.Settings.SysVarMonitorList;
        if (names.Count == 0)
        {
            ctx.Msg("SYSVARMONITOR L: chưa theo dõi biến nào (dùng A để thêm).");
            return CommandResult.Completed;
        }

        ctx.Msg($"SYSVARMONITOR L — {names.Count} biến:");
        foreach (var name in names)
        {
            // A missing snapshot, or a name SETVAR no longer resolves, is shown as "?" rather than
            // dropping the entry from the listing.
            var expected = ctx.Settings.SysVarMonitorExpected.TryGetValue(name, out var exp) ? exp : "?";
            var current = TryFormatCurrent(name, ctx.Settings, out var cur) ? cur : "?";
            ctx.Msg($"  {name}: hiện tại={current}; mong đợi={expected}");
        }

        return CommandResult.Completed;
    }

    /// <summary>
    /// The list stores the canonical name and adds it only when no case-insensitive match exists,
    /// so adding twice keeps one entry. The snapshot is overwritten each time, so re-adding resets
    /// the expected value to the current one.
    /// </summary>
    public static CommandResult AddVar(CommandContext ctx, string nameInput)
    {
        if (!SetVarCommand.TryResolveName(nameInput, out var kind, out _))
        {
            ctx.Msg($"SYSVARMONITOR A: không nhận biến '{nameInput}'. Hỗ trợ MVP: {SetVarCommand.SupportedHint}.");
            return CommandResult.Continue;
        }

        var canonical = SetVarCommand.CanonicalName(kind);
        var settings = ctx.Settings;
        var value = SetVarCommand.FormatCurrent(kind, settings);
        if (!settings.SysVarMonitorList.Any(n => n.Equals(canonical, StringComparison.OrdinalIgnoreCase)))
            settings.SysVarMonitorList.Add(canonical);

        settings.SysVarMonitorExpected[canonical] = value;
        ctx.Msg($"SYSVARMONITOR A: theo dõi {canonical} = {value}");
        return CommandResult.Completed;
    }

    /// <summary>
    /// When the name does not resolve, the trimmed, upper-cased input is tried as a stored name.
    /// This still allows removing entries that SETVAR no longer maps.
    /// </summary>
    public static CommandResult RemoveVar(CommandContext ctx, string nameInput)
    {
        if (!SetVarCommand.TryResolveName(nameInput, out var kind, out _))
        {
            var upper = nameInput.Trim().ToUpperInvariant();
            if (RemoveByName(ctx.Settings, upper))
            {
                ctx.Msg($"SYSVARMONITOR R: đã bỏ {upper}");
                return CommandResult.Completed;
            }

            ctx.Msg($"SYSVARMONITOR R: không nhận biến '{nameInput}'.");
            return CommandResult.Continue;
        }

        var canonical = SetVarCommand.CanonicalName(kind);
        if (!RemoveByName(ctx.Settings, canonical))
        {
            ctx.Msg($"SYSVARMONITOR R: '{canonical}' không nằm trong danh sách theo dõi.");
            return CommandResult.Continue;
        }

        ctx.Msg($"SYSVARMONITOR R: đã bỏ {canonical}");
        return CommandResult.Completed;
    }

    /// <summary>So snapshot hiện tại với mong đợi.</summary>
    public static CommandResult Check(CommandContext ctx, bool quietOk = false)
    {
        var settings = ctx.Settings;
        if (!settings.SysVarMonitorEnabled)
        {
            ctx.Msg("SYSVARMONITOR C: theo dõi đang OFF — bật ON để giám sát.");
            return CommandResult.Completed;
        }

        var names = settings.SysVarMonitorList;
        if (names.Count == 0)
        {
            ctx.Msg("SYSVARMONITOR C: danh sách trống — dùng A để thêm biến.");
            return CommandResult.Completed;
        }

        // Each name adds at most one to the count. An unresolvable name, a missing snapshot or a
        // changed value each print their own warning. Values are compared as formatted strings
        // with ordinal comparison, so case and formatting must match exactly.
        var mismatches = 0;
        foreach (var name in names)
        {
            if (!SetVarCommand.TryResolveName(name, out var kind, out _))
            {
                ctx.Msg($"SYSVARMONITOR cảnh báo: biến '{name}' không còn trong map SETVAR.");
                mismatches++;
                continue;
            }

            var current = SetVarCommand.FormatCurrent(kind, settings);
            // The lookup key is the stored list name. AddVar writes the list entry and the
            // snapshot under the same canonical name, so they line up.
            if (!settings.SysVarMonitorExpected.TryGetValue(name, out var expected))
            {
                ctx.Msg($"SYSVARMONITOR cảnh báo: {name} thiếu snapshot mong đợi (hiện tại={current}).");
                mismatches++;
                continue;
            }

            if (!string.Equals(current, expected, StringComparison.Ordinal))
            {
                ctx.Msg($"SYSVARMONITOR cảnh báo: {name} đã đổi — hiện tại={current}, mong đợi={expected}");
                mismatches++;
            }
        }

        // Without quietOk, only an all-clear line is added, because mismatches were already
        // reported one by one. With quietOk, a one-line summary follows either way, for example a
        // count of 2 after two warnings.
        if (mismatches == 0 && !quietOk)
            ctx.Msg($"SYSVARMONITOR C: OK — {names.Count} biến khớp snapshot.");
        else if (mismatches == 0 && quietOk)
            ctx.Msg($"SYSVARMONITOR: OK — {names.Count} biến khớp.");
        else if (mismatches > 0 && quietOk)
            ctx.Msg($"SYSVARMONITOR: {mismatches} biến lệch snapshot.");

        return CommandResult.Completed;
    }

    public static CommandResult ShowStatusAndCheck(CommandContext ctx)
    {
        ctx.Msg($"SYSVARMONITOR trạng thái: {FormatStatus(ctx.Settings)}");
        return Check(ctx, quietOk: true);
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var enabled = settings.SysVarMonitorEnabled ? "ON" : "OFF";
        return $"{enabled}; {settings.SysVarMonitorList.Count} biến theo dõi";
    }

    /// <summary>
    /// Iterates over a copy of the list. Names that no longer resolve are skipped and keep their
    /// previous snapshot, and Check still warns about them as unresolvable.
    /// </summary>
    public static void RefreshAllSnapshots(DraftingSettings settings)
    {
        foreach (var name in settings.SysVarMonitorList.ToList())
        {
            if (!SetVarCommand.TryResolveName(name, out var kind, out _))
                continue;

            settings.SysVarMonitorExpected[SetVarCommand.CanonicalName(kind)] =
                SetVarCommand.FormatCurrent(kind, settings);
        }
    }

    /// <summary>
    /// The step returns to Option only on success, so a rejected name keeps the name prompt open
    /// for another try.
    /// </summary>
    private CommandResult FinishAdd(string name, CommandContext ctx)
    {
        var result = AddVar(ctx, name);
        if (result == CommandResult.Completed)
            _step = Step.Option;
        return result;
    }

    private CommandResult FinishRemove(string name, CommandContext ctx)
    {
        var result = RemoveVar(ctx, name);
        if (result == CommandResult.Completed)
            _step = Step.Option;
        return result;
    }

    /// <summary>
    /// The list match is case-insensitive, while the snapshot is removed under exactly the key
    /// passed in. Callers pass either the canonical name or the upper-cased input.
    /// </summary>
    private static bool RemoveByName(DraftingSettings settings, string canonical)
    {
        var idx = settings.SysVarMonitorList.FindIndex(n => n.Equals(canonical, StringComparison.OrdinalIgnoreCase));
        if (idx < 0)
            return false;

        settings.SysVarMonitorList.RemoveAt(idx);
        settings.SysVarMonitorExpected.Remove(canonical);
        return true;
    }

    private static bool TryFormatCurrent(string name, DraftingSettings settings, out string formatted)
    {
        formatted = "";
        if (!SetVarCommand.TryResolveName(name, out var kind, out _))
            return false;

        formatted = SetVarCommand.FormatCurrent(kind, settings);
        return true;
    }
}

/*
 * Records a NEWVIEW name in DraftingSettings.NewviewName but creates no view. Typed text is
 * trimmed and normalized through SaveAsCommand.NormalizePath. If the result is not blank it is
 * stored, and Finish sets NewviewLastRun, prints and redraws. Empty input only reports the current
 * state. ResolveName maps null to empty and trims, and FormatNameDisplay shows an empty name as a
 * placeholder, so the prompt and status work before any name is set.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>NEWVIEW</c> — newview. Enter rong: bao hien trang. Nhap ten:
/// ghi '<see cref="DraftingSettings.NewviewName"/>' va '<see cref="DraftingSettings.NewviewLastRun"/>' — khong tao view
/// moi.
/// </summary>
public sealed class NewviewCommand : CadCommandBase
{
    public override string Name => "NEWVIEW";

    public override void Start(CommandContext ctx)
    {
        var name = ResolveName(ctx.Settings);
        // This default is for display only; pressing Enter reports the state instead of reusing
        // this name.
        Prompt = "NEWVIEW name <" + FormatNameDisplay(name) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);
        // The text arrives already trimmed, but SetNewviewName still normalizes it because the
        // static RunNewview overload passes raw input.
        return SetNewviewName(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("NEWVIEW: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Bao hien trang newview — khong doi '<see cref="DraftingSettings.NewviewLastRun"/>'.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.NewviewLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Dau vao da co ('NEWVIEW Main') — dung ten nhap vao, khong prompt.</summary>
    public static CommandResult SetNewviewName(string rawName, CommandContext ctx)
    {
        var name = NormalizeName(rawName);
        // Normalization can leave blank text; that case returns Continue and keeps the previous
        // name.
        if (string.IsNullOrWhiteSpace(name))
        {
            ctx.Msg("NEWVIEW: cần tên view.");
            return CommandResult.Continue;
        }
        ctx.Settings.NewviewName = name;
        return Finish(ctx);
    }

    /// <summary>Khong doi so: bao hien trang nhu Enter rong.</summary>
    public static CommandResult RunNewview(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>Co doi so '<paramref name="rawName"/>'.</summary>
    public static CommandResult RunNewview(string rawName, CommandContext ctx)
        => SetNewviewName(rawName, ctx);

    /// <summary>Chuan hoa ten theo <see cref="SaveAsCommand.NormalizePath"/>.</summary>
    public static string NormalizeName(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// A stored "  Main " is shown as "Main", while the stored string itself is left unchanged.
    /// </summary>
    public static string ResolveName(DraftingSettings settings)
        => (settings.NewviewName ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Replaces only null; any existing string, including one made only of spaces, is kept as
        // it is.
        settings.NewviewName ??= "";
    }

    public static string FormatNameDisplay(string name)
        => string.IsNullOrEmpty(name) ? "(trống)" : name;

    public static string FormatStatus(DraftingSettings settings)
        => "NEWVIEW hiện tại: name=" + FormatNameDisplay(ResolveName(settings))
           + ", lastRun=" + (settings.NewviewLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "NEWVIEW = " + FormatNameDisplay(ResolveName(settings)) + " (chưa tạo named view).";
}

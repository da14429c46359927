using System;

namespace GalbeLix.Core.Commands;

/// <summary>
/// v3.37 — Chuỗi preview hiển thị khi jig MTEXT:
/// `MTJIGSTRING` (mtjigstring). Chuỗi được lưu nguyên (sau khi cắt khoảng trắng hai đầu).
/// </summary>
public sealed class MtJigStringCommand : CadCommandBase
{
    public override string Name => "MTJIGSTRING";

    public override void Start(CommandContext ctx)
    {
        // Read raw, with no default applied. If the setting is null, interpolation prints it as
        // empty quotes.
        var current = ctx.Settings.MtJigString;
        Prompt = "MTJIGSTRING — chuỗi preview MTEXT jig:";
        ctx.Msg($"MTJIGSTRING hiện tại: \"{FormatMtJigString(current)}\"");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // Unlike the other commands, an empty line here keeps the prompt open instead of
            // reporting the value.
            return CommandResult.Continue;
        }

        if (!IsValidMtJigString(trimmed))
        {
            ctx.Msg($"MTJIGSTRING: chuỗi không được rỗng.");
            return CommandResult.Continue;
        }

        // Stored after trimming both ends only, so inner spaces are kept.
        ctx.Settings.MtJigString = trimmed;
        ctx.Msg($"MTJIGSTRING: \"{FormatMtJigString(trimmed)}\"");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter ends the command without any message or change.
        return CommandResult.Completed;
    }

    /// <summary>
    /// v3.37 — Chuỗi mt jig không được rỗng. Độ dài cho phép tuỳ ý.
    /// </summary>
    public static bool IsValidMtJigString(string mtJigString)
        => !string.IsNullOrEmpty(mtJigString);

    public static string FormatMtJigString(string mtJigString)
        => mtJigString;
}

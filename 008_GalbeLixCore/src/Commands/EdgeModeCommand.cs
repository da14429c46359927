using System;

namespace GalbeLix.Core.Commands;

/// <summary>
/// EDGEMODE — cách TrimCommand hiểu đối tượng cắt khi không có điểm giao thật.
/// 0 tương ứng NOEXTEND, 1 tương ứng EXTEND như AutoCAD cũ.
/// </summary>
public sealed class EdgeModeCommand : CadCommandBase
{
    public override string Name => "EDGEMODE";

    public override void Start(CommandContext ctx)
    {
        Prompt = "EDGEMODE [OFF/ON/NOEXTEND/EXTEND] <NOEXTEND>:";
        ctx.Msg($"EDGEMODE hiện tại: {FormatEdgeMode(ctx.Settings.EdgeMode)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = text.Trim();
        if (string.IsNullOrEmpty(raw))
            return CommandResult.Continue; // Enter trống giữ lệnh mở.

        if (!TryParseInput(raw, out int edgeMode))
        {
            ctx.Msg("EDGEMODE: dùng OFF, ON, NOEXTEND, EXTEND, hoặc 0/1.");
            return CommandResult.Continue;
        }

        return SetEdgeMode(edgeMode, ctx);
    }

    /// <summary>EDGEMODE: ghi vào setting, không ghi bản vẽ.</summary>
    public static CommandResult SetEdgeMode(int edgeMode, CommandContext ctx)
    {
        // Only the values 0 and 1 come out of TryParseInput, but any int passed here is stored as
        // given, and FormatEdgeMode shows every value other than 1 as NOEXTEND.
        ctx.Settings.EdgeMode = edgeMode;
        ctx.Msg($"EDGEMODE: {FormatEdgeMode(edgeMode)}");
        // A redraw follows even though the drawing is unchanged, so the screen matches the new
        // setting.
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, out int edgeMode)
    {
        edgeMode = 0; // AutoCAD mặc định NOEXTEND.
        if (input.Length == 0)
            return false;

        // The words are matched with case ignored, but digits must be exactly "0" or "1", so "00"
        // or " 1" are rejected.
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase)
            || input.Equals("NOEXTEND", StringComparison.OrdinalIgnoreCase)
            || input == "0")
        {
            edgeMode = 0;
            return true;
        }

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase)
            || input.Equals("EXTEND", StringComparison.OrdinalIgnoreCase)
            || input == "1")
        {
            edgeMode = 1;
            return true;
        }

        return false;
    }

    public static string FormatEdgeMode(int edgeMode)
        => edgeMode == 1 ? "EXTEND" : "NOEXTEND";

    /// <summary>
    /// Enter leaves the setting as it was and ends the command.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

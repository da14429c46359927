using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Phong cách AutoCAD <c>ACTUSERINPUT</c>: đặt prompt dùng trong action playback (lưu vào <see cref="DraftingSettings.ActuserinputPrompt"/>).</summary>
public sealed class ActuserinputCommand : CadCommandBase
{
    public override string Name => "ACTUSERINPUT";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePrompt(ctx.Settings);
        Prompt = $"ACTUSERINPUT prompt <{FormatPromptDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        return SetActuserinputPrompt(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACTUSERINPUT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo prompt hiện tại mà không thu thập thêm.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Lưu dấu vết lần chạy + lời nhắc in ra đối tượng.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ActuserinputLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Đặt prompt cho playback. Chuẩn hoá chuỗi theo cách của SAVEAS.
    /// </summary>
    public static CommandResult SetActuserinputPrompt(string rawPrompt, CommandContext ctx)
    {
        string prompt = NormalizePrompt(rawPrompt);
        // The prompt is stored before the pause marker is captured, so the setting changes even
        // when no recording is open.
        if (string.IsNullOrWhiteSpace(prompt))
        {
            ctx.Msg("ACTUSERINPUT: cần prompt.");
            return CommandResult.Continue;
        }

        ctx.Settings.ActuserinputPrompt = prompt;

        // Lời nhắc chỉ là dòng chữ, chưa dừng lại đâu cả — muốn phát lại thì ACTPLAY phải chạy đến
        // chỗ đặt lời nhắc và chờ. Đó là việc của dấu tạm dừng: khi đang ghi thì chèn thêm mốc.
        if (ActionRecorder.CaptureMarker(ActionStep.ForPause(prompt), ctx))
        {
            // The step count is read after the capture, so it equals the position of the new pause
            // marker, counted from 1.
            int count = ActionRecorder.For(ctx.Settings).Steps.Count;
            ctx.Msg($"ACTUSERINPUT: đã chèn mốc tạm dừng vào macro (bước {count}).");
        }
        else
        {
            ctx.Msg("ACTUSERINPUT: chưa ghi macro nên chỉ lưu lời nhắc — ACTRECORD 1 rồi chạy lại để chèn mốc.");
        }

        // Finish runs in both branches, so the run is stamped as finished whether or not a marker
        // was added.
        return Finish(ctx);
    }

    /// <summary>Đường dẫn nội bộ: báo prompt tạm dừng action playback.</summary>
    public static CommandResult RunActuserinput(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>Đường dẫn nội bộ: đặt prompt tạm dừng action playback.</summary>
    public static CommandResult RunActuserinput(string rawPrompt, CommandContext ctx)
        => SetActuserinputPrompt(rawPrompt, ctx);

    /// <summary>
    /// Chuẩn hoá prompt theo đúng cách của <c>SAVEAS</c>.
    /// </summary>
    public static string NormalizePrompt(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePrompt(DraftingSettings settings)
    {
        // Only surrounding whitespace is trimmed. An empty result displays as "(trống)".
        return (settings.ActuserinputPrompt ?? "").Trim();
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.ActuserinputPrompt ??= "";
    }

    public static string FormatPromptDisplay(string prompt)
        => string.IsNullOrEmpty(prompt) ? "(trống)" : prompt;

    public static string FormatStatus(DraftingSettings settings)
    {
        string prompt = FormatPromptDisplay(ResolvePrompt(settings));
        string last = settings.ActuserinputLastRun ? "true" : "false";
        return $"ACTUSERINPUT hiện tại: prompt={prompt}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        string prompt = FormatPromptDisplay(ResolvePrompt(settings));
        return $"ACTUSERINPUT = {prompt} (khi đang ghi thì chèn mốc tạm dừng, ACTPLAY sẽ dừng ở đó chờ nhập).";
    }
}

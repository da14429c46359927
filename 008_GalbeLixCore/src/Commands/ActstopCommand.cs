using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Phong cách AutoCAD <c>ACTSTOP</c>: dừng Action Recorder và hỏi tên để lưu bản ghi thành macro ngay.</summary>
public sealed class ActstopCommand : CadCommandBase
{
    public override string Name => "ACTSTOP";

    public const int DefaultCount = 0;
    public const int MinCount = 0;

    /// <summary>Bước hỏi đang chờ: đầu tiên là dấu của Action Recorder, sau đó mới là tên để lưu.</summary>
    private Phase _phase;

    public override void Start(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ActionRecorderState state = ActionRecorder.For(ctx.Settings);

        if (state.Recording)
        {
            _phase = Phase.Name;
            Prompt = "Tên macro để lưu (Enter = bỏ bản ghi):";
            ctx.Msg($"ACTSTOP: đang ghi {state.Steps.Count} bước — đặt tên để lưu, Enter suông để bỏ.");
            foreach (string line in FormatSteps(state))
                ctx.Msg("  " + line);
        }
        else
        {
            _phase = Phase.Flag;
            Prompt = "ACTSTOP (Enter/STOP = dừng Action Recorder, STATUS = báo):";
            ctx.Msg(FormatStatus(ctx.Settings));
        }
    }

    /// <summary>
    /// Enter at the overwrite prompt counts as "No", which matches the &lt;No&gt; default in that
    /// prompt. It returns to naming without saving or discarding.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter ở bước tên nghĩa là "bỏ bản ghi".
        return _phase switch
        {
            Phase.Name => Discard(ctx),
            Phase.Overwrite => BackToName(ctx),
            _ => Stop(ctx),
        };
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();

        if (_phase == Phase.Name)
        {
            if (t.Length == 0)
                return Discard(ctx);
            return TrySave(t, ctx);
        }

        if (_phase == Phase.Overwrite)
        {
            // Any answer other than Yes or Y, including an unknown word, declines the overwrite
            // and keeps the recording.
            if (t.Length != 0 && IsYesKeyword(t))
                return SaveMacro(_pendingName, ctx, overwriting: true);
            return BackToName(ctx);
        }

        if (t.Length == 0)
            return OnEnter(ctx);

        if (IsStatusKeyword(t))
            return ReportCurrent(ctx);

        if (IsStopKeyword(t))
            return Stop(ctx);

        ctx.Msg("ACTSTOP: dùng Enter, STOP, hoặc STATUS.");
        return CommandResult.Continue;
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACTSTOP: đã hủy.");
        // After cancelling at Name or Overwrite the recorder state is never touched, so the steps
        // are still pending for a later ACTSTOP.
        if (_phase != Phase.Flag)
            ctx.Msg("ACTSTOP: bản ghi vẫn đang mở, chạy ACTSTOP lại để lưu.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái hiện tại, không thu thập thêm.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Dừng bản ghi — nếu đang ghi thì bỏ bản ghi, không lưu. Khi không ghi thì báo đã dừng.</summary>
    public static CommandResult Stop(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        if (ActionRecorder.IsRecording(ctx.Settings))
            return Discard(ctx);

        Bump(ctx.Settings);
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx) => Stop(ctx);

    /// <summary>Đường dẫn nội bộ: dừng Action Recorder.</summary>
    public static CommandResult RunActstop(CommandContext ctx) => Stop(ctx);

    /// <summary>Tên macro đang chờ xác nhận ghi đè.</summary>
    private string _pendingName = "";

    /// <summary>Quay lại hỏi tên sau khi từ chối ghi đè, giữ nguyên bản ghi.</summary>
    private CommandResult BackToName(CommandContext ctx)
    {
        _phase = Phase.Name;
        _pendingName = "";
        Prompt = "Tên macro để lưu (Enter = bỏ bản ghi):";
        ctx.Msg("ACTSTOP: không ghi đè — đặt tên khác.");
        return CommandResult.Continue;
    }

    /// <summary>Kiểm tra tên rồi lưu. Tên trùng cái đã có thì hỏi xác nhận, không lặng lẽ đè.</summary>
    private CommandResult TrySave(string rawName, CommandContext ctx)
    {
        string name = rawName.Trim();

        // The name is validated before the existence check, so an invalid name is never looked up
        // in the store.
        if (!ActionMacroStore.IsValidName(name))
        {
            ctx.Msg("ACTSTOP: tên macro chỉ gồm chữ, số, '_' và '-', không có khoảng trắng, vì tên macro dùng luôn làm tên lệnh.");
            return CommandResult.Continue;
        }

        ActionMacroStore store = ActionRecorder.Store(ctx);
        // An existing macro is checked before registered command names. A name that is both a
        // saved macro and a command therefore reaches the overwrite prompt and skips the
        // command-clash rejection.
        if (store.Exists(name))
        {
            _pendingName = name;
            _phase = Phase.Overwrite;
            Prompt = $"Macro '{name}' đã có — ghi đè? [Yes/No] <No>:";
            ctx.Msg($"ACTSTOP: macro '{name}' đã có trong {store.RootDirectory}.");
            return CommandResult.Continue;
        }

        // Một macro lưu xong mà gõ tên thì lại bắt đầu một lệnh có sẵn — nghĩa là không tài nào
        // phát nó lại được bằng tên. Tên phải là tên mới.
        if (ctx.Commands != null && ctx.Commands.IsRegistered(name))
        {
            ctx.Msg($"ACTSTOP: '{name}' đã là tên lệnh của ZalleTia — chọn tên khác để không che lệnh đó.");
            return CommandResult.Continue;
        }

        return SaveMacro(name, ctx, overwriting: false);
    }

    /// <summary>Lưu file, chép bản ghi vào macro rồi tắt.</summary>
    private static CommandResult SaveMacro(string name, CommandContext ctx, bool overwriting)
    {
        ActionRecorderState state = ActionRecorder.For(ctx.Settings);
        ActionMacro macro = new()
        {
            Name = name,
            Steps = state.Steps.Select(ActionStep.Copy).ToList(),
        };

        ActionMacroStore store = ActionRecorder.Store(ctx);
        // A failed save returns Continue before any state is reset, so the recording and its steps
        // survive and another name can be tried.
        try
        {
            store.Save(macro);
        }
        catch (Exception ex)
        {
            ctx.Msg("ACTSTOP: không lưu được macro — " + ex.Message);
            return CommandResult.Continue;
        }

        // The recorder is turned off only after the file is saved, which keeps the steps if saving
        // throws.
        state.Recording = false;
        state.Steps.Clear();
        ctx.Settings.ActrecordEnabled = 0;
        Bump(ctx.Settings);

        // Đăng ký macro thành lệnh để gõ <tên> phát lại được ngay. Tên trùng
        // lệnh có sẵn thì không đăng ký được — khi đó chỉ còn ACTPLAY <tên>.
        bool registered = ctx.Commands != null && ActionRecorder.RegisterMacroCommand(ctx.Commands, name);

        ctx.Msg(
            $"ACTSTOP: đã {(overwriting ? "ghi đè" : "lưu")} macro '{name}' — {macro.Steps.Count} bước tại {store.MacroPath(name)}.");
        ctx.Msg(
            registered
                ? $"ACTSTOP: gõ {name} hoặc ACTPLAY {name} để phát lại."
                : $"ACTSTOP: đã lưu file macro, nhưng KHÔNG gõ được '{name}' như một lệnh — tên trùng với lệnh có sẵn. Dùng ACTPLAY {name} để phát lại.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Bỏ bản ghi — không lưu gì, và dấu vẫn phải về 0 để lần sau không tự ghi tiếp.</summary>
    private static CommandResult Discard(CommandContext ctx)
    {
        ActionRecorderState state = ActionRecorder.For(ctx.Settings);
        int dropped = state.Steps.Count;
        state.Recording = false;
        state.Steps.Clear();
        ctx.Settings.ActrecordEnabled = 0;
        Bump(ctx.Settings);

        // ResolveCount is read after Bump, so the message shows the count including this stop.
        ctx.Msg($"ACTSTOP: đã dừng Action Recorder (count={ResolveCount(ctx.Settings)}) — bỏ bản ghi {dropped} bước, chưa lưu macro nào.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Ghi dấu vết của lần chạy vào cài đặt.</summary>
    private static void Bump(DraftingSettings settings)
    {
        // A negative count is raised to 0 before the increment, so the first recorded stop always
        // gives 1.
        if (settings.ActstopCount < MinCount)
            settings.ActstopCount = MinCount;
        // The count is incremented without a bound, so int overflow would wrap it negative, and
        // ResolveCount would then report 0.
        settings.ActstopCount++;
        settings.ActstopLastRun = true;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (settings.ActstopCount < MinCount)
            settings.ActstopCount = MinCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return settings.ActstopCount < MinCount ? DefaultCount : settings.ActstopCount;
    }

    /// <summary>Danh sách bước đã ghi dưới dạng đọc được, dùng để báo cho người dùng xem.</summary>
    public static IReadOnlyList<string> FormatSteps(ActionRecorderState state)
        => state.Steps.Select((s, i) => $"{i + 1}. {s.Describe()}").ToList();

    /// <summary>Từ khóa dừng: <c>STOP</c>, <c>S</c>, <c>Yes</c>, <c>Y</c>.</summary>
    public static bool IsStopKeyword(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return false;
        string t = input.Trim();
        // Yes and Y also mean stop here, unlike IsYesKeyword, which is used only for overwrite
        // confirmation.
        return t.Equals("STOP", StringComparison.OrdinalIgnoreCase)
            || t.Equals("S", StringComparison.OrdinalIgnoreCase)
            || t.Equals("YES", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Y", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Chỉ <c>Yes</c>/<c>Y</c> mới được coi là ghi đè — còn lại là không.</summary>
    public static bool IsYesKeyword(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return false;
        string t = input.Trim();
        return t.Equals("YES", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Y", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsStatusKeyword(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return false;
        string t = input.Trim();
        return t.Equals("STATUS", StringComparison.OrdinalIgnoreCase)
            || t.Equals("?", StringComparison.OrdinalIgnoreCase);
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        string last = settings.ActstopLastRun ? "true" : "false";
        return $"ACTSTOP hiện tại: count={count}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"ACTSTOP: đã dừng Action Recorder (count={count.ToString(System.Globalization.CultureInfo.InvariantCulture)}) — không có bản ghi nào đang mở; ACTRECORD 1 để bắt đầu ghi";
    }

    /// <summary>Bước hỏi đang chờ ở dòng lệnh.</summary>
    private enum Phase
    {
        Flag,
        Name,
        Overwrite,
    }
}

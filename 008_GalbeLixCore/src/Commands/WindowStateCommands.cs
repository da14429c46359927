/*
 * Implements command-line commands that each edit one field of the DraftingSettings held by the
 * CommandContext. Five of them store an integer limited to 0..1. For those, Start shows the
 * resolved value as the prompt default and OnText parses the input and writes it. Finish then
 * repairs the field, sets that command's LastRun flag, prints the recorded value and redraws.
 * WORKINGFOLDER stores a normalized path string instead, where "." clears it, and WORKSPACE is a
 * two-phase prompt that saves the settings as a named profile, loads one back, or lists saved
 * names through a WorkspaceStore. Static Run/Set helpers let other code apply the same checks and
 * side effects without the prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>WNDLSCRL — bộ đếm hệ số khôi phục thanh cuộn. Chỉ nhận 0 hoặc 1.</summary>
public sealed class WndlscrlCommand : CadCommandBase
{
    /// <summary>
    /// Bounds used by every check in this class: IsValidCount accepts only MinCount..MaxCount, and
    /// any stored value outside that range is read, or repaired, as DefaultCount.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "WNDLSCRL";

    /// <summary>
    /// Only reads the settings: ResolveCount substitutes the default for an out-of-range stored
    /// value without writing it. A stored 5 is shown as &lt;1&gt; but stays 5 until ReportCurrent
    /// or Finish runs EnsureDefaults.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        int n = ResolveCount(ctx.Settings);
        Prompt = $"WNDLSCRL (thanh cuộn 0-1) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Null or blank text behaves like Enter and only reports. Text that fails TryParseCount
    /// returns Continue with the settings untouched, and only a parsed 0 or 1 is written before
    /// Finish completes the command.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text?.Trim() ?? "";
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("WNDLSCRL: thanh cuộn phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.WndlscrlCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("WNDLSCRL: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Completes without setting WndlscrlLastRun; it only repairs an out-of-range count through
    /// EnsureDefaults and prints the status line.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Shared end step for every path that writes a value. EnsureDefaults here covers callers that
    /// reach Finish directly without writing a valid count, and LastRun is set to true but never
    /// reset in this class.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.WndlscrlLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current value: ResolveCount always returns a value in range, so this overload
    /// never fails validation and in effect writes back the repaired count and marks the command as
    /// run.
    /// </summary>
    public static CommandResult RunWndlscrl(CommandContext ctx)
        => RunWndlscrl(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// For callers that bypass the prompt; an out-of-range count leaves the settings unchanged and
    /// returns Continue with the same message OnText uses.
    /// </summary>
    public static CommandResult RunWndlscrl(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("WNDLSCRL: thanh cuộn phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.WndlscrlCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writing counterpart of ResolveCount: stores DefaultCount back when the stored value is out
    /// of range, for example -3 becomes 1.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.WndlscrlCount))
            settings.WndlscrlCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.WndlscrlCount) ? settings.WndlscrlCount : DefaultCount;

    /// <summary>
    /// Tries invariant-culture parsing first, then the current culture. NumberStyles.Integer allows
    /// surrounding white space and a leading sign, so "+1" gives 1, "2" parses but fails the range
    /// check, and "9999999999" overflows both parses and returns false.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;
    /// <summary>
    /// Uses the resolved count, so an invalid stored value is displayed as the default rather than
    /// its raw number.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"WNDLSCRL hiện tại: count={ResolveCount(settings)}, lastRun={(settings.WndlscrlLastRun ? "true" : "false")}";
    public static string FormatRecorded(DraftingSettings settings)
        => $"WNDLSCRL = {ResolveCount(settings)}.";
}

/// <summary>WNDLTEX — bộ đếm hệ số văn bản cửa sổ. Chỉ nhận 0 hoặc 1.</summary>
public sealed class WndltexCommand : CadCommandBase
{
    /// <summary>
    /// Same 0..1 counter flow as WNDLSCRL, bound to WndltexCount and WndltexLastRun; every method
    /// here reads or writes only those two fields.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "WNDLTEX";

    public override void Start(CommandContext ctx)
    {
        int n = ResolveCount(ctx.Settings);
        Prompt = $"WNDLTEX (cửa sổ văn bản 0-1) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text?.Trim() ?? "";
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("WNDLTEX: cửa sổ văn bản phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        // The parsed value is already known to be 0 or 1 here, so the EnsureDefaults call inside
        // Finish leaves it as written.
        ctx.Settings.WndltexCount = count;
        return Finish(ctx);
    }
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("WNDLTEX: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.WndltexLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Because the resolved count is always in range, this call always reaches Finish and sets
    /// WndltexLastRun.
    /// </summary>
    public static CommandResult RunWndltex(CommandContext ctx)
        => RunWndltex(ResolveCount(ctx.Settings), ctx);
    public static CommandResult RunWndltex(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("WNDLTEX: cửa sổ văn bản phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.WndltexCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.WndltexCount))
            settings.WndltexCount = DefaultCount;
    }
    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.WndltexCount) ? settings.WndltexCount : DefaultCount;
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        // When both parses fail, count ends up as 0, but the false result tells the caller to
        // ignore it.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;
    public static string FormatStatus(DraftingSettings settings)
        => $"WNDLTEX hiện tại: count={ResolveCount(settings)}, lastRun={(settings.WndltexLastRun ? "true" : "false")}";
    public static string FormatRecorded(DraftingSettings settings)
        => $"WNDLTEX = {ResolveCount(settings)}.";
}

/// <summary>WNDPMDI — bộ đếm hệ số cửa sổ MDI trước. Chỉ nhận 0 hoặc 1.</summary>
public sealed class WndpmdiCommand : CadCommandBase
{
    /// <summary>
    /// Same 0..1 counter flow again, bound to WndpmdiCount and WndpmdiLastRun.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "WNDPMDI";

    public override void Start(CommandContext ctx)
    {
        int n = ResolveCount(ctx.Settings);
        Prompt = $"WNDPMDI (cửa sổ MDI trước 0-1) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text?.Trim() ?? "";
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("WNDPMDI: cửa sổ MDI trước phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        // Only a value that passed TryParseCount gets here; a rejected entry returned above
        // without writing anything.
        ctx.Settings.WndpmdiCount = count;
        return Finish(ctx);
    }
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("WNDPMDI: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.WndpmdiLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunWndpmdi(CommandContext ctx)
        => RunWndpmdi(ResolveCount(ctx.Settings), ctx);
    public static CommandResult RunWndpmdi(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("WNDPMDI: cửa sổ MDI trước phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.WndpmdiCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.WndpmdiCount))
            settings.WndpmdiCount = DefaultCount;
    }
    /// <summary>
    /// For example, a stored WndpmdiCount of -1 resolves to 1 for the prompt and status while the
    /// field keeps -1 until EnsureDefaults runs.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.WndpmdiCount) ? settings.WndpmdiCount : DefaultCount;
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;
    public static string FormatStatus(DraftingSettings settings)
        => $"WNDPMDI hiện tại: count={ResolveCount(settings)}, lastRun={(settings.WndpmdiLastRun ? "true" : "false")}";
    public static string FormatRecorded(DraftingSettings settings)
        => $"WNDPMDI = {ResolveCount(settings)}.";
}

/// <summary>WORKINGFOLDER — một chuỗi đường dẫn / tên thư mục hoặc <c>.</c> để xóa.</summary>
public sealed class WorkingfolderCommand : CadCommandBase
{
    public override string Name => "WORKINGFOLDER";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the trimmed stored path, or the "(trống)" placeholder when the path is
        // empty or null.
        string current = ResolvePath(ctx.Settings);
        Prompt = "WORKINGFOLDER (workingfolder) <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    /// <summary>
    /// Null or whitespace-only text reports the current path; anything else, including ".", goes to
    /// SetWorkingfolderPath.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);
        return SetWorkingfolderPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("WORKINGFOLDER: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.WorkingfolderLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// The "." test runs on the normalized text, so the clearing keyword works only as long as
    /// NormalizePath leaves "." unchanged. Clearing stores an empty string rather than null, and
    /// input that normalizes to blank returns Continue with the settings untouched.
    /// </summary>
    public static CommandResult SetWorkingfolderPath(string rawPath, CommandContext ctx)
    {
        string path = NormalizePath(rawPath);
        if (path == ".")
        {
            ctx.Settings.WorkingfolderPath = "";
            return Finish(ctx);
        }
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("WORKINGFOLDER: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }
        ctx.Settings.WorkingfolderPath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// Unlike the counter commands' no-argument runners, this one only reports and does not set
    /// WorkingfolderLastRun.
    /// </summary>
    public static CommandResult RunWorkingfolder(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public static CommandResult RunWorkingfolder(string rawPath, CommandContext ctx)
    {
        return SetWorkingfolderPath(rawPath, ctx);
    }

    /// <summary>
    /// Null becomes an empty string before the shared SaveAs normalization is applied.
    /// </summary>
    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Read-only view for prompt and messages: null becomes empty and surrounding white space is
    /// dropped, while the stored string is left as it is.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
        => (settings.WorkingfolderPath ?? "").Trim();

    /// <summary>
    /// Only guards against null; an empty path is the valid cleared state.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.WorkingfolderPath ??= "";
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => "WORKINGFOLDER hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
           + ", lastRun=" + (settings.WorkingfolderLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "WORKINGFOLDER = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}

/// <summary>WORKSPACE — quản lý profile: Load, Save, hoặc liệt kê đã lưu.</summary>
public sealed class WorkspaceCommand : CadCommandBase
{
    /// <summary>
    /// _phase decides how the next text is read: in Option it is a menu choice, in Name it is taken
    /// whole as a workspace name. _saveMode picks Save or Load for that name and matters only in
    /// the Name phase.
    /// </summary>
    private Phase _phase;
    private bool _saveMode;

    public override string Name => "WORKSPACE";

    /// <summary>
    /// Resets _phase to Option, so a name prompt left from an earlier run of this instance does not
    /// carry over. _saveMode is not reset here, but it is set again before it is read.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Option;
        Prompt = "WORKSPACE [S]ave / [L]oad / [?] liệt kê:";
        ctx.Msg("WORKSPACE");
    }

    /// <summary>
    /// Blank input returns Continue without a message. In the Name phase every non-empty text, even
    /// "?", is used as the name.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        if (string.IsNullOrEmpty(input)) return CommandResult.Continue;

        if (_phase == Phase.Name)
        {
            return _saveMode ? Save(input, ctx) : Load(input, ctx);
        }

        // Only an exact "?" or "??" lists; this check runs before option splitting.
        if (input == "?" || input == "??")
            return List(ctx);

        // Examples: "L office" loads "office" at once, while a bare "s" switches to the name
        // prompt for saving.
        if (TrySplitOption(input, out char option, out string inlineName))
        {
            return option switch
            {
                'L' => string.IsNullOrEmpty(inlineName) ? BeginNamePrompt(false, ctx) : Load(inlineName, ctx),
                'S' => string.IsNullOrEmpty(inlineName) ? BeginNamePrompt(true, ctx) : Save(inlineName, ctx),
                _ => UnknownOption(ctx),
            };
        }

        return UnknownOption(ctx);
    }

    /// <summary>
    /// Returns Continue rather than Completed, leaving the next line to be read in the Name phase
    /// with the mode chosen here.
    /// </summary>
    private CommandResult BeginNamePrompt(bool save, CommandContext ctx)
    {
        _saveMode = save;
        _phase = Phase.Name;
        Prompt = save ? "Tên workspace để lưu:" : "Tên workspace để nạp:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Leaves _phase as Option, so a menu choice can be typed again.
    /// </summary>
    private static CommandResult UnknownOption(CommandContext ctx)
    {
        ctx.Msg("WORKSPACE: dùng S (Save), L (Load), hoặc ? (liệt kê).");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Only the first character is compared, ignoring case, and the rest after leading spaces
    /// becomes the inline name, e.g. "lproj" gives option 'L' and name "proj". Any other first
    /// letter returns false with option '\0'.
    /// </summary>
    private static bool TrySplitOption(string input, out char option, out string name)
    {
        option = '\0';
        name = "";
        if (input.Length == 0) return false;
        char first = char.ToUpperInvariant(input[0]);
        if (first != 'L' && first != 'S') return false;
        option = first;
        name = input.Length > 1 ? input[1..].TrimStart() : "";
        return true;
    }

    /// <summary>Lưu profile hiện tại thành workspace tên <paramref name="name"/>.</summary>
    public static CommandResult Save(string name, CommandContext ctx, WorkspaceStore? store = null)
    {
        // An empty name after trimming returns Continue so another name can be typed.
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("WORKSPACE Save: cần tên workspace.");
            return CommandResult.Continue;
        }
        // The store comes from the argument, then ctx.WorkspaceStore, then a new
        // WorkspaceStore(null). The profile combines the settings with the two extra heights from
        // ReadExtras before it is saved under the trimmed name.
        store ??= ctx.WorkspaceStore ?? new WorkspaceStore(null);
        var (wall, text) = ReadExtras(ctx);
        var profile = WorkspaceProfile.FromSettings(ctx.Settings, wall, text);
        store.Save(name, profile);
        ctx.Msg("Workspace đã lưu: " + name + " → " + store.ProfilePath(name));
        return CommandResult.Completed;
    }

    /// <summary>Nạp workspace theo tên và áp dụng cài đặt của nó.</summary>
    public static CommandResult Load(string name, CommandContext ctx, WorkspaceStore? store = null)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("WORKSPACE Load: cần tên workspace.");
            return CommandResult.Continue;
        }
        store ??= ctx.WorkspaceStore ?? new WorkspaceStore(null);
        // A missing workspace ends the command with Completed after the message, unlike an empty
        // name, which keeps it open.
        if (!store.TryLoad(name, out var profile))
        {
            ctx.Msg("WORKSPACE: không có workspace '" + name + "'. Gõ ? để xem danh sách.");
            return CommandResult.Completed;
        }
        // Settings are overwritten before the message and redraw, so the redraw reflects the
        // loaded profile.
        ApplyProfile(ctx, profile);
        ctx.Msg("Workspace đã nạp: " + name);
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Liệt kê các workspace đã lưu và profile hiện tại.</summary>
    public static CommandResult List(CommandContext ctx, WorkspaceStore? store = null)
    {
        store ??= ctx.WorkspaceStore ?? new WorkspaceStore(null);
        var names = store.ListNames();
        // current may be null; string.Equals then never matches, so no name gets the * mark and
        // the footer line is skipped.
        string? current = store.CurrentName;
        if (names.Count == 0)
        {
            ctx.Msg("WORKSPACE: chưa có workspace nào.");
            return CommandResult.Completed;
        }
        ctx.Msg($"Workspaces ({names.Count}):");
        foreach (var n in names)
        {
            // Marking compares names ignoring case, so a current name stored as "Main" marks
            // "main" in the list.
            string mark = string.Equals(n, current, StringComparison.OrdinalIgnoreCase) ? " *" : "";
            ctx.Msg("  " + n + mark);
        }
        if (!string.IsNullOrEmpty(current))
            ctx.Msg("  (* = WSCURRENT: " + current + ")");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Settings are applied first, then the two heights go to the optional callback. When
    /// ApplyWorkspaceExtras is null, those profile heights are not applied anywhere in this method.
    /// </summary>
    internal static void ApplyProfile(CommandContext ctx, WorkspaceProfile profile)
    {
        profile.ApplyTo(ctx.Settings);
        ctx.ApplyWorkspaceExtras?.Invoke(profile.DefaultWallHeightMm, profile.AnnotateTextHeightMm);
    }

    /// <summary>
    /// Without a reader callback this returns the fixed pair (3000, 250), so Save still produces a
    /// complete profile.
    /// </summary>
    private static (double WallHeight, double TextHeight) ReadExtras(CommandContext ctx)
    {
        if (ctx.ReadWorkspaceExtras != null)
            return ctx.ReadWorkspaceExtras();
        return (3000, 250);
    }

    private enum Phase { Option, Name }
}

/// <summary>WORLDUCS — bộ đếm hệ số UCS thế giới (0/1).</summary>
public sealed class WorlducsCommand : CadCommandBase
{
    /// <summary>
    /// Same 0..1 bounds and repair rules as the other counters; here 0 is labelled NotWorld and 1
    /// World in prompts and output.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "WORLDUCS";

    public override void Start(CommandContext ctx)
    {
        int n = ResolveCount(ctx.Settings);
        Prompt = $"WORLDUCS (0=NotWorld, 1=World) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text?.Trim() ?? "";
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("WORLDUCS: dùng 0 (NotWorld) hoặc 1 (World).");
            return CommandResult.Continue;
        }
        // The parsed value goes to SetWorlducs, which checks the range again before writing and
        // finishing.
        return SetWorlducs(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("WORLDUCS: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.WorlducsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetWorlducs(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("WORLDUCS: dùng 0 (NotWorld) hoặc 1 (World).");
            return CommandResult.Continue;
        }
        ctx.Settings.WorlducsCount = count;
        return Finish(ctx);
    }

    public static CommandResult RunWorlducs(CommandContext ctx)
        => RunWorlducs(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunWorlducs(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("WORLDUCS: dùng 0 (NotWorld) hoặc 1 (World).");
            return CommandResult.Continue;
        }
        ctx.Settings.WorlducsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.WorlducsCount))
            settings.WorlducsCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.WorlducsCount) ? settings.WorlducsCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        // Names are tried before numbers, so "World" gives 1 and "No" gives 0 without reaching
        // int.TryParse. Numeric text then follows the invariant-then-current-culture order and the
        // range check.
        if (TryParseWorldName(trimmed, out count))
            return true;
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    /// <summary>Nhận tên kiểu AutoCAD: NotWorld / World (count 0 / 1).</summary>
    public static bool TryParseWorldName(string input, out int count)
    {
        // On a non-matching name, count is left at DefaultCount, not 0; TryParseCount does not
        // rely on it because it reparses the text as a number.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        if (trimmed.Equals("NotWorld", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("NW", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("No", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }
        if (trimmed.Equals("World", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("WCS", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Yes", StringComparison.OrdinalIgnoreCase))
        {
            count = 1;
            return true;
        }
        return false;
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Labels only 0 and 1; any other value falls back to its invariant digits, though FormatStatus
    /// passes only resolved, in-range counts.
    /// </summary>
    public static string CountToLabel(int count)
    {
        return count switch
        {
            0 => "NotWorld",
            1 => "World",
            _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Used by FormatRecorded to show both the digit and its label, e.g. "1 (World)".
    /// </summary>
    public static string FormatCount(int count)
    {
        return count switch
        {
            0 => "0 (NotWorld)",
            1 => "1 (World)",
            _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    public static string FormatStatus(DraftingSettings settings)
        => $"WORLDUCS hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.WorlducsLastRun ? "true" : "false")}";
    public static string FormatRecorded(DraftingSettings settings)
        => "WORLDUCS = " + FormatCount(ResolveCount(settings)) + ".";
}

/// <summary>WORLDVIEW — bộ đếm preset 0/1: phối cảnh toàn cục (dạng AutoCAD). <c>0</c> tắt, <c>1</c> bật.</summary>
public sealed class WorldviewCommand : CadCommandBase
{
    /// <summary>
    /// Same bounds and repair rules as the other counters, with 0 shown as off and 1 as on.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "WORLDVIEW";

    public override void Start(CommandContext ctx)
    {
        int n = ResolveCount(ctx.Settings);
        Prompt = $"WORLDVIEW (0=off, 1=on) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text?.Trim() ?? "";
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("WORLDVIEW: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }
        return SetWorldview(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("WORLDVIEW: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.WorldviewLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// SetWorldview and RunWorldview(int, ...) perform the same check and write; the prompt path
    /// goes through this one.
    /// </summary>
    public static CommandResult SetWorldview(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("WORLDVIEW: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }
        ctx.Settings.WorldviewCount = count;
        return Finish(ctx);
    }

    public static CommandResult RunWorldview(CommandContext ctx)
        => RunWorldview(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunWorldview(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("WORLDVIEW: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }
        ctx.Settings.WorldviewCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.WorldviewCount))
            settings.WorldviewCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.WorldviewCount) ? settings.WorldviewCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        // Word forms are tried first: "off" or "on" in any letter case maps to 0 or 1, e.g. "oFf"
        // gives 0. Other text falls through to numeric parsing.
        if (TryParseSwitchName(trimmed, out count))
            return true;
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    /// <summary>Nhận tên kiểu AutoCAD: OFF / ON (count 0 / 1).</summary>
    public static bool TryParseSwitchName(string input, out int count)
    {
        // Every comparison below ignores case, so any spelling of OFF or ON matches; a miss leaves
        // count at DefaultCount for the caller to overwrite.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Off", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }
        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("On", StringComparison.OrdinalIgnoreCase))
        {
            count = 1;
            return true;
        }
        return false;
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string CountToLabel(int count)
    {
        return count switch
        {
            0 => "off",
            1 => "on",
            _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    public static string FormatCount(int count)
    {
        return count switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// ResolveCount is evaluated twice, once for the digit and once for its label, so both always
    /// agree and show the default for an invalid stored value.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"WORLDVIEW hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.WorldviewLastRun ? "true" : "false")}";
    public static string FormatRecorded(DraftingSettings settings)
        => "WORLDVIEW = " + FormatCount(ResolveCount(settings)) + ".";
}

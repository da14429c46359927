/*
 * Routes typed command names, points, text, Enter and Esc to the active ICadCommand, and adds
 * selection helpers on top of the command's own prompts: explicit window/crossing, implied
 * rectangles, fence and polygon vertex gathering, remove/add mode and the ALL, L and P keywords.
 * TryStart cancels whatever runs. StartRegistered then builds the command from its registry
 * factory, starts it and feeds any inline arguments. HandleResult ends the command, resumes a
 * suspended outer one or restarts the MULTIPLE command. The helper fields are checked before the
 * command sees input and are wiped by XoaTrangThaiChonTam when a non-transparent command ends.
 * Changed tells listeners to refresh.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Pure command dispatcher — no dependency on Avalonia, so it's fully unit-testable.</summary>
public sealed class CommandEngine
{
    /// <summary>
    /// Vertex-gathering kinds started by FENCE/F, WP/WPOLYGON and CP/CPOLYGON. HangRao needs at
    /// least 2 points and goes to SelectByFence. The other two need 3 vertices and go to
    /// SelectByLasso with true for DaGiacBaoTron and false for DaGiacCatNgang.
    /// </summary>
    public enum KieuChonDinh
    {
        HangRao = 0,
        DaGiacBaoTron = 1,
        DaGiacCatNgang = 2,
    }

    /// <summary>
    /// Public view of the explicit rectangle mode. Internally it is kept as bool? _kieuKhungEp,
    /// where true (typed W/WINDOW) maps to CuaSo and false (C/CROSSING) maps to CatNgang.
    /// </summary>
    public enum KieuKhungEp
    {
        CuaSo = 0,
        CatNgang = 1,
    }

    /// <summary>
    /// Returned by PromptHienThi while remove mode is on at a selection step, and echoed when
    /// R/REMOVE is typed.
    /// </summary>
    private const string PromptBoChon = "Bỏ chọn đối tượng:";
    /// <summary>
    /// Shared second-corner prompt for both the explicit W/C rectangle and the implied rectangle
    /// started by an empty pick.
    /// </summary>
    private const string PromptGocDoiDienKhungEp = "Chỉ góc đối diện:";

    /// <summary>
    /// Looked up case-insensitively, so 'zoom matches. An apostrophe name not listed here is not
    /// run transparently: SubmitText hands it to the command as text, while TryStart starts it as a
    /// normal command that cancels the current one.
    /// </summary>
    private static readonly HashSet<string> TransparentCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "ZOOM", "Z", "PAN", "P", "-PAN", "-P", "REDRAW", "REGEN", "RE", "CAL"
    };

    /// <summary>
    /// TuKhoaTruyBat returns the first entry whose full word begins with the typed text of at least
    /// three letters; for example "PER" gives Per and "NOD" gives Node.
    /// </summary>
    private static readonly (string Word, OsnapMode Mode)[] TuKhoaTruyBatDayDu =
    {
        ("ENDPOINT", OsnapMode.End),
        ("MIDPOINT", OsnapMode.Mid),
        ("CENTER", OsnapMode.Cen),
        ("INTERSECTION", OsnapMode.Int),
        ("PERPENDICULAR", OsnapMode.Per),
        ("TANGENT", OsnapMode.Tan),
        ("QUADRANT", OsnapMode.Quad),
        ("NEAREST", OsnapMode.Nea),
        ("NODE", OsnapMode.Node),
        ("INSERT", OsnapMode.Ins),
        ("EXTENSION", OsnapMode.Ext),
        ("APPARENT", OsnapMode.AppInt),
        ("PARALLEL", OsnapMode.Par),
        ("NONE", OsnapMode.None),
    };

    /// <summary>
    /// Alias-to-factory map, case-insensitive; registering an alias again replaces its factory.
    /// Each start calls the factory, so every run gets a fresh command object.
    /// </summary>
    private readonly Dictionary<string, Func<ICadCommand>> _registry = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One "Command: NAME" line per start made through StartRegistered with recordHistory true.
    /// </summary>
    private readonly List<string> _history = new();
    /// <summary>
    /// Vertices of the fence or polygon being gathered; the list is emptied whenever gathering
    /// starts, ends or is dropped.
    /// </summary>
    private readonly List<Vec2> _dinhChon = new();
    /// <summary>
    /// Upper-cased name of the last started command, chained starts included; RepeatLast replays it
    /// through TryStart.
    /// </summary>
    private string? _lastCommandName;
    // Transparent command support: the suspended outer command + its name. The inner (apostrophe-
    // prefixed) command occupies Active until it completes, then the outer resumes — no re-prompt.
    private ICadCommand? _suspended;
    /// <summary>
    /// Name of the suspended outer command, used only in the resume messages.
    /// </summary>
    private string? _suspendedName;
    /// <summary>
    /// Null means no explicit rectangle is pending; true means window and false means crossing.
    /// </summary>
    private bool? _kieuKhungEp;
    /// <summary>
    /// First corner of the explicit rectangle; it stays null until the first point after W or C.
    /// </summary>
    private Vec2? _gocKhungEp;
    /// <summary>
    /// First corner of the implied rectangle, set when a pick at a selection step hits nothing.
    /// </summary>
    private Vec2? _gocKhungNgam;
    /// <summary>
    /// Non-null while vertices are gathered. SubmitPoint, SubmitText, SubmitEnter and Cancel check
    /// it before the command sees the input, unless a transparent command runs.
    /// </summary>
    private KieuChonDinh? _kieuChonDinh;
    public ICadCommand? Active { get; private set; }
    /// <summary>
    /// Also true when a command object remains but its prompt is blank. SubmitText then drops it
    /// and treats the text as a new command name, and HuyLenhDangDo releases it without cancelling.
    /// </summary>
    public bool IsIdle => Active == null || string.IsNullOrWhiteSpace(Active.Prompt);

    public IReadOnlyList<string> History => _history;
    /// <summary>
    /// Builds a new sorted list on every read.
    /// </summary>
    public IReadOnlyList<string> RegisteredNames => _registry.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();

    public event Action? Changed;

    public void Register(string alias, Func<ICadCommand> factory) => _registry[alias] = factory;
    public void RegisterMany(IEnumerable<string> aliases, Func<ICadCommand> factory) { foreach (var a in aliases) Register(a, factory); }
    /// <summary>
    /// Exact trimmed lookup only, unlike TryResolveFactory, which also accepts a hyphen-prefixed
    /// form of a registered name.
    /// </summary>
    public bool TryGetFactory(string name, out Func<ICadCommand>? factory) => _registry.TryGetValue((name ?? "").Trim(), out factory);

    /// <summary>
    /// Uses the same resolution as TryStart, hyphen fallback included; the possibly stripped name
    /// is discarded.
    /// </summary>
    public bool TryResolveFactory(string name, out Func<ICadCommand>? factory)
    {
        var key = (name ?? "").Trim();
        if (key.Length == 0) { factory = null; return false; }
        return TimLenh(ref key, out factory);
    }

    /// <summary>
    /// Set on each submitted point and again after an osnap override moves it. SubmitText uses it
    /// as the relative base when the command has no rubber band start.
    /// </summary>
    public Vec2? LastPoint { get; private set; }
    public bool IsRegistered(string name) => name.Trim() is { Length: > 0 } n && _registry.ContainsKey(n);

    /// <summary>While set, the command of this name starts again each time it completes.</summary>
    public string? MultipleCommandName { get; set; }

    /// <summary>
    /// Alias of MultipleCommandName; reading or writing either gives the same value.
    /// </summary>
    public string? MultipleMode
    {
        get => MultipleCommandName;
        set => MultipleCommandName = value;
    }

    public string? LastScriptPath { get; set; }
    public ScriptResumeState? ScriptResume { get; set; }

    /// <summary>
    /// Stores the trimmed, upper-cased name and mirrors it to settings. A blank name stores null,
    /// which turns repetition off.
    /// </summary>
    public void SetMultipleCommand(string name, CommandContext ctx)
    {
        var key = name.Trim().ToUpperInvariant();
        MultipleCommandName = string.IsNullOrEmpty(key) ? null : key;
        ctx.Settings.MultipleCommand = MultipleCommandName;
    }

    public void ClearMultipleMode(CommandContext? ctx = null)
    {
        MultipleCommandName = null;
        if (ctx != null)
            ctx.Settings.MultipleCommand = null;
    }

    /// <summary>Fires with the resolved command name right before the command's Start, for top-level
    /// and transparent starts (not for TryStartChained).</summary>
    public event Action<string>? LenhDaKhoiChay;

    /// <summary>
    /// Strips an apostrophe prefix and splits off inline arguments. It then either runs a
    /// transparent command over the active one, or cancels the current command and starts the new
    /// one. It returns false only for an empty or unknown name.
    /// </summary>
    public bool TryStart(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name)) return false;

        // The raw text, apostrophe and arguments included, is what ActionRecorder captures.
        var rawName = name;

        // Detect and strip the transparent-command prefix (' apostrophe).
        bool transparent = name.StartsWith('\'');
        if (transparent) name = name[1..].Trim();
        string? inlineArgs = null;
        var sp = name.IndexOf(' ');
        // Everything after the first space becomes inline text: "L 5" gives name "L" and arguments
        // "5", and "'Z 2x" gives name "Z" and arguments "2x".
        if (sp >= 0) { inlineArgs = name[(sp + 1)..].Trim(); name = name[..sp]; }

        // TimLenh may rewrite name, e.g. "-LAYER" becomes "LAYER" when only LAYER is registered.
        if (!TimLenh(ref name, out var factory))
        {
            ctx.Msg($"Lệnh chưa biết: {name}");
            return false;
        }

        // For transparent commands during an active command, run without disturbing it.
        if (transparent && Active != null && TransparentCommands.Contains(name) && _suspended == null)
            return StartTransparent(name, factory!, inlineArgs, ctx);

        // A transparent start happens only with an apostrophe, a listed name, an active command
        // and nothing already suspended. Otherwise the name falls through to a normal start.
        // Starting a different command ends MULTIPLE repetition; the same name or MULTIPLE itself
        // keeps it.
        if (!string.IsNullOrEmpty(MultipleCommandName) &&
            !string.Equals(name, MultipleCommandName, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(name, "MULTIPLE", StringComparison.OrdinalIgnoreCase))
        {
            ClearMultipleMode(ctx);
        }

        // A new command typed at the command line cancels the command in progress.
        HuyLenh(ctx);
        // With PickFirst on, the existing selection is kept so the new command can use it as
        // preselection.
        if (!ctx.Settings.PickFirst) ctx.Document.ClearSelection();

        if (!StartRegistered(name, factory!, inlineArgs, ctx, baoDaKhoiChay: true)) return false;
        // Captured only after the start succeeded, so unknown names are not recorded.
        ActionRecorder.CaptureCommand(rawName, ctx);
        return true;
    }

    /// <summary>
    /// The outer command keeps its object, prompt and the engine's helper fields untouched in
    /// _suspended. HuyLenh or HandleResult puts it back when the inner command ends.
    /// </summary>
    private bool StartTransparent(string name, Func<ICadCommand> factory, string? inlineArgs, CommandContext ctx)
    {
        // Suspend the outer command — preserve its prompt and state.
        _suspended = Active;
        _suspendedName = Active?.Name;
        Active = null;

        ctx.Msg($"'{name.ToUpperInvariant()} (transparent)");
        return StartRegistered(name, factory, inlineArgs, ctx, baoDaKhoiChay: true);
    }

    /// <summary>Releases the active command without cancelling it.</summary>
    public void ReleaseActive()
    {
        // Drops the command without OnCancel. No cancel message is shown, the selection is not
        // released and MULTIPLE mode is not cleared.
        if (Active == null) return;
        XoaTrangThaiChonTam();
        Active = null;
        Changed?.Invoke();
    }

    /// <summary>Cancels in-flight commands, suspended ones included; idle remnants are released
    /// without a cancel.</summary>
    public void HuyLenhDangDo(CommandContext ctx)
    {
        // Each pass either releases an idle leftover or lets HuyLenh cancel the active command,
        // which resumes a suspended one if any. For a transparent ZOOM over LINE, pass 1 cancels
        // ZOOM and resumes LINE, and pass 2 cancels LINE. The loop stops after 6 passes.
        for (int n = 0; n < 6 && (Active != null || _suspended != null); n++)
        {
            if (Active != null && IsIdle) { ReleaseActive(); continue; }
            HuyLenh(ctx);
        }
    }

    /// <summary>Ends the active command without cancelling it and starts the named one as a chained command.</summary>
    public void CompleteAndChain(string name, CommandContext ctx)
    {
        // Skips OnCancel and HandleResult, so the finished command's selection-release and
        // MULTIPLE handling do not run.
        XoaTrangThaiChonTam();
        Active = null;
        TryStartChained(name, ctx);
    }

    /// <summary>Starts a command without cancelling the current state first and without raising LenhDaKhoiChay.</summary>
    public bool TryStartChained(string name, CommandContext ctx)
    {
        // Unlike TryStart, this does not cancel the current command, clear the selection, handle
        // apostrophes or record the action. It does add a history line.
        name = name.Trim();
        if (string.IsNullOrEmpty(name)) return false;
        string? inlineArgs = null;
        int sp = name.IndexOf(' ');
        if (sp >= 0) { inlineArgs = name[(sp + 1)..].Trim(); name = name[..sp]; }
        if (!TimLenh(ref name, out var factory)) { ctx.Msg($"Lệnh chưa biết: {name}"); return false; }
        return StartRegistered(name, factory!, inlineArgs, ctx);
    }

    /// <summary>
    /// An exact alias wins. Otherwise "-NAME" resolves to NAME when NAME is registered, and name is
    /// rewritten to the stripped form. Names beginning "--" or a lone "-" are never stripped.
    /// </summary>
    private bool TimLenh(ref string name, out Func<ICadCommand>? factory)
    {
        // Known command wins over the hyphen-prefixed variant.
        if (_registry.TryGetValue(name, out factory))
            return true;
        if (name.Length > 1 && name[0] == '-' && name[1] != '-' &&
            _registry.TryGetValue(name[1..], out factory))
        {
            name = name[1..];
            return true;
        }
        return false;
    }

    private bool StartRegistered(string name, Func<ICadCommand> factory, string? inlineArgs, CommandContext ctx,
                                 bool recordHistory = true, bool baoDaKhoiChay = false)
    {
        // Clears KetQuaDoGanNhat in settings before every start, chained ones included.
        ctx.Settings.KetQuaDoGanNhat = null;
        Active = factory();
        // Set before the event and Start, so RepeatLast sees this command even if Start ends it.
        _lastCommandName = name.ToUpperInvariant();
        // Fire only for top-level starts; chained starts happen mid-flight.
        if (baoDaKhoiChay && LenhDaKhoiChay != null)
        {
            var ten = Active.Name?.Trim() ?? "";
            // Reports the command's own Name, upper-cased, when that Name is itself a registered
            // alias. Otherwise it reports the name used for lookup. Alias "L" on a command named
            // LINE reports "LINE" if LINE is registered, else "L".
            LenhDaKhoiChay(ten.Length > 0 && _registry.ContainsKey(ten)
                ? ten.ToUpperInvariant()
                : _lastCommandName);
        }
        // Applied after the PickFirst handling in TryStart, so a command with this flag always
        // starts with nothing selected.
        if (Active.BoTapChonSanKhiBatDau)
            ctx.Document.ClearSelection();   // the new command starts with an empty selection
        Active.Start(ctx);

        // Arguments typed after the name ("_L 5", "_C 3", ...) go to the command as text.
        if (!string.IsNullOrEmpty(inlineArgs) && Active != null)
        {
            // The inline text reaches the command after Start, as an answer to its first prompt.
            // HandleResult may then end it, resume a suspended command or chain the MULTIPLE one.
            var countResult = Active.OnText(inlineArgs, ctx);
            HandleResult(countResult, ctx);
        }

        if (recordHistory)
            _history.Add($"Command: {_lastCommandName}");
        Changed?.Invoke();
        return true;
    }

    /// <summary>Repeats the last command.</summary>
    public bool RepeatLast(CommandContext ctx) => _lastCommandName != null && TryStart(_lastCommandName, ctx);

    /// <summary>
    /// True only during the OnPoint call of a Shift-modified point; the finally block resets it
    /// even when OnPoint throws.
    /// </summary>
    public bool ShiftPressed { get; private set; }

    public KieuKhungEp? KieuKhungEpDangCho
        => _kieuKhungEp is { } cuaSo ? (cuaSo ? KieuKhungEp.CuaSo : KieuKhungEp.CatNgang) : null;

    public Vec2? GocDauKhungEp => _gocKhungEp;

    /// <summary>
    /// True while an explicit rectangle has its first corner and waits for the opposite one, and no
    /// transparent command runs.
    /// </summary>
    public bool ConTroLaGocDoiDienKhungEp => _suspended == null && _kieuKhungEp.HasValue && _gocKhungEp.HasValue;

    /// <summary>
    /// Returns the implied rectangle's first corner if one is held. Otherwise, at a selection step
    /// of a command with ChonQuaImpliedSelect, it returns the command's rubber band start. During a
    /// transparent command it returns null so the outer state is not drawn.
    /// </summary>
    public Vec2? GocKhungChonNgam
    {
        get
        {
            if (_suspended != null) return null;
            if (_gocKhungNgam.HasValue) return _gocKhungNgam;
            if (DangOBuocChonTap() && Active is { ChonQuaImpliedSelect: true } c && c.RubberBandFrom is { } from)
                return from;
            return null;
        }
    }

    public KieuChonDinh? KieuDinhDangGom => _kieuChonDinh;

    public IReadOnlyList<Vec2> DiemHangRaoDangGom => _dinhChon;

    /// <summary>
    /// True while vertices are gathered and no transparent command runs, so the cursor places the
    /// next vertex.
    /// </summary>
    public bool ConTroLaDinhTiep => _suspended == null && _kieuChonDinh.HasValue;

    /// <summary>
    /// Remove mode, set by R/REMOVE and cleared by A/ADD or XoaTrangThaiChonTam. While on, every
    /// selection helper removes instead of adds.
    /// </summary>
    public bool DangBoChon { get; private set; }

    /// <summary>
    /// The engine's own prompts take priority over the command's, in this order: transparent
    /// command, vertex gathering, explicit rectangle, implied rectangle, remove mode.
    /// </summary>
    public string? PromptHienThi
    {
        get
        {
            if (Active == null) return null;
            if (_suspended != null) return Active.Prompt;
            if (_kieuChonDinh is { } kieu) return PromptGomDinh(kieu, _dinhChon.Count);
            if (_kieuKhungEp is { } cuaSo)
                return _gocKhungEp.HasValue ? PromptGocDoiDienKhungEp : PromptGocDauKhungEp(cuaSo);
            if (_gocKhungNgam.HasValue) return PromptGocDoiDienKhungEp;
            if (DangBoChon && DangOBuocChonTap()) return PromptBoChon;
            return Active.Prompt;
        }
    }

    private static string PromptGocDauKhungEp(bool cuaSo)
        => cuaSo ? "Chỉ góc thứ nhất của khung cửa sổ:" : "Chỉ góc thứ nhất của khung cắt ngang:";

    /// <summary>
    /// With 0 points the prompt asks for the first point; after that it also offers U and Enter.
    /// </summary>
    private static string PromptGomDinh(KieuChonDinh kieu, int soDiem)
    {
        bool hangRao = kieu == KieuChonDinh.HangRao;
        if (soDiem == 0)
            return hangRao ? "Chỉ điểm đầu hàng rào:" : "Chỉ đỉnh đầu của đa giác:";
        return hangRao
            ? "Chỉ điểm tiếp của hàng rào hoặc [U=bỏ điểm vừa chỉ] <Enter=xong>:"
            : "Chỉ đỉnh tiếp của đa giác hoặc [U=bỏ đỉnh vừa chỉ] <Enter=xong>:";
    }

    public void SubmitPoint(Vec2 point, CommandContext ctx) => SubmitPoint(point, ctx, false);

    /// <summary>
    /// Handles the one-shot osnap override first, then gives the point to the first pending helper:
    /// vertex gathering, explicit rectangle or implied rectangle. Otherwise it picks at a selection
    /// step, or calls OnPoint.
    /// </summary>
    public void SubmitPoint(Vec2 point, CommandContext ctx, bool shift)
    {
        if (Active == null) return;
        LastPoint = point;
        ActionRecorder.CapturePoint(point, Active.Name, ctx);

        // NONE was typed as an osnap keyword, so this point is used unsnapped and the override is
        // consumed.
        if (ctx.Settings.OsnapOverride == OsnapMode.None)
        {
            ctx.Settings.OsnapOverride = null;
        }
        else if (ctx.Settings.OsnapOverride.HasValue)
        {
            Vec2 batDiem;
            try
            {
                // The finally block clears the override even if Snap throws, so it applies to one
                // point only.
                batDiem = ctx.Snap.Snap(point, ctx.Document, ctx.Settings, Active.RubberBandFrom, null,
                                        ctx.Camera.Scale, SnapEngine.GocGocPolar(ctx.Settings, Active));
            }
            finally
            {
                ctx.Settings.OsnapOverride = null;
            }
            // The snap location is reported only when snapping actually moved the point.
            if (Vec2.Distance(batDiem, point) > 1e-9)
            {
                // Values within 1e-9 of zero print as 0 rather than a signed tiny number.
                double x = Math.Abs(batDiem.X) < 1e-9 ? 0 : batDiem.X;
                double y = Math.Abs(batDiem.Y) < 1e-9 ? 0 : batDiem.Y;
                ctx.Msg($"bắt vào {x:0.####},{y:0.####}");
            }
            point = batDiem;
            LastPoint = point;
        }
        // Cleared after every submitted point.
        ctx.Snap.NetNhatExt.Clear();

        if (_suspended == null && _kieuChonDinh is { } kieu)
        {
            ThemDinhChon(kieu, point, ctx);
            return;
        }

        if (_suspended == null && _kieuKhungEp is { } cuaSo)
        {
            // The first point only stores the corner and shows the opposite-corner prompt. The
            // second point selects and ends the rectangle.
            if (!_gocKhungEp.HasValue)
            {
                _gocKhungEp = point;
                ctx.Msg(PromptGocDoiDienKhungEp);
                Changed?.Invoke();
                ctx.Redraw();
                return;
            }
            // Counts before and after give the report. In remove mode with 5 selected before and 3
            // after, the message reads "2 removed, 3 total".
            int truoc = ctx.Document.SelectedEntities().Count();
            SelectionService.SelectByRect(ctx.Document, _gocKhungEp.Value, point, CheDoChon(ctx), cuaSo, ctx.Settings);
            _kieuKhungEp = null;
            _gocKhungEp = null;
            int sau = ctx.Document.SelectedEntities().Count();
            ctx.Msg(DangBoChon ? $"{truoc - sau} removed, {sau} total" : $"{sau} found");
            ctx.Redraw();
            return;
        }

        if (_suspended == null && _gocKhungNgam is { } goc)
        {
            // Cleared before selecting, so the next point is handled normally.
            _gocKhungNgam = null;
            int truoc = ctx.Document.SelectedEntities().Count();
            // Dragging to the right is a window, to the left a crossing.
            SelectionService.SelectByRect(ctx.Document, goc, point, CheDoChon(ctx), point.X >= goc.X, ctx.Settings);
            int sau = ctx.Document.SelectedEntities().Count();
            ctx.Msg(DangBoChon ? $"{truoc - sau} removed, {sau} total" : $"{sau} found");
            Changed?.Invoke();
            ctx.Redraw();
            return;
        }

        // At a selection step a point is a pick and OnPoint is not called.
        if (Active.ExpectsSelection)
        {
            ChonTaiDiem(point, ctx, shift);
            return;
        }

        ShiftPressed = shift;
        try
        {
            var result = Active.OnPoint(point, ctx);
            HandleResult(result, ctx);
        }
        finally
        {
            ShiftPressed = false;
        }
    }

    /// <summary>
    /// Uppercases the text and drops a leading underscore. Text of fewer than three letters gives
    /// null. "_mid" gives Mid, and "centre" is not a prefix of CENTER, so the switch maps it to
    /// Cen.
    /// </summary>
    private static OsnapMode? TuKhoaTruyBat(string text)
    {
        string mode = text.Trim().ToUpperInvariant();
        if (mode.StartsWith('_')) mode = mode[1..];
        if (mode.Length < 3) return null;
        foreach (var (full, osnap) in TuKhoaTruyBatDayDu)
            if (full.StartsWith(mode, StringComparison.Ordinal)) return osnap;
        return mode switch
        {
            "CENTRE" => OsnapMode.Cen,
            "APPINT" => OsnapMode.AppInt,
            "INSERTION" => OsnapMode.Ins,
            "GCE" or "GCEN" => OsnapMode.GeoCen,           // AutoCAD's abbreviated 'Geometric Centroid'
            _ => null
        };
    }

    /// <summary>
    /// Osnap keywords are honoured only when the command is asking for a point, judged by its
    /// prompt text.
    /// </summary>
    private bool DangHoiMotDiem()
    {
        // Free-text and numeric prompts take no point keywords.
        if (Active is { ExpectsFreeText: false, ExpectsNumericText: false } && Active.Prompt is { Length: > 0 } q)
            return q.Contains("điểm", StringComparison.OrdinalIgnoreCase);
        return false;
    }

    // True when the prompt's own [K=label/...] option list offers this keyword, so the command's
    // option wins over the engine's selection keyword.
    private bool LenhTuCoChuTat(string chuTat)
    {
        // Only the first [ ... ] pair is read. In "[C=Close/U]" the tokens give "C" and "U", and
        // either would shadow the engine keyword with the same letters.
        var prompt = Active?.Prompt ?? "";
        int open = prompt.IndexOf('['), shut = open < 0 ? -1 : prompt.IndexOf(']', open + 1);
        if (open < 0 || shut < 0) return false;
        foreach (var tok in prompt[(open + 1)..shut].Split('/'))
        {
            var t = tok.Trim(); int eq = t.IndexOf('=');
            if (string.Equals(eq >= 0 ? t[..eq].Trim() : t, chuTat, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
    /// <summary>
    /// Broader than DangOBuocChon: it also matches the phrase anywhere in the prompt, not only at
    /// its start. It gates only the W/C keywords.
    /// </summary>
    private bool DangHoiTapChon()
    {
        return Active is { ExpectsSelection: true } || (Active?.Prompt is { Length: > 0 } q
            && (q.Contains("chọn đối tượng", StringComparison.OrdinalIgnoreCase) || q.Contains("Chọn đối tượng", StringComparison.Ordinal)));
    }

    /// <summary>The active command is waiting for a selection.</summary>
    public bool DangChonDoiTuong => DangOBuocChon();

    /// <summary>
    /// True when the command expects a selection or its prompt begins with the selection phrase;
    /// this gates ALL, L and P.
    /// </summary>
    private bool DangOBuocChon()
    {
        var p = Active?.Prompt;
        return Active is { ExpectsSelection: true }
            || (p is { Length: > 0 } && p.TrimStart().StartsWith("Chọn đối tượng", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Also requires ExpectsSelection or ChonQuaImpliedSelect. This stricter test gates implied
    /// rectangles and the F/WP/CP/R/A keywords.
    /// </summary>
    private bool DangOBuocChonTap() => DangOBuocChon() && Active is { } c && (c.ExpectsSelection || c.ChonQuaImpliedSelect);

    /// <summary>
    /// Remove mode wins; otherwise PickAdd chooses between adding and replacing.
    /// </summary>
    private SelectionMode CheDoChon(CommandContext ctx)
        => DangBoChon ? SelectionMode.Remove : ctx.Settings.PickAdd ? SelectionMode.Add : SelectionMode.Replace;

    private void ChonTaiDiem(Vec2 point, CommandContext ctx, bool shift)
    {
        // Tolerance follows the viewport (a fixed model-unit radius would make the pick zone vanish
        // on zoom-out) and the PICKBOX setting.
        double radius = ctx.Camera.Scale * Math.Max(1, ctx.Settings.PickBox);
        // Hit radius is Scale times PickBox, with PickBox below 1 treated as 1.
        var hit = SelectionService.PickEntity(ctx.Document, point, radius, ctx.Settings);
        if (hit is null)
        {
            // During REFEDIT, an entity outside the working set is named instead of silently missed.
            if (ctx.Document.PhienSuaThamChieu != null)
            {
                // A second pick is made only to find an entity locked by the REFEDIT session.
                // Returning here reports it and avoids starting an implied rectangle.
                var boiRefedit = SelectionService.PickEntity(ctx.Document, point, radius, ctx.Settings,
                    false, false, true);
                if (boiRefedit != null && ctx.Document.KhoaBoiPhienSuaThamChieu(boiRefedit))
                {
                    ctx.Msg("1 vật không thuộc tập làm việc của REFEDIT — không chọn được.");
                    return;
                }
            }
            // An empty pick at a selection prompt starts an implied window/crossing.
            if (DangOBuocChonTap())
            {
                _gocKhungNgam = point;
                ctx.Msg(PromptGocDoiDienKhungEp);
                Changed?.Invoke();
                ctx.Redraw();
            }
            return;
        }
        // Remove mode always removes. With PickAdd on, Shift removes and a plain pick adds. With
        // PickAdd off, Shift adds and a plain pick replaces the selection.
        var mode = DangBoChon ? SelectionMode.Remove
            : ctx.Settings.PickAdd ? (shift ? SelectionMode.Remove : SelectionMode.Add)
            : (shift ? SelectionMode.Add : SelectionMode.Replace);
        SelectionService.SelectWithGroupExpand(ctx.Document, hit, mode, ctx.Settings);
        // Only remove mode reports a count after a single pick.
        if (DangBoChon) ctx.Msg($"1 found, 1 removed, {ctx.Document.SelectedEntities().Count()} total");
        ctx.Redraw();
    }

    /// <summary>
    /// Clears every helper field, so the next command starts with no pending rectangle, gathering
    /// or remove mode.
    /// </summary>
    private void XoaTrangThaiChonTam()
    {
        _kieuKhungEp = null;
        _gocKhungEp = null;
        _gocKhungNgam = null;
        _kieuChonDinh = null;
        _dinhChon.Clear();
        DangBoChon = false;
    }

    /// <summary>
    /// Clears any pending rectangle so only one helper mode is active at a time.
    /// </summary>
    private void BatDauChonDinh(KieuChonDinh kieu, CommandContext ctx)
    {
        _kieuKhungEp = null;
        _gocKhungEp = null;
        _gocKhungNgam = null;
        _kieuChonDinh = kieu;
        _dinhChon.Clear();
        ctx.Msg(PromptGomDinh(kieu, 0));
        Changed?.Invoke(); ctx.Redraw();
    }

    private void ThemDinhChon(KieuChonDinh kieu, Vec2 p, CommandContext ctx)
    {
        var pts = _dinhChon;
        // A point equal to the previous one is rejected, so consecutive duplicates never enter the
        // list.
        if (pts.Count > 0 && Vec2.Distance(pts[^1], p) < 1e-9) { ctx.Msg("Điểm trùng điểm vừa chỉ, bỏ qua."); return; }
        // Fences may cross themselves; polygons may not.
        if (kieu != KieuChonDinh.HangRao && CanhMoiCatCanhCu(p)) { ctx.Msg("Điểm không hợp lệ: cạnh đa giác không được cắt nhau."); return; }
        _dinhChon.Add(p);
        ctx.Msg(PromptGomDinh(kieu, _dinhChon.Count));
        Changed?.Invoke(); ctx.Redraw();
    }

    /// <summary>
    /// With n existing vertices (n ≥ 3), tests the new edge last→p against every earlier edge
    /// except the adjacent one (i ≤ n−3). It tests the closing edge p→first against every edge
    /// except the first (i ≥ 1). For A,B,C and new D, edge C–D is tested against A–B, and D–A
    /// against B–C.
    /// </summary>
    private bool CanhMoiCatCanhCu(Vec2 p)
    {
        var pts = _dinhChon;
        int n = pts.Count;
        if (n < 3) return false;
        for (int i = 0; i + 1 < n; i++)
        {
            if (i <= n - 3 && PolygonSelection.SegmentsIntersect(pts[^1], p, pts[i], pts[i + 1])) return true;
            if (i >= 1 && PolygonSelection.SegmentsIntersect(p, pts[0], pts[i], pts[i + 1])) return true;
        }
        return false;
    }

    private void KetThucChonDinh(KieuChonDinh kieu, CommandContext ctx)
    {
        // The vertices are copied and the state cleared before selecting, so gathering ends even
        // when too few points were given.
        var dinh = _dinhChon.ToList();
        _kieuChonDinh = null;
        _dinhChon.Clear();
        bool hangRao = kieu == KieuChonDinh.HangRao;
        // The minimum is 2 points for a fence and 3 vertices for a polygon; otherwise nothing is
        // selected.
        if (dinh.Count < (hangRao ? 2 : 3))
        {
            ctx.Msg(hangRao ? "Hàng rào cần ít nhất 2 điểm khác nhau — 0 found." : "Đa giác cần ít nhất 3 đỉnh khác nhau — 0 found.");
            Changed?.Invoke(); return;
        }
        var mode = CheDoChon(ctx);
        int n = kieu switch
        {
            KieuChonDinh.HangRao => SelectionService.SelectByFence(ctx.Document, dinh, mode, ctx.Settings),
            KieuChonDinh.DaGiacBaoTron => SelectionService.SelectByLasso(ctx.Document, dinh, mode, true, ctx.Settings),
            _ => SelectionService.SelectByLasso(ctx.Document, dinh, mode, false, ctx.Settings)
        };
        BaoSoTimDuoc(n, ctx);
        Changed?.Invoke(); ctx.Redraw();
    }

    /// <summary>
    /// In remove mode all n found entities count as removed.
    /// </summary>
    private void BaoSoTimDuoc(int n, CommandContext ctx)
        => ctx.Msg(DangBoChon ? $"{n} found, {n} removed, {ctx.Document.SelectedEntities().Count()} total" : $"{n} found");

    /// <summary>Free-text / keyword input (typed command names, coordinates, selection keywords). Returns false if unrecognized.</summary>
    public bool SubmitText(string text, CommandContext ctx)
    {
        if (IsIdle) Active = null;   // leftover prompt but no command object: treat as idle

        if (Active == null)
            return TryStart(text, ctx);

        // A transparent command typed while another command waits.
        if (text.Length > 1 && text[0] == '\'' && _suspended == null && !Active.ExpectsFreeText)
        {
            // Only the word before the first space is tested; commands that take free text receive
            // apostrophe input as ordinary text.
            var ten = text[1..].TrimStart();
            int sp = ten.IndexOf(' ');
            if (sp >= 0) ten = ten[..sp];
            if (TransparentCommands.Contains(ten))
                return TryStart(text, ctx);
        }

        // Feet-inch entry is normalized only when the command takes numbers or has a rubber band.
        if (!Active.ExpectsFreeText && (Active.ExpectsNumericText || Active.RubberBandFrom.HasValue))
            text = FeetInchParser.NormalizeEntry(text);

        // The relative base is the rubber band start, else LastPoint. Numeric prompts get no
        // relative point.
        var diemGoc = Active.RubberBandFrom ?? LastPoint;
        Vec2? diemTuongDoi = Active.ExpectsNumericText ? null : Active.RubberBandFrom;
        var diemConTro = Active.RubberBandTo;
        bool coDiemGoc = Active.RubberBandFrom.HasValue;
        var ucs = ViewportUcs.Resolve(ctx.Document, ctx.Settings);

        // "width<height" for commands that size a box from their base point.
        if (Active.WantsWidthHeightDynamicInput && Active.RubberBandFrom is { } goc && text.Contains('<'))
        {
            // With base (10,10), cursor (4,15) and text "3<2", the width is 3 and the height 2.
            // Since the cursor lies left of and above the base, the corner is (7,12). An empty
            // side such as "<2" takes its size from the cursor offset, here width 6.
            var conTro = Active.RubberBandTo ?? goc;
            if (!TryParseWidthHeight(text, conTro - goc, out var rong, out var cao))
            {
                ctx.Msg($"{Active.Name}: cần hai số dương dạng \"rộng<cao\".");
                // Returns true after the message so the input counts as handled.
                return true;
            }
            int huongX = conTro.X >= goc.X ? 1 : -1;
            int huongY = conTro.Y >= goc.Y ? 1 : -1;
            var diemKhung = new Vec2(goc.X + huongX * rong, goc.Y + huongY * cao);
            ctx.Msg($"điểm {diemKhung.X:0.####},{diemKhung.Y:0.####}");
            SubmitPoint(diemKhung, ctx);
            return true;
        }

        // A parsed coordinate is submitted as a point, so it passes through osnap and the helper
        // modes like a click.
        if (!Active.ExpectsFreeText &&
            CoordinateParser.TryParse(text, diemGoc, diemTuongDoi, diemConTro, out var diemNhap, coDiemGoc, ucs.Origin, ucs.AngleDeg))
        {
            ctx.Msg($"điểm {diemNhap.X:0.####},{diemNhap.Y:0.####}");
            SubmitPoint(diemNhap, ctx);
            return true;
        }

        // While gathering, only U/UNDO is accepted; any other text gets a hint and is consumed.
        if (_suspended == null && _kieuChonDinh is { } kieu)
        {
            var lenh = text.Trim().ToUpperInvariant();
            if (lenh is "U" or "UNDO")
            {
                if (_dinhChon.Count == 0)
                {
                    ctx.Msg("Chưa có điểm nào để bỏ.");
                }
                else
                {
                    _dinhChon.RemoveAt(_dinhChon.Count - 1);
                    ctx.Msg($"Đã bỏ điểm vừa chỉ, còn {_dinhChon.Count}.");
                    Changed?.Invoke();
                    ctx.Redraw();
                }
                return true;
            }
            ctx.Msg(kieu == KieuChonDinh.HangRao
                ? "Chỉ một điểm hàng rào, Enter để xong, hoặc Esc để bỏ hàng rào."
                : "Chỉ một đỉnh đa giác, Enter để xong, hoặc Esc để bỏ đa giác.");
            return true;
        }

        if (DangOBuocChon())
        {
            var tu = text.Trim().ToUpperInvariant();
            // In remove mode, ALL removes everything selected.
            if (tu == "ALL")
            {
                if (DangBoChon)
                {
                    int daBo = ctx.Document.SelectedEntities().Count();
                    ctx.Document.ClearSelection();
                    ctx.Msg($"{daBo} found, {daBo} removed, 0 total");
                    ctx.Redraw();
                    return true;
                }
                int daChon = SelectAllCommand.ApplySelectAll(ctx);
                // The found count adds the difference between the two collections. With 10 against
                // 7 and 7 selected, it reports "10 found" and a note about 3.
                int ngoaiKhongGian = ctx.Document.MoiDoiTuongTrongTang.Count() - ctx.Document.ActiveEntities.Count();
                ctx.Msg($"{daChon + ngoaiKhongGian} found");
                if (ngoaiKhongGian > 0)
                    ctx.Msg($"{ngoaiKhongGian} không thuộc không gian hiện hành.");
                return true;
            }

            // Takes the last selectable entity in ActiveEntities, unless the command's own option
            // list offers L.
            if (tu is "L" or "LAST" && !LenhTuCoChuTat(tu))
            {
                var layers = ctx.Document.Layers.ToDictionary(l => l.Id);
                var cuoi = ctx.Document.ActiveEntities.LastOrDefault(e => SelectAllCommand.IsSelectable(e, layers));
                if (cuoi == null)
                {
                    ctx.Msg("0 found");
                    return true;
                }
                cuoi.IsSelected = !DangBoChon;
                BaoSoTimDuoc(1, ctx);
                ctx.Redraw();
                return true;
            }

            // Reapplies the ids saved by NhaTapChonCuaLenh, keeping only those still present and
            // selectable.
            if (tu is "P" or "PREVIOUS" && !LenhTuCoChuTat(tu))
            {
                var truoc = ctx.Document.PreviousSelectionIds;
                if (truoc.Count == 0)
                {
                    ctx.Msg($"{Active.Name}: chưa có tập chọn trước để dùng lại (P).");
                    return true;
                }
                var layers = ctx.Document.Layers.ToDictionary(l => l.Id);
                var ids = truoc.ToHashSet();
                int dem = 0;
                foreach (var e in ctx.Document.ActiveEntities)
                {
                    if (ids.Contains(e.Id) && SelectAllCommand.IsSelectable(e, layers))
                    {
                        e.IsSelected = !DangBoChon;
                        dem++;
                    }
                }
                BaoSoTimDuoc(dem, ctx);
                ctx.Redraw();
                return true;
            }

            // F/WP/CP/R/A apply only at a selection-set step and only when the command does not
            // list the same letters.
            if (DangOBuocChonTap() && !LenhTuCoChuTat(tu))
            {
                switch (tu)
                {
                    case "FENCE" or "F":
                        BatDauChonDinh(KieuChonDinh.HangRao, ctx);
                        return true;
                    case "WP" or "WPOLYGON":
                        BatDauChonDinh(KieuChonDinh.DaGiacBaoTron, ctx);
                        return true;
                    case "CP" or "CPOLYGON":
                        BatDauChonDinh(KieuChonDinh.DaGiacCatNgang, ctx);
                        return true;
                    case "REMOVE" or "R":
                        DangBoChon = true;
                        ctx.Msg(PromptBoChon);
                        Changed?.Invoke();
                        return true;
                    case "ADD" or "A":
                        DangBoChon = false;
                        ctx.Msg("Chọn đối tượng:");
                        Changed?.Invoke();
                        return true;
                }
            }
        }

        // Sets a one-shot override that the next SubmitPoint consumes.
        if (DangHoiMotDiem() && TuKhoaTruyBat(text) is { } osnap)
        {
            ctx.Settings.OsnapOverride = osnap;
            ctx.Msg($"của {text.Trim().ToLowerInvariant()}:");
            return true;
        }

        if (DangHoiTapChon())
        {
            var khung = text.Trim().ToUpperInvariant();
            // Starts an explicit rectangle and drops any implied corner.
            if (khung is "C" or "CROSSING" or "W" or "WINDOW" && !LenhTuCoChuTat(khung))
            {
                _kieuKhungEp = khung is "W" or "WINDOW";
                _gocKhungEp = null;
                _gocKhungNgam = null;
                ctx.Msg(PromptGocDauKhungEp(_kieuKhungEp.Value));
                Changed?.Invoke();
                return true;
            }
        }

        ActionRecorder.CaptureText(text, Active.Name, ctx);
        var tenLenh = Active.Name;
        // The message count and prompt are saved so the engine can tell whether the command
        // reacted to the text.
        int soTinTruoc = ctx.MessageCount;
        var promptTruoc = Active.Prompt;
        bool nhanTuDo = Active.ExpectsFreeText;
        var ketQua = Active.OnText(text, ctx);
        // Text the command silently ignored at this step is reported instead of passing unnoticed.
        bool khongNhan = ketQua == CommandResult.Continue && !nhanTuDo && Active != null
            && !string.IsNullOrWhiteSpace(text) && ctx.MessageCount == soTinTruoc
            && string.Equals(Active.Prompt, promptTruoc, StringComparison.Ordinal);
        if (khongNhan)
            ctx.Msg($"{tenLenh}: không nhận \"{text.Trim()}\" ở bước này — chỉ một điểm, hoặc Esc để huỷ.");
        HandleResult(ketQua, ctx);
        return !khongNhan;
    }

    /// <summary>
    /// An unparsable side becomes NaN and fails the positive test, as does a zero or negative size.
    /// </summary>
    private static bool TryParseWidthHeight(string text, Vec2 dinhTuConTro, out double width, out double height)
    {
        width = height = 0;
        int lt = text.IndexOf('<');
        if (lt < 0) return false;
        var phanRong = text[..lt];
        var phanCao = text[(lt + 1)..];
        // An empty side takes its size from the cursor.
        width = phanRong.Length > 0 ? (NumberInput.TryParse(phanRong, out var w) ? w : double.NaN) : Math.Abs(dinhTuConTro.X);
        height = phanCao.Length > 0 ? (NumberInput.TryParse(phanCao, out var h) ? h : double.NaN) : Math.Abs(dinhTuConTro.Y);
        return width > 0 && height > 0;
    }

    /// <summary>
    /// With no command, Enter repeats the last one. It finishes vertex gathering. With a rectangle
    /// corner pending, including a rubber band start reported by GocKhungChonNgam, it cancels the
    /// command through HuyLenh. Otherwise it goes to OnEnter.
    /// </summary>
    public void SubmitEnter(CommandContext ctx)
    {
        if (Active == null)
        {
            RepeatLast(ctx);
            return;
        }
        ActionRecorder.CaptureEnter(Active.Name, ctx);
        if (_suspended == null && _kieuChonDinh is { } kieu)
        {
            KetThucChonDinh(kieu, ctx);
            return;
        }
        if (_suspended == null && (GocKhungChonNgam.HasValue || _gocKhungEp.HasValue))
        {
            HuyLenh(ctx);
            return;
        }
        var result = Active.OnEnter(ctx);
        HandleResult(result, ctx);
    }

    public void Cancel(CommandContext ctx)
    {
        // Esc while gathering fence/polygon points drops only the gathering.
        if (Active != null && _suspended == null && _kieuChonDinh is { } kieu)
        {
            _kieuChonDinh = null;
            _dinhChon.Clear();
            ctx.Msg(kieu == KieuChonDinh.HangRao ? "*Bỏ hàng rào*" : "*Bỏ đa giác*");
            Changed?.Invoke();
            ctx.Redraw();
            return;
        }
        HuyLenh(ctx);
    }

    /// <summary>
    /// With no active command it only resumes a suspended one. Otherwise it cancels the active
    /// command and then either resumes the suspended outer command or clears MULTIPLE mode and
    /// reports the cancel.
    /// </summary>
    private void HuyLenh(CommandContext ctx)
    {
        ctx.Settings.OsnapOverride = null;
        if (Active == null)
        {
            if (_suspended != null)
            {
                var ten = _suspendedName;
                Active = _suspended;
                _suspended = null;
                _suspendedName = null;
                ctx.Msg($"*Resume {ten}*");
                Changed?.Invoke();
                ctx.Redraw();
            }
            return;
        }

        XoaTrangThaiChonTam();
        // Read before OnCancel; a transparent inner command never releases the selection here.
        bool nhaTapChon = _suspended == null && Active is { NhaTapChonSauKhiXong: true };
        Active.OnCancel(ctx);
        Active = null;
        if (nhaTapChon) NhaTapChonCuaLenh(ctx);

        if (_suspended != null)
        {
            Active = _suspended;
            var ten = _suspendedName;
            _suspended = null;
            _suspendedName = null;
            ctx.Msg($"*Hủy transparent — resume {ten}*");
            Changed?.Invoke();
            ctx.Redraw();
            return;
        }

        // MULTIPLE mode ends only when a top-level command is cancelled.
        ClearMultipleMode(ctx);
        ctx.Msg("*Hủy*");
        Changed?.Invoke();
        ctx.Redraw();
    }

    /// <summary>
    /// Only a non-empty selection replaces the saved previous set, so P reuses the last non-empty
    /// one; the selection is then cleared.
    /// </summary>
    private static void NhaTapChonCuaLenh(CommandContext ctx)
    {
        var ids = ctx.Document.SelectedEntities().Select(e => e.Id).ToList();
        if (ids.Count > 0)
            ctx.Document.PreviousSelectionIds = ids;
        ctx.Document.ClearSelection();
    }

    private void HandleResult(CommandResult result, CommandContext ctx)
    {
        // Continue and Chained keep the command and only refresh.
        if (result == CommandResult.Continue || result == CommandResult.Chained)
        {
            Changed?.Invoke();
            ctx.Redraw();
            return;
        }

        if (result == CommandResult.Cancelled)
        {
            ctx.Msg("*Hủy*");
            // A transparent inner command leaves the helper fields alone, so the resumed outer
            // command keeps its pending state.
            if (_suspended == null)
            {
                XoaTrangThaiChonTam();
                if (Active is { NhaTapChonSauKhiXong: true })
                    NhaTapChonCuaLenh(ctx);
            }
            Active = null;
            if (_suspended != null)
            {
                Active = _suspended;
                var ten = _suspendedName;
                _suspended = null;
                _suspendedName = null;
                ctx.Msg($"*Resume {ten}*");
                Changed?.Invoke();
                ctx.Redraw();
                return;
            }
            ClearMultipleMode(ctx);
            Changed?.Invoke();
            ctx.Redraw();
            return;
        }

        // Runs after every finishing result, before the command is dropped.
        DimAssociation.Refresh(ctx.Document);
        var tenLenh = Active?.Name;
        // A transparent CAL hands its result to the resumed command as typed text.
        var ketQuaCal = _suspended != null && Active is CalCommand cal ? cal.KetQuaChoLenhBiTreo : null;
        if (_suspended == null)
            XoaTrangThaiChonTam();
        if (Active is { NhaTapChonSauKhiXong: true })
            NhaTapChonCuaLenh(ctx);
        Active = null;

        if (_suspended != null)
        {
            Active = _suspended;
            var ten = _suspendedName;
            _suspended = null;
            _suspendedName = null;
            ctx.Msg($"*Resume {ten}*");
            Changed?.Invoke();
            ctx.Redraw();
            if (ketQuaCal != null)
                SubmitText(ketQuaCal, ctx);
            return;
        }

        // Compared with the finished command's Name, so repetition needs MultipleCommandName to
        // equal that Name rather than an alias.
        if (!string.IsNullOrEmpty(MultipleCommandName) && tenLenh != null &&
            string.Equals(tenLenh, MultipleCommandName, StringComparison.OrdinalIgnoreCase))
        {
            Changed?.Invoke();
            ctx.Redraw();
            TryStartChained(MultipleCommandName, ctx);
            return;
        }

        Changed?.Invoke();
        ctx.Redraw();
    }
}

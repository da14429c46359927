/*
 * Runs the LINETYPE command as a small state machine. Start prints the current linetype and asks
 * for an option, then OnText and OnEnter move through the private phase, and each phase sets
 * Prompt and ExpectsFreeText for the next input. The option step branches to a wildcard listing,
 * to loading named definitions from a file or the built-in catalog, to setting the current
 * linetype, or to a create flow that stores a parsed dash pattern in the document's library. Names
 * and descriptions gathered in earlier steps stay in fields until the final step uses them. The
 * public static helpers set or list the current linetype, assign a linetype to entities with undo,
 * and stamp new entities with the current linetype and scale.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;
using System.Text.RegularExpressions;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Quản lý kiểu nét (LINETYPE): tạo, nạp, đặt kiểu nét hiện hành / đối tượng.
/// Bám lệnh Linetype của AutoCAD.
/// </summary>
public sealed class LinetypeCommand : CadCommandBase
{
    /// <summary>
    /// Steps of the prompt sequence; OnText and OnEnter both switch on the current value to decide
    /// what the next input means.
    /// </summary>
    private enum Phase
    {
        Option,
        LoadNames,
        LoadFile,
        SetName,
        ListPattern,
        CreateName,
        CreateOverwrite,
        CreateDesc,
        CreatePattern,
    }

    private Phase _phase;
    /// <summary>
    /// Names entered at the LoadNames step. They stay here until NapTheoTen runs at LoadFile, which
    /// then resets the list to empty.
    /// </summary>
    private List<string> _tenCanNap = new();
    /// <summary>
    /// Name typed at CreateName; it is reused in the overwrite prompt and becomes the library key
    /// once a valid pattern arrives.
    /// </summary>
    private string _tenTao = "";
    private string _moTaTao = "";

    public override string Name => "LINETYPE";

    public override void Start(CommandContext ctx)
    {
        // Clears leftovers from an earlier, unfinished run of the command so they cannot leak into
        // this one.
        _tenCanNap = new List<string>();
        _tenTao = _moTaTao = "";
        EchoCurrent(ctx);
        PromptOption();
    }

    private void PromptOption()
    {
        _phase = Phase.Option;
        // The option step takes keywords, so free text is off here; every step that wants a name,
        // file or pattern turns it back on.
        ExpectsFreeText = false;
        Prompt = "Nhập tuỳ chọn [?/C=tạo/L=nạp/S=đặt hiện hành]:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, and blank or whitespace-only input is routed to OnEnter, so every
        // phase's Enter default applies.
        string chuoi = (text ?? "").Trim();
        if (chuoi.Length == 0)
            return OnEnter(ctx);

        // The upper-cased copy is used only for keyword checks; chuoi keeps the user's casing for
        // names, files and patterns.
        string hoa = chuoi.ToUpperInvariant();
        LinetypeLibrary thuVien = ctx.Document.Linetypes;
        // Defaults are ensured before any phase runs, so the Contains checks below also see the
        // default entries.
        thuVien.EnsureDefaults();

        switch (_phase)
        {
            case Phase.Option:
                if (hoa == "?")
                {
                    _phase = Phase.ListPattern;
                    ExpectsFreeText = true;
                    Prompt = "Kiểu nét cần liệt kê <*>:";
                    return CommandResult.Continue;
                }
                if (hoa is "L" or "LOAD")
                {
                    _phase = Phase.LoadNames;
                    ExpectsFreeText = true;
                    Prompt = "Tên kiểu nét cần nạp (nhiều tên cách nhau dấu phẩy):";
                    return CommandResult.Continue;
                }
                if (hoa is "S" or "SET")
                {
                    _phase = Phase.SetName;
                    ExpectsFreeText = true;
                    Prompt = "Kiểu nét hiện hành mới hoặc ? <" + ctx.Settings.CeLtype + ">:";
                    return CommandResult.Continue;
                }
                if (hoa is "C" or "CREATE")
                {
                    _phase = Phase.CreateName;
                    ExpectsFreeText = true;
                    Prompt = "Tên kiểu nét cần tạo:";
                    return CommandResult.Continue;
                }
                // Shortcut: an existing linetype name typed at the option prompt goes to
                // SetByName, which also assigns it to the selection and returns Completed, ending
                // the command.
                if (thuVien.Contains(chuoi))
                    return SetByName(chuoi, ctx);
                ctx.Msg("LINETYPE: chỉ nhận ? / C / L / S (hoặc tên kiểu nét đã có).");
                return CommandResult.Continue;

            case Phase.ListPattern:
                ListMatching(ctx, chuoi);
                PromptOption();
                return CommandResult.Continue;

            case Phase.LoadNames:
                // For example "DASHED, ,CENTER " gives ["DASHED","CENTER"]; if no names remain,
                // the phase stays LoadNames and asks again.
                _tenCanNap = chuoi.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                if (_tenCanNap.Count == 0)
                {
                    ctx.Msg("LINETYPE: cần ít nhất một tên.");
                    return CommandResult.Continue;
                }
                _phase = Phase.LoadFile;
                ExpectsFreeText = true;
                Prompt = "Tệp định nghĩa kiểu nét <kho dựng sẵn>:";
                return CommandResult.Continue;

            case Phase.LoadFile:
                NapTheoTen(ctx, chuoi);
                PromptOption();
                return CommandResult.Continue;

            case Phase.SetName:
                // "?" lists every linetype but stays in SetName, so the user can type a name
                // afterwards.
                if (hoa == "?")
                {
                    ListMatching(ctx, "*");
                    return CommandResult.Continue;
                }
                // If the name is unknown, the phase stays SetName so the user can retry.
                if (!DatHienHanh(ctx, chuoi))
                    return CommandResult.Continue;
                PromptOption();
                return CommandResult.Continue;

            case Phase.CreateName:
                _tenTao = chuoi;
                // A name already in the library detours through a Y/N overwrite question; a new
                // name goes straight to the description step, keeping free text on.
                if (thuVien.Contains(_tenTao))
                {
                    _phase = Phase.CreateOverwrite;
                    ExpectsFreeText = false;
                    Prompt = "Kiểu nét '" + _tenTao + "' đã có — ghi đè? [Y/N] <N>:";
                    return CommandResult.Continue;
                }
                _phase = Phase.CreateDesc;
                Prompt = "Mô tả kiểu nét:";
                return CommandResult.Continue;

            case Phase.CreateOverwrite:
                if (hoa is "Y" or "YES")
                {
                    _phase = Phase.CreateDesc;
                    ExpectsFreeText = true;
                    Prompt = "Mô tả kiểu nét:";
                    return CommandResult.Continue;
                }
                if (hoa is "N" or "NO")
                {
                    // N does not cancel; it returns to asking for a different name.
                    _phase = Phase.CreateName;
                    ExpectsFreeText = true;
                    Prompt = "Tên kiểu nét cần tạo:";
                    return CommandResult.Continue;
                }
                ctx.Msg("LINETYPE: trả lời Y (ghi đè) hoặc N.");
                return CommandResult.Continue;

            case Phase.CreateDesc:
                _moTaTao = chuoi;
                _phase = Phase.CreatePattern;
                Prompt = "Mẫu vạch (A, rồi vạch dương / khe âm / chấm 0, ví dụ A,10,-5):";
                return CommandResult.Continue;

            case Phase.CreatePattern:
                // On a bad pattern the phase stays CreatePattern, so the name and description
                // already entered are kept.
                if (!LinetypeCatalog.TryParsePattern(chuoi, out var mau))
                {
                    ctx.Msg("LINETYPE: mẫu phải bắt đầu bằng A, rồi các số cách nhau dấu phẩy — ví dụ A,10,-5.");
                    return CommandResult.Continue;
                }
                // The indexer replaces any entry with the same key, which is how a confirmed
                // overwrite takes effect; the new linetype is not made current.
                thuVien.Types[_tenTao] = new LinetypeDefinition { Name = _tenTao, Description = _moTaTao, Pattern = mau };
                ctx.Msg("Đã tạo kiểu nét \"" + _tenTao + "\".");
                ctx.Redraw();
                PromptOption();
                return CommandResult.Continue;
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter meanings: Option ends the command, LoadFile means use the built-in catalog,
        // ListPattern lists everything, SetName keeps the current value, CreateOverwrite acts as
        // the default N, and CreateDesc leaves the description empty.
        switch (_phase)
        {
            case Phase.Option:
                return CommandResult.Completed;
            case Phase.LoadFile:
                NapTheoTen(ctx, "");
                PromptOption();
                return CommandResult.Continue;
            case Phase.ListPattern:
                ListMatching(ctx, "*");
                PromptOption();
                return CommandResult.Continue;
            case Phase.SetName:
                PromptOption();
                return CommandResult.Continue;
            case Phase.CreateOverwrite:
                _phase = Phase.CreateName;
                ExpectsFreeText = true;
                Prompt = "Tên kiểu nét cần tạo:";
                return CommandResult.Continue;
            case Phase.CreateDesc:
                _moTaTao = "";
                _phase = Phase.CreatePattern;
                Prompt = "Mẫu vạch (A, rồi vạch dương / khe âm / chấm 0, ví dụ A,10,-5):";
                return CommandResult.Continue;
            // Reached by LoadNames, CreateName and CreatePattern, which have no default answer and
            // keep their phase.
            default:
                ctx.Msg("LINETYPE: bước này cần một câu trả lời.");
                return CommandResult.Continue;
        }
    }

    // ── Thực thi ────────────────────────────────────────────────────────────
    private void NapTheoTen(CommandContext ctx, string tep)
    {
        // Each queued name is read from file tep when it is non-blank, otherwise from
        // LinetypeCatalog. A name already in the library is skipped unless LaChoGiuTen returns
        // true for it, in which case it is replaced. A failure for one name is reported and the
        // loop moves on.
        LinetypeLibrary thuVien = ctx.Document.Linetypes;
        string tepChuan = tep.Trim();
        foreach (string ten in _tenCanNap)
        {
            if (thuVien.Contains(ten) && !thuVien.LaChoGiuTen(ten))
            {
                ctx.Msg($"Kiểu nét \"{ten}\" đã có sẵn.");
                continue;
            }
            LinetypeDefinition dinhNghia;
            if (tepChuan.Length > 0)
            {
                if (!LinetypeCatalog.TryReadFile(tepChuan, ten, out dinhNghia))
                {
                    ctx.Msg($"LINETYPE: không tìm thấy kiểu nét \"{ten}\" trong tệp '{tepChuan}'.");
                    continue;
                }
            }
            else if (!LinetypeCatalog.TryGet(ten, out dinhNghia))
            {
                ctx.Msg(
                    $"LINETYPE: không có kiểu nét \"{ten}\" trong kho dựng sẵn ({string.Join(", ", LinetypeCatalog.Names)})."
                );
                continue;
            }
            // The new entry is keyed by dinhNghia.Name rather than ten, so the old key is removed
            // first instead of relying on the indexer to overwrite it.
            if (thuVien.Contains(ten))
                thuVien.Types.Remove(ten);
            thuVien.Types[dinhNghia.Name] = dinhNghia;
            ctx.Msg("Đã nạp kiểu nét \"" + dinhNghia.Name + "\".");
        }
        // The queue is emptied after every run, so a later LoadFile step cannot reload stale
        // names.
        _tenCanNap = new List<string>();
        ctx.Redraw();
    }

    private static bool DatHienHanh(CommandContext ctx, string input)
    {
        LinetypeLibrary thuVien = ctx.Document.Linetypes;
        // CelTypeCommand.TrySetName is tried first. If it fails, the built-in catalog is the
        // fallback, and its definition is added to the library before it becomes current. The
        // method returns false only when neither source knows the name.
        if (!CelTypeCommand.TrySetName(input, ctx, out string ten))
        {
            if (!LinetypeCatalog.TryGet(input, out LinetypeDefinition dinhNghia))
            {
                ctx.Msg("LINETYPE: không có kiểu nét '" + input + "' — nạp bằng L hoặc tạo bằng C trước.");
                return false;
            }
            thuVien.Types[dinhNghia.Name] = dinhNghia;
            ten = dinhNghia.Name;
            ctx.Msg("Đã nạp kiểu nét \"" + dinhNghia.Name + "\".");
        }
        ctx.Settings.CeLtype = ten;
        // BYLAYER and BYBLOCK are stored in CeLtype only; the library's own current entry is
        // changed only for real linetype names.
        if (!ten.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase) && !ten.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
            thuVien.SetCurrent(ten);
        ctx.Msg("Kiểu nét hiện hành: \"" + ten + "\"");
        ctx.Redraw();
        return true;
    }

    private static void ListMatching(CommandContext ctx, string mau)
    {
        LinetypeLibrary thuVien = ctx.Document.Linetypes;
        string trongMau = (mau ?? "").Trim();
        if (trongMau.Length == 0)
            trongMau = "*";
        // Turns a wildcard into an anchored, case-insensitive regex by escaping it, then restoring
        // escaped * as .* and ? as a single dot. For example "DASH*" becomes ^DASH.*$ and matches
        // "dashdot", while "?" matches only one-character names.
        var regex = new Regex(
            "^" + Regex.Escape(trongMau).Replace("\\*", ".*").Replace("\\?", ".") + "$",
            RegexOptions.IgnoreCase
        );
        var khop = thuVien.Names().Where(n => regex.IsMatch(n)).ToList();
        ctx.Msg($"Kiểu nét khớp \"{trongMau}\" ({khop.Count}):");
        foreach (string n in khop)
        {
            LinetypeDefinition def = thuVien.Types[n];
            string dong = string.IsNullOrEmpty(def.Description) ? "" : "  " + def.Description;
            // The star marker here compares against Settings.CeLtype, whereas List compares
            // against the library's CurrentLinetypeName.
            string hien = string.Equals(n, ctx.Settings.CeLtype, StringComparison.OrdinalIgnoreCase) ? " *" : "";
            ctx.Msg("  " + n + dong + hien);
        }
    }

    /// <summary>In kiểu nét hiện hành.</summary>
    public static void EchoCurrent(CommandContext ctx)
    {
        ctx.Document.Linetypes.EnsureDefaults();
        ctx.Msg("Kiểu nét hiện hành: \"" + ctx.Settings.CeLtype + "\"");
    }

    /// <summary>Đặt kiểu nét hiện hành theo tên và gán cho các đối tượng đang chọn.</summary>
    public static CommandResult SetByName(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("LINETYPE: cần tên linetype.");
            return CommandResult.Continue;
        }

        LinetypeLibrary library = ctx.Document.Linetypes;
        library.EnsureDefaults();

        // An unknown name is reported and Completed is returned, so the command ends without
        // changing anything.
        if (!library.SetCurrent(name))
        {
            ctx.Msg("LINETYPE: không có linetype '" + name + "'. Gõ ? để xem danh sách.");
            return CommandResult.Completed;
        }

        // CeLtype takes the library's effective current name rather than the typed text, so the
        // stored value follows the library's form of the name.
        ctx.Settings.CeLtype = library.GetEffectiveCurrentName();
        List<Entity> selected = ctx.Document.SelectedEntities().ToList();
        // Entities are assigned only when something is selected; that path also pushes an undo
        // step.
        if (selected.Count > 0)
            AssignToEntities(ctx, selected, library.GetEffectiveCurrentName());

        ctx.Msg("LINETYPE current: " + library.GetEffectiveCurrentName());
        return CommandResult.Completed;
    }

    /// <summary>Liệt kê kiểu nét.</summary>
    public static CommandResult List(CommandContext ctx)
    {
        LinetypeLibrary library = ctx.Document.Linetypes;
        library.EnsureDefaults();
        List<string> names = library.Names().ToList();
        ctx.Msg($"Linetypes ({names.Count}):");
        foreach (string name in names)
        {
            string mark = string.Equals(name, library.CurrentLinetypeName, StringComparison.OrdinalIgnoreCase)
                ? " *"
                : "";
            ctx.Msg("  " + name + mark);
        }

        // The legend line appears only when the library has a current name.
        if (!string.IsNullOrEmpty(library.CurrentLinetypeName))
            ctx.Msg("  (* = current: " + library.CurrentLinetypeName + ")");
        return CommandResult.Completed;
    }

    /// <summary>Gán linetype + LTSCALE từ CeLtype/CeLtScale (dùng khi tạo đối tượng).</summary>
    public static void ApplyCurrentLinetype(Entity entity, CommandContext ctx)
    {
        // A non-positive CeLtScale falls back to 1.0, so 0 gives 1.0 while 2.5 is kept as is.
        entity.LinetypeScale = ctx.Settings.CeLtScale > 0 ? ctx.Settings.CeLtScale : 1.0;

        // Dimensions use a non-blank DimltypePath ahead of CeLtype, and return before the general
        // rule below.
        if (entity is CadDimension && !string.IsNullOrWhiteSpace(ctx.Settings.DimltypePath))
        {
            entity.LinetypeName = ctx.Settings.DimltypePath.Trim();
            return;
        }

        string current = (ctx.Settings.CeLtype ?? "").Trim();
        // Empty or BYLAYER is stored as "ByLayer" and BYBLOCK as "BYBLOCK"; any other value is
        // copied as typed, with no library check.
        if (current.Length == 0 || current.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
            entity.LinetypeName = "ByLayer";
        else if (current.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
            entity.LinetypeName = "BYBLOCK";
        else
            entity.LinetypeName = current;
    }

    public static CommandResult AssignToEntities(
        CommandContext ctx,
        IReadOnlyList<Entity> entities,
        string linetypeName
    )
    {
        LinetypeLibrary library = ctx.Document.Linetypes;
        library.EnsureDefaults();
        // An unknown name changes no entity and pushes no undo step.
        if (!library.Contains(linetypeName))
        {
            ctx.Msg("LINETYPE: không có linetype '" + linetypeName + "'.");
            return CommandResult.Continue;
        }

        // Each entity's previous name is captured before the overwrite, so undo restores
        // per-entity values even when they differed.
        List<(Entity Entity, string Before)> before = entities.Select(e => (e, e.LinetypeName)).ToList();
        foreach (Entity entity in entities)
            entity.LinetypeName = linetypeName;

        // The change is already applied before this step is pushed; the redo action reapplies the
        // same name to the same entities list.
        ctx.Undo.Push(new LambdaUndo(
            "LINETYPE",
            () =>
            {
                foreach ((Entity e, string b) in before)
                    e.LinetypeName = b;
                ctx.Redraw();
            },
            () =>
            {
                foreach (Entity entity in entities)
                    entity.LinetypeName = linetypeName;
                ctx.Redraw();
            }
        ));
        // The count covers every entity passed in, including those that already had this linetype.
        ctx.Msg($"LINETYPE: {entities.Count} đối tượng → '{linetypeName}'.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

/*
 * Runs the -LAYER command-line dialogue as a state machine: each typed line goes to the handler
 * for the current Step. Each handler either re-prompts by returning Continue without moving on, or
 * stores a pending value and moves to the next question through Ask, or applies the change and
 * returns to the option prompt through BackToOptions. Two-stage options (color, linetype,
 * lineweight, plot, transparency, material, description, state rename) keep their first answer in
 * instance fields until the second answer names the target layers. Property edits are recorded for
 * undo either with their own LambdaUndo, or through ChupLop snapshots compared in GhiHoanTacLop.
 * On/off, freeze and lock changes go through the shared layer visibility and lock helpers instead.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.ScriptCad;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// -LAYER — hội thoại dòng lệnh tạo, đặt hiện hành và điều khiển layer.
/// Set tái dùng CLayerCommand.TrySetLayerName.
/// </summary>
public sealed class MinusLayerCommand : CadCommandBase
{
    // Ký tự không dùng được trong tên — chặn cả ?
    private const string ForbiddenNameChars = "<>/\\\":;?*|=`";
    /// <summary>
    /// Shown again after every completed or skipped option, since BackToOptions and Start both
    /// reset Prompt to this text.
    /// </summary>
    private const string OptionPrompt =
        "Nhập tùy chọn [?/Make/Set/New/Rename/ON/OFF/Color/Ltype/LWeight/TRansparency/MATerial/Plot/Freeze/Thaw/LOck/Unlock/stAte/Description] <Enter để thoát>:";

    /// <summary>
    /// Visibility, freeze and lock operations share one code path in ApplyChange. Unlock is the
    /// fall-through case in every switch over this enum.
    /// </summary>
    private enum Change { On, Off, Freeze, Thaw, Lock, Unlock }
    /// <summary>
    /// The dialogue position. OnText dispatches on this value. PlotLayers has no explicit arm there
    /// and is handled by the switch's default branch.
    /// </summary>
    private enum Step
    {
        Option, New, Make, Set, ColorValue, ColorNames, On, Off, XacNhanTatHienHanh,
        Freeze, Thaw, Lock, Unlock, RenameOld, RenameNew,
        LinetypeName, LinetypeLayers, LineweightValue, LineweightLayers,
        PlotPref, PlotLayers, TrongSuotGiaTri, TrongSuotLayers,
        VatLieu, MoTaNoiDung, MoTaLayers,
        TrangThaiTuyChon, TrangThaiLuu, TrangThaiKhoiPhuc,
        TrangThaiXoa, TrangThaiDoiTenCu, TrangThaiDoiTenMoi, MauLietKe,
    }

    /// <summary>
    /// Current question. Only Ask, HoiTatHienHanh, BackToOptions, Start and OnCancel write it.
    /// </summary>
    private Step _step = Step.Option;

    // State tạm giữa các bước hỏi (giá trị nhập theo layer đang áp dụng).
    private int _pendingColor = 7;
    /// <summary>
    /// The old layer name exactly as typed at the RenameOld step. DoiTen looks it up again, so the
    /// layer is re-resolved rather than held by reference.
    /// </summary>
    private string _tenCu = "";
    private string _kieuNet = "";
    private double _beDay;
    private bool _choIn = true;
    private double _trongSuot;
    private string _moTa = "";
    // Đổi tên trạng thái: lưu tên cũ đã trim, giống cách -LAYER giữ _tenCu.
    private string _ttTenCu = "";
    /// <summary>
    /// The current layer that was held back from an OFF batch and is waiting for the Y/N answer. It
    /// is cleared as soon as the answer is read.
    /// </summary>
    private Layer? _lopHienHanhChoTat;

    /// <summary>
    /// Upper bound for layer and material names. ReadColor also uses it as the top of the ACI color
    /// range, since both limits are 255.
    /// </summary>
    public const int MaxNameLength = 255;

    public override string Name => "-LAYER";

    /// <summary>
    /// Only the step is reset here. The pending value fields are written by each first-stage
    /// handler before the matching second stage reads them.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _step = Step.Option;
        Prompt = OptionPrompt;
        ctx.Msg("-LAYER — layer hiện hành: " + CLayerCommand.GetCurrentLayerName(ctx.Document));
    }

    /// <summary>
    /// An empty line means different things depending on where the dialogue is: it finishes the
    /// command, answers a default, or abandons the current option.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // At the confirmation prompt, Enter answers with the default N, so the current layer stays
        // on.
        if (_step == Step.XacNhanTatHienHanh)
            return XacNhanTatHienHanh("N", ctx);   // Enter trả lời Mặc định N — giữ layer hiện hành bật
        // Enter at the "?" pattern prompt lists every layer, the same as typing *.
        if (_step == Step.MauLietKe)
        {
            ListLayers(ctx, "*");   // Enter không gõ tên lớp cần liệt kê = liệt kê tất cả
            return BackToOptions();
        }
        // Only an empty line at the top-level option prompt ends the command. Anywhere else it
        // drops back to the options.
        if (_step == Step.Option) return CommandResult.Completed;
        ctx.Msg("-LAYER: bỏ qua tùy chọn.");
        return BackToOptions();
    }

    /// <summary>
    /// Input is trimmed before dispatch, even at free-text steps. Whitespace-only input is
    /// therefore treated exactly like pressing Enter.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (input.Length == 0)
            return OnEnter(ctx);

        // Each arm hands the trimmed input to the handler for the pending question. The default
        // arm serves Step.PlotLayers, the second stage of the Plot option.
        return _step switch
        {
            Step.Option => HandleOption(input, ctx),
            Step.New => CreateLayers(input, ctx),
            Step.Make => MakeCurrent(input, ctx),
            Step.Set => SetCurrent(input, ctx),
            Step.ColorValue => ReadColor(input, ctx),
            Step.ColorNames => ApplyColor(input, ctx),
            Step.On => ApplyChange(input, ctx, Change.On),
            Step.Off => ApplyChange(input, ctx, Change.Off),
            Step.XacNhanTatHienHanh => XacNhanTatHienHanh(input, ctx),
            Step.Freeze => ApplyChange(input, ctx, Change.Freeze),
            Step.Thaw => ApplyChange(input, ctx, Change.Thaw),
            Step.Lock => ApplyChange(input, ctx, Change.Lock),
            Step.Unlock => ApplyChange(input, ctx, Change.Unlock),
            Step.RenameOld => NhanTenCu(input, ctx),
            Step.RenameNew => DoiTen(input, ctx),
            Step.LinetypeName => NhanKieuNet(input, ctx),
            Step.LinetypeLayers => ApDungKieuNet(input, ctx),
            Step.LineweightValue => NhanBeDay(input, ctx),
            Step.LineweightLayers => ApDungBeDay(input, ctx),
            Step.PlotPref => NhanChoIn(input, ctx),
            Step.TrongSuotGiaTri => NhanTrongSuot(input, ctx),
            Step.TrongSuotLayers => ApDungTrongSuot(input, ctx),
            Step.VatLieu => DatVatLieu(input, ctx),
            Step.MoTaNoiDung => NhanMoTa(input, ctx),
            Step.MoTaLayers => ApDungMoTa(input, ctx),
            Step.TrangThaiTuyChon => TrangThaiChon(input, ctx),
            Step.TrangThaiLuu => TrangThaiLuuTen(input, ctx),
            Step.TrangThaiKhoiPhuc => TrangThaiKhoiPhucTen(input, ctx),
            Step.TrangThaiXoa => TrangThaiXoaTen(input, ctx),
            Step.TrangThaiDoiTenCu => TrangThaiNhanTenCu(input, ctx),
            Step.TrangThaiDoiTenMoi => TrangThaiDoiTen(input, ctx),
            Step.MauLietKe => LietKeTheoMau(input, ctx),
            _ => ApDungChoIn(input, ctx),
        };
    }

    /// <summary>
    /// Only the step is reset. Values from a half-finished two-stage option are overwritten the
    /// next time that option's first stage runs.
    /// </summary>
    public override void OnCancel(CommandContext ctx)
    {
        _step = Step.Option;
        ctx.Msg("-LAYER: đã hủy.");
        base.OnCancel(ctx);
    }

    // ------------------------------------------------------------------
    // Bảng liệt kê
    // ------------------------------------------------------------------

    public static void ListLayers(CommandContext ctx, string mau = "*")
    {
        // A null or blank pattern becomes "*". A pattern with surrounding spaces is trimmed before
        // matching.
        var doc = ctx.Document;
        var lop = string.IsNullOrWhiteSpace(mau) ? "*" : mau.Trim();
        // Filters with MauTen.Khop against each layer's Name. The list keeps document order.
        var layers = doc.Layers.Where(l => MauTen.Khop(lop, l.Name)).ToList();
        // The header shows only the total when the pattern is exactly "*". Otherwise it shows
        // matched/total, for example "3/12 layer khớp".
        ctx.Msg(lop == "*"
            ? $"-LAYER — {doc.Layers.Count} layer:"
            : $"-LAYER — {layers.Count}/{doc.Layers.Count} layer khớp \"{lop}\":");
        foreach (var layer in layers)
        {
            // Dấu * đánh layer hiện hành.
            var current = layer.Id == doc.CurrentLayerId ? "*" : " ";
            // Zero or negative lineweights print as the default label. Others print with up to two
            // decimals and an invariant-culture dot, for example 0.25 → "0.25 mm".
            var lineweight = layer.LineweightMm > 0
                ? layer.LineweightMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm"
                : "mặc định";
            ctx.Msg(
                $"  {current} {layer.Name}: " +
                $"{(layer.IsOn ? "bật" : "tắt")}, " +
                $"{(layer.IsFrozen ? "đóng băng" : "không đóng băng")}, " +
                $"{(layer.IsLocked ? "khoá" : "không khoá")}, " +
                $"màu {AciColor.Describe(layer.ColorIndex)}, " +
                $"kiểu nét {layer.Linetype}, bề dày {lineweight}");
        }
    }

    // ------------------------------------------------------------------
    // Tách danh sách tên / kiểm tra tên
    // ------------------------------------------------------------------

    public static string[] SplitNames(string input)
        => (input ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// A name is valid when it has 1 to 255 characters and none of ForbiddenNameChars. For example
    /// "Wall-A" passes, while "A|B" and a 256-character name fail.
    /// </summary>
    public static bool IsValidName(string name)
        => name.Length is > 0 and <= MaxNameLength
           && !name.Any(c => ForbiddenNameChars.Contains(c));

    // ------------------------------------------------------------------
    // Các bước hỏi
    // ------------------------------------------------------------------

    private CommandResult HandleOption(string input, CommandContext ctx)
    {
        // Matching is case-insensitive through ToUpperInvariant. Abbreviations are fixed strings,
        // not prefixes, so "FRE" is rejected while "F" and "FREEZE" are accepted.
        switch (input.ToUpperInvariant())
        {
            case "?":
                return Ask(Step.MauLietKe, "Tên lớp cần liệt kê <*>:");
            // "N" means New here. Inside the State sub-menu, "N" means rename instead.
            case "NEW" or "N":
                return Ask(Step.New, "Tên layer mới (nhiều tên cách nhau bằng dấu phẩy):");
            case "MAKE" or "M":
                return Ask(Step.Make, "Tên layer cần tạo và đặt làm hiện hành:");
            case "SET" or "S":
                return Ask(Step.Set, "Tên layer đặt làm hiện hành:");
            case "COLOR" or "COLOUR" or "C":
                return Ask(Step.ColorValue,
                    "Màu (ACI 1–255 hoặc tên red/yellow/green/cyan/blue/magenta/white):");
            case "ON":
                return Ask(Step.On, "Tên layer cần bật (cách nhau bằng dấu phẩy):");
            case "OFF":
                return Ask(Step.Off, "Tên layer cần tắt (cách nhau bằng dấu phẩy):");
            case "FREEZE" or "F":
                return Ask(Step.Freeze, "Tên layer cần đóng băng (cách nhau bằng dấu phẩy):");
            case "THAW" or "T":
                return Ask(Step.Thaw, "Tên layer cần mở băng (cách nhau bằng dấu phẩy):");
            case "LOCK" or "LO":
                return Ask(Step.Lock, "Tên layer cần khoá (cách nhau bằng dấu phẩy):");
            case "UNLOCK" or "U":
                return Ask(Step.Unlock, "Tên layer cần mở khoá (cách nhau bằng dấu phẩy):");
            case "RENAME" or "R":
                return Ask(Step.RenameOld, "Tên layer cần đổi:");
            case "LTYPE" or "LT" or "LINETYPE" or "L":
                return Ask(Step.LinetypeName, "Tên kiểu nét:");
            case "LW" or "LWEIGHT":
                return Ask(Step.LineweightValue, "Bề dày nét (mm, 0 = theo mặc định):");
            case "PLOT" or "P":
                return Ask(Step.PlotPref, "In hay không in [P=in/N=không in] <P>:");
            case "TR" or "TRANSPARENCY":
                return Ask(Step.TrongSuotGiaTri, "Độ trong suốt (0–90):");
            case "MAT" or "MATERIAL":
                return Ask(Step.VatLieu, "Tên vật liệu <Global>:");
            // "A" opens the layer-state sub-menu because "S" is already Set and "D" is
            // Description.
            case "STATE" or "A":
                return Ask(Step.TrangThaiTuyChon, "Trạng thái lớp [?/S=lưu/R=khôi phục/N=đổi tên/D=xoá]:");
            case "DESCRIPTION" or "D":
                return Ask(Step.MoTaNoiDung, "Mô tả cho lớp:");
            // A lone "O" could be ON or OFF, so it is refused with a hint and the prompt stays at
            // the option step.
            case "O":
                ctx.Msg("-LAYER: 'O' chưa rõ — gõ ON hoặc OFF.");
                return CommandResult.Continue;
            default:
                ctx.Msg("-LAYER: tùy chọn không hợp lệ — dùng " +
                        "?/M/S/N/R/ON/OFF/C/L/LW/TR/MAT/P/F/T/LO/U/A/D.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Creates every valid, not-yet-existing name from a comma list in one undo entry. Invalid or
    /// existing names are reported and skipped without stopping the rest.
    /// </summary>
    private CommandResult CreateLayers(string input, CommandContext ctx)
    {
        var doc = ctx.Document;
        var created = new List<Layer>();
        foreach (var name in SplitNames(input))
        {
            // Checked separately from IsValidName so that an over-long name gets its own message
            // instead of the forbidden-character one.
            if (name.Length > MaxNameLength)
            {
                ctx.Msg("-LAYER: tên layer dài quá 255 ký tự.");
                continue;
            }
            if (!IsValidName(name))
            {
                ctx.Msg($"-LAYER: tên layer '{name}' có ký tự không dùng được.");
                continue;
            }

            // The existence check ignores case, so "wall" is refused when "Wall" exists, and the
            // message shows the stored spelling.
            var existing = FindLayer(doc, name);
            if (existing != null)
            {
                ctx.Msg($"-LAYER: layer '{existing.Name}' đã có."); // báo kiểu AutoCAD, giữ tên hiển thị
                continue;
            }

            // Only layers returned here are tracked, so undo removes exactly the layers this call
            // added.
            created.Add(doc.GetOrCreateLayer(name));
        }

        // When every name was skipped, the prompt stays at the New step so the user can retype.
        if (created.Count == 0)
            return CommandResult.Continue;

        // Undo removes the created layers by Id. Redo re-adds the same Layer objects only if they
        // are absent, so repeated redo never duplicates them.
        ctx.Undo.Push(new LambdaUndo("-LAYER",
            undo: () =>
            {
                foreach (var layer in created)
                {
                    doc.Layers.RemoveAll(l => l.Id == layer.Id);
                }
                ctx.Redraw();
            },
            redo: () =>
            {
                foreach (var layer in created)
                {
                    if (doc.Layers.All(l => l.Id != layer.Id))
                        doc.Layers.Add(layer);
                }
                ctx.Redraw();
            }));

        ctx.Msg(
            $"-LAYER: đã tạo {created.Count} layer: " +
            $"{string.Join(", ", created.Select(l => l.Name))}.");
        ctx.Redraw();
        return BackToOptions();
    }

    /// <summary>
    /// Make sets a layer current and creates it first if needed. The undo entry restores both the
    /// previous current layer and the layer list.
    /// </summary>
    private CommandResult MakeCurrent(string input, CommandContext ctx)
    {
        if (!TrySingleName(input, "Make", ctx, out var name))
            return CommandResult.Continue;

        // The dependent-layer check runs before name validation. An existing dependent layer
        // therefore gets LopThamChieu's refusal message rather than a forbidden-character message.
        var lopPhuThuoc = FindLayer(ctx.Document, name);
        if (lopPhuThuoc != null && LopThamChieu.LaLopPhuThuoc(lopPhuThuoc))
        {
            ctx.Msg(LopThamChieu.CauTuChoi(lopPhuThuoc.Name));
            return BackToOptions();
        }
        if (!IsValidName(name))
        {
            ctx.Msg($"-LAYER: tên layer '{name}' có ký tự không dùng được.");
            return CommandResult.Continue;
        }

        var doc = ctx.Document;
        var existing = FindLayer(doc, name);
        // A frozen layer cannot become current. The user is sent back to the options to Thaw it
        // first.
        if (existing is { IsFrozen: true })
        {
            ctx.Msg($"-LAYER: layer '{existing.Name}' đang đóng băng — mở băng trước khi đặt làm hiện hành.");
            return BackToOptions();
        }
        // Captured before the change so that undo can restore whatever layer was current before
        // Make.
        var previousCurrentLayerId = doc.CurrentLayerId;
        var layer = existing ?? doc.GetOrCreateLayer(name);
        // Recorded once here, because after GetOrCreateLayer the layer exists and a fresh lookup
        // could no longer tell whether it was created.
        var isNew = existing == null;
        doc.CurrentLayerId = layer.Id;

        // Undo removes the layer only when Make created it. An existing layer keeps its place in
        // the list and merely stops being current.
        ctx.Undo.Push(new LambdaUndo("-LAYER",
            undo: () =>
            {
                doc.CurrentLayerId = previousCurrentLayerId;
                if (isNew)
                {
                    doc.Layers.RemoveAll(l => l.Id == layer.Id);
                }
                ctx.Redraw();
            },
            redo: () =>
            {
                // Redo re-adds a created layer only if it is missing, then makes it current again.
                if (isNew && doc.Layers.All(l => l.Id != layer.Id))
                    doc.Layers.Add(layer);
                doc.CurrentLayerId = layer.Id;
                ctx.Redraw();
            }));

        ctx.Msg(isNew
            ? $"-LAYER: đã tạo layer '{layer.Name}' và đặt làm hiện hành."  // báo kiểu AutoCAD dùng tên hiển thị
            : $"-LAYER: layer hiện hành = '{layer.Name}'.");
        ctx.Redraw();
        return BackToOptions();
    }

    /// <summary>
    /// Unlike Make, Set never creates a layer. Name resolution goes through
    /// CLayerCommand.TrySetLayerName, and any failure gives the "use New or Make" hint.
    /// </summary>
    private CommandResult SetCurrent(string input, CommandContext ctx)
    {
        if (!TrySingleName(input, "Set", ctx, out var name))
            return CommandResult.Continue;

        var doc = ctx.Document;
        // Set KHÔNG tự tạo layer — dùng New hoặc Make để tạo.
        if (!CLayerCommand.TrySetLayerName(name, doc, out var layer, out var error) || layer == null)
        {
            ctx.Msg($"-LAYER: không thấy layer '{name}' — dùng New hoặc Make để tạo.");
            return CommandResult.Continue;
        }
        // The frozen check comes before the dependent-layer check, so a frozen dependent layer
        // gets the frozen message.
        if (layer.IsFrozen)
        {
            ctx.Msg($"-LAYER: layer '{layer.Name}' đang đóng băng — mở băng trước khi đặt làm hiện hành.");
            return BackToOptions();
        }
        if (LopThamChieu.LaLopPhuThuoc(layer))
        {
            ctx.Msg(LopThamChieu.CauTuChoi(layer.Name));
            return BackToOptions();
        }

        // The previous current Id is captured after TrySetLayerName and just before assignment.
        // Undo returns to that Id.
        var previousCurrentLayerId = doc.CurrentLayerId;
        doc.CurrentLayerId = layer.Id;
        ctx.Undo.Push(new LambdaUndo("-LAYER",
            undo: () =>
            {
                doc.CurrentLayerId = previousCurrentLayerId;
                ctx.Redraw();
            },
            redo: () =>
            {
                doc.CurrentLayerId = layer.Id;
                ctx.Redraw();
            }));

        ctx.Msg($"-LAYER: layer hiện hành = '{layer.Name}'.");  // báo kiểu AutoCAD dùng tên hiển thị
        ctx.Redraw();
        return BackToOptions();
    }

    /// <summary>
    /// Accepts whatever AciColor.TryParse understands, then restricts the result to 1–255 so that
    /// special index values accepted for objects are refused for layers.
    /// </summary>
    private CommandResult ReadColor(string input, CommandContext ctx)
    {
        if (!AciColor.TryParse(input, out var index, out _))
        {
            ctx.Msg($"-LAYER: không nhận diện màu '{input}' — dùng ACI 1–255 hoặc red/yellow/green/cyan/blue/magenta/white.");
            return CommandResult.Continue;
        }
        // For example, a value that parses to index 0 or 256 lands here, while "red" or "7"
        // passes.
        if (index is < 1 or > MaxNameLength)
        {
            // Layer không nhận BYLAYER/BYBLOCK — chặn ở đây thay vì tạo màu giả.
            ctx.Msg("-LAYER: màu layer phải là ACI 1–255 — BYLAYER/BYBLOCK chỉ dành cho đối tượng.");
            return CommandResult.Continue;
        }

        // Kept until ApplyColor reads it at the ColorNames step. It starts at 7 and is always
        // overwritten here before that step is reachable.
        _pendingColor = index;
        return Ask(Step.ColorNames, $"Tên layer nhận màu {AciColor.Describe(index)} (cách nhau bằng dấu phẩy):");
    }

    /// <summary>
    /// Applies _pendingColor to the listed existing layers with its own undo entry. ChupLop does
    /// not include ColorIndex, so the old values are saved here instead.
    /// </summary>
    private CommandResult ApplyColor(string input, CommandContext ctx)
    {
        var targets = ResolveExisting(input, ctx);
        if (targets.Count == 0)
            return CommandResult.Continue;

        var color = _pendingColor;
        // Each layer's old index is recorded per layer, so undo restores mixed original colors
        // individually.
        var before = targets.Select(l => (Layer: l, Old: l.ColorIndex)).ToList();
        foreach (var layer in targets)
            layer.ColorIndex = color;

        ctx.Undo.Push(new LambdaUndo("-LAYER",
            undo: () =>
            {
                foreach (var (layer, old) in before)
                    layer.ColorIndex = old;
                ctx.Redraw();
            },
            redo: () =>
            {
                foreach (var layer in targets)
                    layer.ColorIndex = color;
                ctx.Redraw();
            }));

        ctx.Msg($"-LAYER: màu {AciColor.Describe(color)} → " +
                $"{string.Join(", ", targets.Select(l => l.Name))}.");
        ctx.Redraw();
        return BackToOptions();
    }

    /// <summary>
    /// Handles ON/OFF/Freeze/Thaw/Lock/Unlock. It filters the targets, protects the current layer
    /// and the rule that some layer stays visible, and then applies only the layers that actually
    /// change.
    /// </summary>
    private CommandResult ApplyChange(string input, CommandContext ctx, Change change)
    {
        var targets = ResolveExisting(input, ctx);
        if (targets.Count == 0)
            return CommandResult.Continue;

        // The current layer is silently dropped from a Freeze batch after a message. The rest of
        // the batch still proceeds unless nothing is left.
        if (change == Change.Freeze)
        {
            var current = ctx.Document.CurrentLayer;
            if (current != null && targets.Remove(current))
            {
                ctx.Msg($"-LAYER: không đóng băng được layer hiện hành '{current.Name}' — đổi layer hiện hành trước.");
                if (targets.Count == 0)
                    return BackToOptions();
            }
        }

        // For example, with layers 0, A and B all on, OFF "0,A,B" is refused outright, while OFF
        // "0,A" continues because B stays on.
        if (WouldHideEveryLayer(ctx.Document, targets, change))
        {
            ctx.Msg(change == Change.Off
                ? "-LAYER: không tắt hết layer — bản vẽ phải còn ít nhất một layer bật."
                : "-LAYER: không đóng băng hết layer — bản vẽ phải còn ít nhất một layer không đóng băng.");
            return BackToOptions();
        }

        // Set only when the current layer, still on, was in an OFF batch. It is turned off only
        // after the Y/N confirmation.
        Layer? hienHanh = null;
        if (change == Change.Off)
        {
            // Tắt layer hiện hành là hợp lệ (AutoCAD -LAYER cũng cho tắt) nhưng
            // thường là lỗi gõ — tách ra sau lần kiểm tra còn-layer-bật chỗ trên
            // để không đụng bất biến đó.
            var current = ctx.Document.CurrentLayer;
            // The current layer is removed from the batch after the all-hidden check. It was
            // counted as a target for that check, so confirming later cannot break the rule.
            if (current != null && targets.Remove(current) && current.IsOn)
                hienHanh = current;
        }

        // OFF naming only the current layer skips straight to the confirmation prompt.
        if (targets.Count == 0 && hienHanh != null)
            return HoiTatHienHanh(hienHanh);

        // Layers already in the requested state are excluded, so the delegates below change only
        // real differences.
        var changed = targets.Where(l => !IsAlreadyInState(l, change)).ToList();
        if (changed.Count == 0)
        {
            ctx.Msg($"-LAYER: {string.Join(", ", targets.Select(l => l.Name))} đã {StateWord(change)}.");
            if (hienHanh != null)
                return HoiTatHienHanh(hienHanh);
            return BackToOptions();
        }

        // Lock changes and visibility changes go to different shared helpers, with the mutation
        // passed as a delegate rather than applied here.
        if (change is Change.Lock or Change.Unlock)
        {
            LayerLockCommands.PushLockChange(ctx, () => ApplyToLayers(changed, change), "-LAYER");
        }
        else
        {
            LayerVisibilityCommands.PushVisibilityChange(ctx, () => ApplyToLayers(changed, change), "-LAYER");
        }
        ctx.Msg($"-LAYER: {string.Join(", ", changed.Select(l => l.Name))} đã {StateWord(change)}.");
        if (hienHanh != null)
            return HoiTatHienHanh(hienHanh);
        return BackToOptions();
    }

    /// <summary>
    /// Switches to the Y/N step. Free text is turned off because the answer is a keyword.
    /// </summary>
    private CommandResult HoiTatHienHanh(Layer lop)
    {
        _lopHienHanhChoTat = lop;
        _step = Step.XacNhanTatHienHanh;
        ExpectsFreeText = false;
        Prompt = $"Tắt lớp hiện hành '{lop.Name}'? [Y/N] <N>:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Reads the Y/N answer for turning off the current layer. Y, YES, N and NO are accepted in any
    /// case, and anything else re-prompts.
    /// </summary>
    private CommandResult XacNhanTatHienHanh(string input, CommandContext ctx)
    {
        // The field is cleared before acting, so a later call cannot reuse a stale layer. The
        // re-prompt path restores it explicitly.
        var lop = _lopHienHanhChoTat;
        _lopHienHanhChoTat = null;
        if (lop == null)
            return BackToOptions();

        if (input.Equals("Y", StringComparison.OrdinalIgnoreCase) || input.Equals("YES", StringComparison.OrdinalIgnoreCase))
        {
            var doc = ctx.Document;
            // Checked again because the batch before the prompt may have turned off the other
            // visible layers. For example, if 0 is current and only A was also on, OFF "A"
            // followed by Y is refused here.
            if (WouldHideEveryLayer(doc, [lop], Change.Off))
            {
                ctx.Msg("-LAYER: không tắt hết layer — bản vẽ phải còn ít nhất một layer bật.");
                return BackToOptions();
            }
            LayerVisibilityCommands.PushVisibilityChange(ctx, () => ApplyToLayers([lop], Change.Off), "-LAYER");
            ctx.Msg($"-LAYER: {lop.Name} đã {StateWord(Change.Off)}.");
            return BackToOptions();
        }

        // Any answer other than Y/YES/N/NO keeps the step unchanged and puts the pending layer
        // back.
        if (!input.Equals("N", StringComparison.OrdinalIgnoreCase) && !input.Equals("NO", StringComparison.OrdinalIgnoreCase))
        {
            // Không gõ Y và cũng không gõ N — nhắc lại như -LAYER.
            ctx.Msg("-LAYER: gõ Y (tắt) hoặc N (giữ).");
            _lopHienHanhChoTat = lop;
            return CommandResult.Continue;
        }

        ctx.Msg($"-LAYER: giữ lớp hiện hành '{lop.Name}' bật.");
        return BackToOptions();
    }

    /// <summary>
    /// Every move to a new question goes through here, so Prompt and ExpectsFreeText always match
    /// the step.
    /// </summary>
    private CommandResult Ask(Step step, string prompt)
    {
        _step = step;
        Prompt = prompt;
        ExpectsFreeText = LaBuocChuTuDo(step);
        return CommandResult.Continue;
    }

    /// <summary>
    /// The pattern is passed as typed (already trimmed). ListLayers treats blank as "*".
    /// </summary>
    private CommandResult LietKeTheoMau(string mau, CommandContext ctx)
    {
        ListLayers(ctx, mau);
        return BackToOptions();
    }

    // Bước hỏi gõ một chuỗi tự do.
    private static bool LaBuocChuTuDo(Step step)
        => step is Step.VatLieu or Step.MoTaNoiDung or Step.MoTaLayers
            or Step.TrangThaiLuu or Step.TrangThaiKhoiPhuc or Step.TrangThaiXoa
            or Step.TrangThaiDoiTenCu or Step.TrangThaiDoiTenMoi;

    /// <summary>
    /// Resets the dialogue to the top-level menu. Pending value fields are left as they are.
    /// </summary>
    private CommandResult BackToOptions()
    {
        _step = Step.Option;
        Prompt = OptionPrompt;
        ExpectsFreeText = false;
        return CommandResult.Continue;
    }

    // ------------------------------------------------------------------
    // Tiện ích layer
    // ------------------------------------------------------------------

    private static bool TrySingleName(string input, string option, CommandContext ctx, out string name)
    {
        // Uses the same comma splitting as the multi-layer options, so "A, B" counts as two names
        // and is refused.
        var names = SplitNames(input);
        // Zero names, for example input ",,", is refused as well as two or more.
        if (names.Length != 1)
        {
            ctx.Msg($"-LAYER: {option} chỉ nhận một tên layer.");
            name = "";
            return false;
        }
        name = names[0];
        return true;
    }

    private static List<Layer> ResolveExisting(string input, CommandContext ctx)
    {
        var result = new List<Layer>();
        foreach (var name in SplitNames(input))
        {
            var layer = FindLayer(ctx.Document, name);
            if (layer == null)
            {
                ctx.Msg($"-LAYER: không thấy layer '{name}'.");
                continue;
            }
            // Duplicates are removed by reference. Because lookup ignores case, "Wall,WALL" yields
            // the one layer once.
            if (!result.Contains(layer))
                result.Add(layer);
        }
        if (result.Count == 0)
            ctx.Msg("-LAYER: cần tên layer đang có.");
        return result;
    }

    /// <summary>
    /// Rename first stage. The layer must exist and must not be a dependent layer before a new name
    /// is asked for.
    /// </summary>
    private CommandResult NhanTenCu(string input, CommandContext ctx)
    {
        var layer = FindLayer(ctx.Document, input);
        if (layer == null)
        {
            ctx.Msg($"-LAYER: không thấy layer {input}.");
            return CommandResult.Continue;
        }
        if (LopThamChieu.LaLopPhuThuoc(layer))
        {
            ctx.Msg(LopThamChieu.CauTuChoi(layer.Name));
            return BackToOptions();
        }
        // The typed spelling is stored, not layer.Name. DoiTen resolves it again
        // case-insensitively.
        _tenCu = input;
        return Ask(Step.RenameNew, "Tên mới:");
    }

    /// <summary>
    /// Rename second stage. Invalid or taken names re-prompt at this step, while a vanished old
    /// layer aborts to the options.
    /// </summary>
    private CommandResult DoiTen(string input, CommandContext ctx)
    {
        if (!IsValidName(input))
        {
            ctx.Msg($"-LAYER: tên {input} không hợp lệ.");
            return CommandResult.Continue;
        }
        // The lookup ignores case and includes the layer being renamed. A new name that differs
        // from the old one only in letter case therefore matches the layer itself and is refused.
        if (FindLayer(ctx.Document, input) != null)
        {
            ctx.Msg($"-LAYER: đã có layer tên {input}.");
            return CommandResult.Continue;
        }

        // Re-resolved because the layer list may have changed since NhanTenCu recorded the name.
        var layer = FindLayer(ctx.Document, _tenCu);
        if (layer == null)
        {
            ctx.Msg($"-LAYER: layer {_tenCu} đã biến mất.");
            return BackToOptions();
        }

        // Snapshot taken before the assignment. GhiHoanTacLop compares it with the state after the
        // rename to build the undo entry.
        var truoc = ChupLop.Tu(layer);
        layer.Name = input;
        GhiHoanTacLop(ctx,
            [(layer, truoc)]);

        ctx.Msg($"-LAYER: đổi tên {_tenCu} thành {input}.");
        ctx.Redraw();
        return BackToOptions();
    }

    /// <summary>
    /// Any text is kept as the linetype name. It is applied verbatim at the next step.
    /// </summary>
    private CommandResult NhanKieuNet(string input, CommandContext ctx)
    {
        _kieuNet = input;
        return Ask(Step.LinetypeLayers, $"Danh sách layer nhận kiểu nét {input}:");
    }

    private CommandResult ApDungKieuNet(string input, CommandContext ctx)
        => ApDungChoTungLayer(input, ctx, lop => lop.Linetype = _kieuNet, $"kiểu nét {_kieuNet}");

    /// <summary>
    /// Values below zero or unparsable input re-prompt. Zero is allowed and is displayed as the
    /// default lineweight.
    /// </summary>
    private CommandResult NhanBeDay(string input, CommandContext ctx)
    {
        if (!NumberInput.TryParse(input, out var beDay) || beDay < 0)
        {
            ctx.Msg("-LAYER: bề dày nét phải là số lớn hơn hoặc bằng 0.");
            return CommandResult.Continue;
        }

        // The parsed value is replaced by LineweightDisplay's rounded standard value. The prompt
        // and the later message show the rounded figure.
        _beDay = LineweightDisplay.LamTronVeBacChuanMm(beDay);
        return Ask(Step.LineweightLayers, $"Danh sách layer nhận bề dày {_beDay:0.##} mm:");
    }

    private CommandResult ApDungBeDay(string input, CommandContext ctx)
        => ApDungChoTungLayer(input, ctx, lop => lop.LineweightMm = _beDay, $"bề dày {_beDay:0.##} mm");

    /// <summary>
    /// "P" or any input starting with "PLOT" means plottable. "N" or any input starting with "NO"
    /// means not plottable. For example "plot" → true, "no" → false, "X" → re-prompt.
    /// </summary>
    private CommandResult NhanChoIn(string input, CommandContext ctx)
    {
        // Tested before the N branch, so input that matches both cannot occur only because the two
        // prefixes differ.
        if (string.Equals(input, "P", StringComparison.OrdinalIgnoreCase) || input.StartsWith("PLOT", StringComparison.OrdinalIgnoreCase))
            _choIn = true;
        else if (string.Equals(input, "N", StringComparison.OrdinalIgnoreCase) || input.StartsWith("NO", StringComparison.OrdinalIgnoreCase))
            _choIn = false;
        else
        {
            ctx.Msg("-LAYER: chỉ nhận P hoặc N.");
            return CommandResult.Continue;
        }

        return Ask(Step.PlotLayers, $"Danh sách layer {(_choIn ? "cho in" : "không in")}:");
    }

    private CommandResult ApDungChoIn(string input, CommandContext ctx)
        => ApDungChoTungLayer(input, ctx, lop => lop.IsPlottable = _choIn, _choIn ? "cho in" : "không in");

    /// <summary>
    /// The range 0–90 is inclusive. For example, 90 is accepted and 90.5 or -1 re-prompts.
    /// </summary>
    private CommandResult NhanTrongSuot(string input, CommandContext ctx)
    {
        if (!NumberInput.TryParse(input, out var value) || value is < 0 or > 90)
        {
            ctx.Msg("-LAYER: độ trong suốt phải là số trong khoảng 0–90.");
            return CommandResult.Continue;
        }

        _trongSuot = value;
        return Ask(Step.TrongSuotLayers, $"Danh sách layer nhận độ trong suốt {_trongSuot:0.##}% (* = tất cả):");
    }

    private CommandResult ApDungTrongSuot(string input, CommandContext ctx)
        => ApDungChoTungLayer(input, ctx, lop => lop.TransparencyPercent = _trongSuot, $"độ trong suốt {_trongSuot:0.##}%");

    /// <summary>
    /// Tells ApDungMoTa whether _moTa holds a material name or a description. Both options share
    /// the MoTaLayers step.
    /// </summary>
    private bool _dangDatVatLieu;

    /// <summary>
    /// Material first stage. "?" lists the materials in use and re-asks; any other input must pass
    /// the same character rules as a layer name.
    /// </summary>
    private CommandResult DatVatLieu(string input, CommandContext ctx)
    {
        // For the listing, an empty MaterialName counts as "Global". Names are de-duplicated and
        // sorted case-insensitively, so "Steel" and "STEEL" appear once.
        if (input == "?")
        {
            var tenCo = ctx.Document.Layers.Select(l => string.IsNullOrEmpty(l.MaterialName) ? "Global" : l.MaterialName)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            ctx.Msg($"-LAYER: {tenCo.Count} vật liệu đang dùng: {string.Join(", ", tenCo)}");
            return Ask(Step.VatLieu, "Tên vật liệu <Global>:");
        }

        // Tên vật liệu dùng chung quy tắc ký tự với tên layer.
        if (!IsValidName(input))
        {
            ctx.Msg($"-LAYER: tên vật liệu '{input}' có ký tự không dùng được.");
            return CommandResult.Continue;
        }

        // The material name is stored in the description field and the flag is set. Both must be
        // set together, or ApDungMoTa would write the wrong property.
        _moTa = input;   // tái dụng biến làm giá trị tạm cho cả hai lệnh
        _dangDatVatLieu = true;
        return Ask(Step.MoTaLayers, $"Danh sách layer nhận vật liệu {input} (* = tất cả):");
    }

    /// <summary>
    /// Description text is not character-checked, unlike material names.
    /// </summary>
    private CommandResult NhanMoTa(string input, CommandContext ctx)
    {
        _moTa = input;
        _dangDatVatLieu = false;
        return Ask(Step.MoTaLayers, "Danh sách layer nhận mô tả <*>:");
    }

    /// <summary>
    /// The flag is copied and cleared before applying. Even a failed lookup leaves the next
    /// description run with a clean flag.
    /// </summary>
    private CommandResult ApDungMoTa(string input, CommandContext ctx)
    {
        // Both values are copied into locals so that the setter lambdas do not depend on fields
        // changed later.
        var laVatLieu = _dangDatVatLieu;
        _dangDatVatLieu = false;
        var giaTri = _moTa;
        return laVatLieu
            ? ApDungChoTungLayer(input, ctx, lop => lop.MaterialName = giaTri, $"vật liệu {giaTri}")
            : ApDungChoTungLayer(input, ctx, lop => lop.Description = giaTri, $"mô tả \"{giaTri}\"");
    }

    // Tuỳ chọn State — Save/Restore/List đi qua LayerStateCommand,
    // Rename/Delete đi qua LayerStates của bản vẽ.
    private CommandResult TrangThaiChon(string input, CommandContext ctx)
    {
        // Sub-menu of the State option, matched case-insensitively. Unknown input re-prompts at
        // this sub-menu, not at the top-level options.
        switch (input.ToUpperInvariant())
        {
            case "?":
                LayerStateCommand.List(ctx);
                return BackToOptions();
            case "SAVE" or "S":
                return Ask(Step.TrangThaiLuu, "Tên trạng thái cần lưu:");
            case "RESTORE" or "R":
                return Ask(Step.TrangThaiKhoiPhuc, "Tên trạng thái cần khôi phục:");
            case "NAME" or "N":
                return Ask(Step.TrangThaiDoiTenCu, "Tên trạng thái cần đổi:");
            case "DELETE" or "D":
                return Ask(Step.TrangThaiXoa, "Tên trạng thái cần xoá:");
            default:
                ctx.Msg("-LAYER stAte: dùng ? / S / R / N / D.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Saving is delegated to LayerStateCommand.Save, which reports its own outcome. The dialogue
    /// then returns to the options either way.
    /// </summary>
    private CommandResult TrangThaiLuuTen(string input, CommandContext ctx)
    {
        LayerStateCommand.Save(input, ctx);
        return BackToOptions();
    }

    private CommandResult TrangThaiKhoiPhucTen(string input, CommandContext ctx)
    {
        LayerStateCommand.Restore(input, ctx);
        return BackToOptions();
    }

    /// <summary>
    /// Delete returns false when no state has that trimmed name, and that choice picks the message.
    /// </summary>
    private CommandResult TrangThaiXoaTen(string input, CommandContext ctx)
    {
        ctx.Msg(ctx.Document.LayerStates.Delete(input.Trim())
            ? $"-LAYER stAte: đã xoá trạng thái {input.Trim()}."
            : $"-LAYER stAte: không có trạng thái '{input.Trim()}'.");
        return BackToOptions();
    }

    /// <summary>
    /// Kept trimmed so that the rename call and its messages use the same spelling.
    /// </summary>
    private CommandResult TrangThaiNhanTenCu(string input, CommandContext ctx)
    {
        _ttTenCu = input.Trim();
        return Ask(Step.TrangThaiDoiTenMoi, $"Tên mới cho trạng thái {_ttTenCu}:");
    }

    /// <summary>
    /// Rename reports failure through its bool. Per the message, that happens when the old name is
    /// missing or the new one is taken.
    /// </summary>
    private CommandResult TrangThaiDoiTen(string input, CommandContext ctx)
    {
        ctx.Msg(ctx.Document.LayerStates.Rename(_ttTenCu, input.Trim())
            ? $"-LAYER stAte: {_ttTenCu} → {input.Trim()}."
            : $"-LAYER stAte: không đổi được — thiếu '{_ttTenCu}' hoặc " +
              $"'{input.Trim()}' đã có.");
        return BackToOptions();
    }

    /// <summary>
    /// Ghi hoán tác cho một nhóm layer — so ảnh chụp trước (truoc) với trạng
    /// thái lúc gọi; chỉ ghi khi có đổi thật so với trước.
    /// </summary>
    private static void GhiHoanTacLop(
        CommandContext ctx,
        List<(Layer Layer, ChupLop Truoc)> truoc)
    {
        // The after-snapshot is taken here, so this must be called after the mutation. Record
        // struct equality compares all seven fields, so layers left unchanged drop out.
        var doi = truoc.Select(t => (t.Layer, t.Truoc, Sau: ChupLop.Tu(t.Layer)))
            .Where(t => t.Truoc != t.Sau).ToList();
        // When nothing actually changed, for example setting a linetype a layer already had, no
        // undo entry is pushed.
        if (doi.Count == 0) return;
        ctx.Undo.Push(new LambdaUndo("-LAYER",
            undo: () =>
            {
                foreach (var t in doi) t.Truoc.DatVao(t.Layer);
                ctx.Redraw();
            },
            redo: () =>
            {
                foreach (var t in doi) t.Sau.DatVao(t.Layer);
                ctx.Redraw();
            }));
    }

    /// <summary>
    /// Shared second stage for linetype, lineweight, plot, transparency, material and description.
    /// It applies the setter to "*" or to a comma list and records one undo entry for the batch.
    /// </summary>
    private CommandResult ApDungChoTungLayer(
        string input,
        CommandContext ctx,
        Action<Layer> dat,
        string moTa)
    {
        // Only an exact "*" means every layer. Patterns such as "A*" are treated as literal names.
        if (input.Trim() == "*")
        {
            // * = áp dụng cho tất cả layer; ghi hoán tác gộp một mục.
            var layerTruoc = ctx.Document.Layers
                .Select(l => (Layer: l, Truoc: ChupLop.Tu(l))).ToList();
            foreach (var layer in ctx.Document.Layers)
                dat(layer);
            GhiHoanTacLop(ctx, layerTruoc);
            ctx.Msg($"-LAYER: đặt {moTa} cho tất cả {ctx.Document.Layers.Count} layer.");
            ctx.Redraw();
            return BackToOptions();
        }

        // Counts applications, not distinct layers. "A,A" reports 2 even though one layer changed.
        var capNhat = 0;
        // Chụp từng layer TRƯỚC khi đổi.
        var truoc = new List<(Layer Layer, ChupLop Truoc)>();
        foreach (var name in SplitNames(input))
        {
            var layer = FindLayer(ctx.Document, name);
            if (layer == null)
            {
                ctx.Msg($"-LAYER: không thấy layer {name}.");
                continue;
            }
            // Snapshot taken before the setter. A repeated name snapshots the already-changed
            // layer, and that pair is filtered out as unchanged.
            truoc.Add((layer, ChupLop.Tu(layer)));
            dat(layer);
            capNhat++;
        }
        if (capNhat > 0)
        {
            // Một lô một mục hoán tác.
            GhiHoanTacLop(ctx, truoc);
            ctx.Msg($"-LAYER: đặt {moTa} cho {capNhat} layer.");
            ctx.Redraw();
        }
        return BackToOptions();
    }

    // Tra tên layer không phân biệt hoa/thường.
    private static Layer? FindLayer(ProjectDocument doc, string name)
        => doc.Layers.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Off/Freeze không được làm ẩn mọi layer của bản vẽ.
    /// </summary>
    private static bool WouldHideEveryLayer(ProjectDocument doc, List<Layer> targets, Change change)
        => change switch
        {
            Change.Off => doc.Layers.All(l => targets.Contains(l) || !l.IsOn),
            Change.Freeze => doc.Layers.All(l => targets.Contains(l) || l.IsFrozen),
            _ => false,
        };

    // ON/Thaw trên layer đang bật/mở băng là no-op y như AutoCAD -LAYER.
    private static bool IsAlreadyInState(Layer layer, Change change)
        => change switch
        {
            Change.On => layer.IsOn,
            Change.Off => !layer.IsOn,
            Change.Freeze => layer.IsFrozen,
            Change.Thaw => !layer.IsFrozen,
            Change.Lock => layer.IsLocked,
            _ => !layer.IsLocked,
        };

    /// <summary>
    /// Sets the flag for each layer according to the change. Unlock is the default branch.
    /// </summary>
    private static void ApplyToLayers(IEnumerable<Layer> layers, Change change)
    {
        foreach (var layer in layers)
        {
            switch (change)
            {
                case Change.On:
                    layer.IsOn = true;
                    break;
                case Change.Off:
                    layer.IsOn = false;
                    break;
                case Change.Freeze:
                    layer.IsFrozen = true;
                    break;
                case Change.Thaw:
                    layer.IsFrozen = false;
                    break;
                case Change.Lock:
                    layer.IsLocked = true;
                    break;
                default:
                    layer.IsLocked = false;
                    break;
            }
        }
    }

    /// <summary>
    /// Past-tense state words for messages. Unlock falls to the default branch.
    /// </summary>
    private static string StateWord(Change change) =>
        change switch
        {
            Change.On => "bật",
            Change.Off => "tắt",
            Change.Freeze => "đóng băng",
            Change.Thaw => "mở băng",
            Change.Lock => "khoá",
            _ => "mở khoá",
        };

    // Ảnh chụp thuộc tính layer dùng cho hoán tác.
    private readonly record struct ChupLop(
        string Name,
        string Linetype,
        double LineweightMm,
        bool IsPlottable,
        double TransparencyPercent,
        string Description,
        string MaterialName)
    {
        /// <summary>
        /// Captures the seven properties that the two-stage options and rename can change. Color
        /// and visibility flags are not included.
        /// </summary>
        public static ChupLop Tu(Layer l)
            => new(l.Name, l.Linetype, l.LineweightMm, l.IsPlottable, l.TransparencyPercent, l.Description, l.MaterialName);

        /// <summary>
        /// Writes all seven properties back, including Name. Undo of a linetype change therefore
        /// also restores the name recorded at snapshot time.
        /// </summary>
        public void DatVao(Layer l)
        {
            l.Name = Name;
            l.Linetype = Linetype;
            l.LineweightMm = LineweightMm;
            l.IsPlottable = IsPlottable;
            l.TransparencyPercent = TransparencyPercent;
            l.Description = Description;
            l.MaterialName = MaterialName;
        }
    }
}

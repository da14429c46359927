using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYOUT — quản lý các tab Layout (paper space): tạo / đổi tên / xoá / sao chép / lấy từ mẫu / lưu thành mẫu / chuyển.
///
/// Tuỳ chọn và tên được hỏi từng bước (prompt bật lên sau mỗi lần Enter):
///   <c>Command: LAYOUT</c>
///   <c>Tuỳ chọn layout [C=sao chép/D=xoá/N=mới/T=từ mẫu/R=đổi tên/SA=lưu thành mẫu/S=chọn/?] &lt;S&gt;: N</c>
///   <c>Tên layout mới &lt;Layout1&gt;: A1</c>
/// Có thể gõ thẳng tuỳ chọn kèm tên trên một dòng (ví dụ <c>N A1</c>).
/// Enter ở ô tuỳ chọn là Set; Enter ở ô tên lấy layout đang mở (hoặc layout giấy đầu tiên).
/// Tên layout tra không phân biệt hoa thường.
/// </summary>
public sealed class LayoutCommand : CadCommandBase
{
    private enum Buoc { TuyChon, Ten, TenMoi, TepMau, TenTrongMau }

    private Buoc _buoc;

    // Tuỳ chọn đang chạy + tên layout nguồn.
    private string _tuyChon = "S";
    private string _tenNguon = "";
    // Tài liệu mẫu đã đọc và đường dẫn của nó (nhánh Template).
    private ProjectDocument? _mau;
    private string _tepMau = "";

    public override string Name => "LAYOUT";

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.TuyChon;
        _tuyChon = "S";   // Set mặc định
        _tenNguon = "";
        _mau = null;
        _tepMau = "";
        ExpectsFreeText = false;
        Prompt = $"Tuỳ chọn layout [C=sao chép/D=xoá/N=mới/T=từ mẫu/R=đổi tên/SA=lưu thành mẫu/S=chọn/?] <{_tuyChon}>:";
    }

    /// <summary>
    /// Enter is treated as empty text, so each step decides its own default.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => OnText("", ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string s = (text ?? "").Trim();
        return _buoc switch
        {
            Buoc.TuyChon => BuocTuyChon(s, ctx),
            Buoc.Ten => BuocTen(s, ctx),
            Buoc.TenMoi => BuocTenMoi(s, ctx),
            Buoc.TepMau => BuocTepMau(s, ctx),
            Buoc.TenTrongMau => BuocTenTrongMau(s, ctx),
            _ => CommandResult.Continue
        };
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Drops any template read during T, so it is not carried into the next run.
        _mau = null;
        // Các bước hỏi tên bật ExpectsFreeText — huỷ giữa chừng phải trả lại.
        ExpectsFreeText = false;
        base.OnCancel(ctx);
    }

    // ---- Bước 1: tuỳ chọn ----
    private CommandResult BuocTuyChon(string input, CommandContext ctx)
    {
        // Enter on the option prompt means Set and asks for the layout name.
        if (input.Length == 0)
            return HoiTen("S", ctx);

        if (input == "?" || input.Equals("L", StringComparison.OrdinalIgnoreCase)
            || input.Equals("List", StringComparison.OrdinalIgnoreCase))
            return List(ctx);

        if (!TryParseOption(input, out string tuyChon, out string ten))
        {
            ctx.Msg("LAYOUT: tuỳ chọn là C, D, N, T, R, SA, S hoặc ? (liệt kê).");
            return CommandResult.Continue;
        }

        // Gõ thẳng tuỳ chọn kèm tên, ví dụ "N A1"
        if (ten.Length > 0)
        {
            // T with a name asks for the template step and answers it with that name, when a
            // template can be loaded.
            if (tuyChon == "T")
            {
                var hoi = HoiTen("T", ctx);
                return ctx.LoadProjectDocument is null ? hoi : BuocTepMau(ten, ctx);
            }
            // N, S and D act at once when a name is typed on the same line. The other options
            // still have follow-up questions.
            return tuyChon switch
            {
                "N" => Create(ten, ctx),
                "S" => Set(ten, ctx),
                "D" => Delete(ten, ctx),
                _ => BatDauVoiTen(tuyChon, ten, ctx)
            };
        }
        return HoiTen(tuyChon, ctx);
    }
    
    /// <summary>
    /// Tách từ đầu thành tuỳ chọn (chữ tắt, tên đầy đủ tiếng Anh hoặc tiếng Việt không dấu,
    /// không phân biệt hoa thường) và phần còn lại thành tên. Không khớp tuỳ chọn nào thì trả false.
    /// </summary>
    private static bool TryParseOption(string input, out string tuyChon, out string ten)
    {
        string? v = null;
        tuyChon = "";
        ten = "";
        int sp = input.IndexOf(' ');
        // Only the first space splits the input. For example, "r Tầng 1" gives the key "R" and the
        // name "Tầng 1", so names may contain spaces.
        string ky = (sp < 0 ? input : input[..sp]).ToUpperInvariant();
        string v2 = sp >= 0 ? input[(sp + 1)..].Trim() : "";
        ten = v2;
        switch(ky)
        {
            case "COPY": case "SAOCHEP": case "C":      // Copy
                v = "C";
                break;
            case "DELETE": case "XOA": case "D":        // Delete
                v = "D";
                break;
            case "NEW": case "MOI": case "N":           // New
                v = "N";
                break;
            case "MAU": case "TEMPLATE": case "T":      // New layout from template
                v = "T";
                break;
            case "RENAME": case "DOITEN": case "R":     // Rename
                v = "R";
                break;
            case "SAVEAS": case "LUU": case "SA":       // Save as template
                v = "SA";
                break;
            case "CHON": case "SET": case "S":          // Set current
                v = "S";
                break;
        }
        // An unknown key leaves `v` null, which gives an empty option and a false result.
        tuyChon = v ?? "";
        return tuyChon.Length > 0;
    }

    /// <summary>
    /// Tuỳ chọn đã rõ mà chưa có tên: hỏi tên layout (N mặc định tên mới chưa trùng, các tuỳ chọn
    /// khác mặc định layout đang mở), hoặc hỏi thẳng tệp mẫu với T.
    /// </summary>
    private CommandResult HoiTen(string tuyChon, CommandContext ctx)
    {
        ProjectDocument doc = ctx.Document;
        _tuyChon = tuyChon;
        // Free text is needed so that names with spaces reach `OnText` whole. `OnCancel` turns it
        // back off.
        ExpectsFreeText = true;   // tên gõ tự do, có thể chứa dấu cách

        if (tuyChon == "N")
        {
            _buoc = Buoc.Ten;
            Prompt = $"Tên layout mới <{TenMoiMacDinh(doc)}>:";
            return CommandResult.Continue;
        }

        if (tuyChon == "T")
        {
            if (ctx.LoadProjectDocument is null)
            {
                ctx.Msg("LAYOUT T: chưa nối bộ đọc tệp bản vẽ (App chưa wire LoadProjectDocument).");
                return CommandResult.Completed;
            }
            _buoc = Buoc.TepMau;
            Prompt = "Tệp mẫu (.zalletia.json):";
            return CommandResult.Continue;
        }

        if (tuyChon == "SA" && ctx.SaveProjectDocument is null)
        {
            ctx.Msg("LAYOUT SA: chưa nối bộ ghi tệp bản vẽ (App chưa wire SaveProjectDocument).");
            return CommandResult.Completed;
        }

        string? macDinh = ToMacDinh(doc);
        _buoc = Buoc.Ten;
        string tieuDe = tuyChon switch
        {
            "C" => "Tên layout cần sao chép",
            "D" => "Tên layout cần xoá",
            "R" => "Tên layout cần đổi tên",
            "SA" => "Tên layout cần lưu thành mẫu",
            _ => "Tên layout để mở"
        };
        Prompt = $"{tieuDe}{(macDinh is null ? ":" : $" <{macDinh}>:")}";
        return CommandResult.Continue;
    }

    /// <summary>Layout mặc định ở ô tên: layout hiện tại nếu là paper layout, nếu
    /// không thì layout giấy đầu tiên.</summary>
    private static string? ToMacDinh(ProjectDocument doc)
    {
        string hienTai = doc.CurrentLayoutName;
        // Returns null when the drawing has no paper layouts, and the name prompt then shows no
        // default.
        if (!string.IsNullOrWhiteSpace(hienTai) && !NamedLayoutLibrary.IsModelLayout(hienTai) && doc.NamedLayouts.ContainsKey(hienTai))
            return hienTai;
        return doc.NamedLayouts.Keys.FirstOrDefault();
    }

    /// <summary>Tên mặc định khi tạo layout: Layout1, Layout2… đầu tiên chưa trùng.</summary>
    public static string TenMoiMacDinh(ProjectDocument doc)
    {
        // Ends because the dictionary is finite. For example, with Layout1 and Layout2 present
        // this returns "Layout3".
        for (int i = 1; ; i++)
        {
            string tuNhien = $"Layout{i}";
            if (!doc.NamedLayouts.ContainsKey(tuNhien)) return tuNhien;
        }
    }
    
    // ---- Bước 2: tên layout nguồn (hoặc tên mới với tuỳ chọn N) ----
    private CommandResult BuocTen(string input, CommandContext ctx)
    {
        ProjectDocument doc = ctx.Document;

        if (_tuyChon == "N")
        {
            string ten = input.Length == 0 ? TenMoiMacDinh(doc) : input;
            if (NamedLayoutLibrary.IsModelLayout(ten) || doc.NamedLayouts.ContainsKey(ten))
            {
                ctx.Msg($"LAYOUT: đã có layout '{ten}' — gõ tên khác.");
                return CommandResult.Continue;
            }
            return Create(ten, ctx);
        }

        string? nguon = input.Length == 0 ? ToMacDinh(doc) : input;
        // Only reached with Enter and no paper layout. A typed name is never empty because the
        // input is trimmed and non-empty.
        if (string.IsNullOrEmpty(nguon))
        {
            ctx.Msg("LAYOUT: bản vẽ chưa có tờ giấy nào — gõ tên, hoặc N để tạo tờ mới.");
            return CommandResult.Continue;
        }
        if (_tuyChon == "S") return Set(nguon, ctx);

        if (NamedLayoutLibrary.IsModelLayout(nguon))
        {
            ctx.Msg($"LAYOUT: 'Model' là không gian mô hình, không {TenViec(_tuyChon)} được.");
            return CommandResult.Continue;
        }
        // The lookup ignores case and returns the stored spelling, so later steps use the exact
        // key.
        string? tenThat = doc.NamedLayouts.Keys.FirstOrDefault(k => k.Equals(nguon, StringComparison.OrdinalIgnoreCase));
        if (tenThat is null)
        {
            ctx.Msg($"LAYOUT: không có layout '{nguon}'. Gõ ? để xem danh sách.");
            return CommandResult.Continue;
        }
        return BatDauVoiTen(_tuyChon, tenThat, ctx);
    }
    
    /// <summary>Tên việc cho câu báo không làm được trên Model.</summary>
    private static string TenViec(string tuyChon) => tuyChon switch
    {
        "C" => "sao chép",
        "D" => "xoá",
        "R" => "đổi tên",
        "SA" => "lưu thành mẫu",
        _ => "dùng"
    };

    /// <summary>
    /// Đã có tên layout nguồn: D xoá ngay, C hỏi tên bản sao, R hỏi tên mới, SA hỏi tệp mẫu để ghi,
    /// còn lại mở layout đó.
    /// </summary>
    private CommandResult BatDauVoiTen(string tuyChon, string nguon, CommandContext ctx)
    {
        _tuyChon = tuyChon;
        _tenNguon = nguon;
        ExpectsFreeText = true;   // tên gõ tự do, có thể chứa dấu cách
        return tuyChon switch
        {
            "D" => Delete(nguon, ctx),
            "C" => (_buoc = Buoc.TenMoi,
                    Prompt = $"Tên layout mới <{TenBanSaoMacDinh(ctx.Document, nguon)}>:",
                    CommandResult.Continue).Item3,
            "R" => (_buoc = Buoc.TenMoi,
                    Prompt = "Tên mới:",
                    CommandResult.Continue).Item3,
            "SA" => (_buoc = Buoc.TepMau,
                     Prompt = "Tệp mẫu để ghi (.zalletia.json):",
                     CommandResult.Continue).Item3,
            _ => Set(nguon, ctx)
        };
    }
    
    /// <summary>Tên bản sao mặc định <c>"&lt;nguồn&gt; (2)"</c>, (3), … đầu tiên chưa trùng.</summary>
    public static string TenBanSaoMacDinh(ProjectDocument doc, string nguon)
    {
        // Starts at 2. For example, with "A1 (2)" taken, source "A1" gives "A1 (3)".
        for (int so = 2; ; so++)
        {
            string ten = $"{nguon} ({so})";
            if (!doc.NamedLayouts.ContainsKey(ten)) return ten;
        }
    }

    // ---- Bước 3: tên mới cho C/R ----

    /// <summary><c>C</c>: Enter lấy tên bản sao mặc định. <c>R</c>: bắt buộc gõ tên mới.</summary>
    private CommandResult BuocTenMoi(string input, CommandContext ctx)
    {
        ProjectDocument doc = ctx.Document;

        if (_tuyChon == "C")
        {
            // Enter on the copy-name prompt takes the default copy name shown in the prompt.
            string ten = input.Length == 0 ? TenBanSaoMacDinh(doc, _tenNguon) : input;
            if (NamedLayoutLibrary.IsModelLayout(ten) || doc.NamedLayouts.ContainsKey(ten))
            {
                ctx.Msg($"LAYOUT: đã có layout '{ten}' — gõ tên khác.");
                return CommandResult.Continue;
            }
            return Copy(_tenNguon, ten, ctx);
        }

        if (input.Length == 0)
        {
            ctx.Msg("LAYOUT R: cần tên mới.");
            return CommandResult.Continue;
        }
        // A name matching an existing layout is refused unless it is the source itself. That
        // allows changing only the letter case, for example "a1" to "A1".
        if (NamedLayoutLibrary.IsModelLayout(input)
            || (doc.NamedLayouts.ContainsKey(input)
                && !input.Equals(_tenNguon, StringComparison.OrdinalIgnoreCase)))
        {
            ctx.Msg($"LAYOUT: đã có layout '{input}' — gõ tên khác.");
            return CommandResult.Continue;
        }
        return Rename(_tenNguon, input, ctx);
    }

    /// <summary>Đường dẫn tệp mẫu: SA ghi layout nguồn ra tệp; T đọc tệp rồi hỏi tên layout trong mẫu.</summary>
    private CommandResult BuocTepMau(string input, CommandContext ctx)
    {
        if (input.Length == 0)
        {
            ctx.Msg("LAYOUT: cần đường dẫn tệp mẫu (.zalletia.json).");
            return CommandResult.Continue;
        }

        // A path that ends in a folder has no file name and is refused.
        string path = SaveAsCommand.NormalizePath(input);
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrEmpty(System.IO.Path.GetFileName(path)))
        {
            ctx.Msg("LAYOUT: đường dẫn tệp mẫu không hợp lệ.");
            return CommandResult.Continue;
        }

        if (_tuyChon == "SA")
            return SaveAsTemplate(_tenNguon, path, ctx);

        // Only T needs an existing file. SA writes the file, possibly a new one.
        if (!System.IO.File.Exists(path))
        {
            ctx.Msg($"LAYOUT T: không có tệp '{path}'.");
            return CommandResult.Continue;
        }

        try { _mau = ctx.LoadProjectDocument!(path); }
        catch (System.Exception ex)
        {
            ctx.Msg($"LAYOUT T: không đọc được tệp mẫu — {ex.Message}");
            return CommandResult.Continue;
        }
        // A template without paper layouts is rejected and dropped, so the prompt stays on the
        // file path.
        if (_mau.NamedLayouts.Count == 0)
        {
            ctx.Msg("LAYOUT T: tệp mẫu không có tờ giấy nào.");
            _mau = null;
            return CommandResult.Continue;
        }

        _tepMau = path;
        _buoc = Buoc.TenTrongMau;
        Prompt = $"Tên layout trong mẫu hoặc [?] <{_mau.NamedLayouts.Keys.First()}>:";
        return CommandResult.Continue;
    }

    /// <summary>Tên layout cần lấy từ mẫu: <c>?</c> liệt kê layout trong mẫu, Enter lấy layout đầu tiên.</summary>
    private CommandResult BuocTenTrongMau(string input, CommandContext ctx)
    {
        // Reached only after `BuocTepMau` has loaded a template with at least one layout, so
        // `_mau` is set and `First()` has an element.
        ProjectDocument mau = _mau!;

        if (input == "?")
        {
            ctx.Msg($"Layout trong '{_tepMau}': {string.Join(", ", mau.NamedLayouts.Keys)}");
            return CommandResult.Continue;
        }

        string ten = input.Length == 0 ? mau.NamedLayouts.Keys.First() : input;
        string? tenDung = mau.NamedLayouts.Keys.FirstOrDefault(k => k.Equals(ten, StringComparison.OrdinalIgnoreCase));
        if (tenDung is null)
        {
            ctx.Msg($"LAYOUT T: tệp mẫu không có layout '{ten}'. Gõ ? để xem danh sách.");
            return CommandResult.Continue;
        }

        return ImportFromTemplate(mau, tenDung, ctx);
    }

    // ---- Cốt lệnh ----

    /// <summary>Ghi một bước hoàn tác: Undo trả về ảnh chụp trước, Redo trả về ảnh chụp sau.</summary>
    /// <param name="khiHoanTac">Việc thêm chạy trước khi trả ảnh chụp lúc Undo.</param>
    /// <param name="khiLamLai">Việc thêm chạy trước khi trả ảnh chụp lúc Redo.</param>
    internal static void GhiNacHoanTac(
        CommandContext ctx, AnhChupTo truoc, System.Action? khiHoanTac = null, System.Action? khiLamLai = null)
    {
        // The "after" snapshot is taken here, so this must be called only once the change is
        // complete. `truoc` must be captured before any change.
        var sau = AnhChupTo.Chup(ctx);
        // The extra action runs before the snapshot is restored. Entity edits and layout state
        // then come back together in one undo step.
        ctx.Undo.Push(new LambdaUndo("LAYOUT",
            () => { khiHoanTac?.Invoke(); truoc.TraVe(ctx); ctx.Redraw(); },
            () => { khiLamLai?.Invoke(); sau.TraVe(ctx); ctx.Redraw(); }));
    }

    /// <summary>Tạo layout mới (<c>-Layout New name</c>).</summary>
    public static CommandResult Create(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("LAYOUT New: cần tên layout.");
            return CommandResult.Continue;
        }
        if (NamedLayoutLibrary.IsModelLayout(name))
        {
            ctx.Msg("LAYOUT: không thể tạo layout tên 'Model'.");
            return CommandResult.Completed;
        }

        // Captured before `Create` so that Undo returns to the state without the new layout.
        var truoc = AnhChupTo.Chup(ctx);
        if (!NamedLayoutLibrary.Create(ctx.Document, name))
        {
            ctx.Msg($"LAYOUT: layout '{name}' đã tồn tại. Gõ ? để xem danh sách.");
            return CommandResult.Completed;
        }
        GhiNacHoanTac(ctx, truoc);

        int vp = NamedLayoutLibrary.ViewportCount(ctx.Document, name);
        ctx.Msg(FormatCreatedMessage(name, vp));
        ctx.Redraw();
        return CommandResult.Completed;
    }
    
    /// <summary>Chuyển sang layout, đặt TILEMODE và CTAB theo đó.</summary>
    public static CommandResult Set(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("LAYOUT Set: cần tên layout.");
            return CommandResult.Continue;
        }

        if (!NamedLayoutLibrary.Set(ctx.Document, name, out bool laModel))
        {
            ctx.Msg($"LAYOUT: không có layout '{name}'. Gõ ? để xem danh sách.");
            return CommandResult.Completed;
        }

        // TILEMODE is 1 for Model and 0 for a paper layout. CTAB takes the stored name of the
        // current layout.
        ctx.Settings.TileMode = laModel ? 1 : 0;
        ctx.Settings.CtabPath = laModel ? "Model" : ctx.Document.CurrentLayoutName;

        // Model has no paper viewports, so it reports 0.
        int vp = laModel ? 0 : ctx.Document.PaperViewports.Count;
        ctx.Msg(FormatSetMessage(name, vp));
        ctx.Redraw();
        return CommandResult.Completed;
    }
    
    /// <summary>
    /// Xoá layout (<c>-Layout Delete name</c>) cùng thiết lập trang riêng và đối tượng vẽ trên tờ.
    /// Xoá layout đang mở thì chuyển về Model. Hoàn tác được.
    /// </summary>
    public static CommandResult Delete(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("LAYOUT Delete: cần tên layout.");
            return CommandResult.Continue;
        }
        if (NamedLayoutLibrary.IsModelLayout(name))
        {
            ctx.Msg("LAYOUT: không thể xóa layout 'Model'.");
            return CommandResult.Completed;
        }

        var doc = ctx.Document;
        // Worked out before `Delete`, which can change which layout is current.
        bool hienTai = doc.CurrentLayoutName.Equals(name, StringComparison.OrdinalIgnoreCase);
        // Counted before deleting, because the sheet's objects are gone once the layout is
        // removed.
        int daiGoe = NamedLayoutLibrary.DoiTuongCuaTo(doc, name).Count();

        var truoc = AnhChupTo.Chup(ctx);
        // `daBo` lists, per container, the objects removed with the sheet and a handle for
        // re-attaching their references.
        if (!NamedLayoutLibrary.Delete(doc, name, out var daBo))
        {
            ctx.Msg($"LAYOUT: không có layout '{name}'. Gõ ? để xem danh sách.");
            return CommandResult.Completed;
        }
        // The layout's own page-setup record is removed with the layout, so no orphaned record
        // stays behind.
        doc.PageSetups.Setups.Remove(PageSetupLibrary.LayoutOwnName(name));
        // With the open layout gone, the drawing falls back to Model and TILEMODE/CTAB are set to
        // match.
        if (hienTai)
        {
            NamedLayoutLibrary.Set(doc, "Model", out _);
            ctx.Settings.TileMode = 1;
            ctx.Settings.CtabPath = "Model";
        }

        // On Undo, each group of objects is restored first and its references re-attached after.
        // The snapshot then brings back the layout itself.
        GhiNacHoanTac(ctx, truoc, khiHoanTac: () =>
        {
            foreach (var (t, list, moc) in daBo)
            {
                doc.RestoreEntities(t, list);
                moc.Undo();
            }
        }, khiLamLai: () =>
        {
            // Redo removes the same objects with `recordUndo: false`, so replaying does not push a
            // new undo step inside this one.
            foreach (var (t, list, _) in daBo)
                doc.RemoveEntitiesIn(t, list, false);
        });

        ctx.Msg(FormatDeletedMessage(name));
        if (daiGoe > 0)
            ctx.Msg($"LAYOUT: {daiGoe} đối tượng vẽ trên tờ '{name}' đã mất theo tờ (Ctrl+Z lấy lại được).");
        ctx.Redraw();
        return CommandResult.Completed;
    }
    
    /// <summary>Chép bản ghi thiết lập trang riêng của một layout sang layout đích (nếu có).</summary>
    private static void ChepBanRieng(PageSetupLibrary tu, string tenNguon, PageSetupLibrary den, string tenDich)
    {
        // Does nothing when the source layout has no record of its own.
        if (!tu.TryGet(PageSetupLibrary.LayoutOwnName(tenNguon), out var record) || record is null) return;
        var ban = record.Clone();
        ban.Name = PageSetupLibrary.LayoutOwnName(tenDich);
        den.Save(ban);
    }
    
    
    /// <summary>Sao chép layout: khung nhìn, thiết lập trang và đối tượng vẽ trên tờ.</summary>
    public static CommandResult Copy(string nguon, string tenMoi, CommandContext ctx)
    {
        var doc = ctx.Document;

        var truoc = AnhChupTo.Chup(ctx);

        // Commits the open layout's live viewports into `NamedLayouts` before reading it. This
        // keeps edits to the current sheet in the copy.
        NamedLayoutLibrary.CommitCurrent(doc);
        if (!doc.NamedLayouts.TryGetValue(nguon, out var khung))
        {
            ctx.Msg($"LAYOUT: không có layout '{nguon}'.");
            return CommandResult.Completed;
        }
        if (!NamedLayoutLibrary.Create(doc, tenMoi))
        {
            ctx.Msg($"LAYOUT: layout '{tenMoi}' đã tồn tại.");
            return CommandResult.Completed;
        }

        // Khung nhìn của layout mới là bản copy, không cùng instance.
        doc.NamedLayouts[tenMoi] = khung
            .Select(v => v.Copy() with { Id = Guid.NewGuid() })
            .ToList<PaperViewportStub>();

        // Record tham số in của layout gốc đi theo.
        if (doc.PageSetups.TryGet(nguon, out var record) && record is not null)
        {
            var ban = record.Clone();
            ban.Name = tenMoi;
            doc.PageSetups.Save(ban);
        }
        // Copies both the record named after the layout and the layout's own record, where each
        // one exists.
        ChepBanRieng(doc.PageSetups, nguon, doc.PageSetups, tenMoi);

        // Đối tượng vẽ riêng trên tờ cũng được sao sang tờ mới.
        var moi = ChepDoiTuongGiay(doc, NamedLayoutLibrary.DoiTuongCuaTo(doc, nguon), tenMoi);
        GhiNacBanSao(ctx, truoc, moi);

        ctx.Msg($"LAYOUT: đã sao chép '{nguon}' thành '{tenMoi}' ({doc.NamedLayouts[tenMoi].Count} khung nhìn, {moi.Count} đối tượng giấy).");
        ctx.Redraw();
        return CommandResult.Completed;
    }


    /// <summary>Ghi hoàn tác cho layout vừa tạo kèm đối tượng giấy mới: Undo gỡ các đối tượng đó,
    /// Redo đặt lại.</summary>
    private static void GhiNacBanSao(CommandContext ctx, AnhChupTo truoc, List<Entities.Entity> moi)
    {
        var doc = ctx.Document;
        var tang = doc.ActiveConstruct;
        // Filled in when Undo removes the copied objects. Redo then uses it to re-attach the
        // references that removal detached.
        var gobanphong = ReferenceDetach.Empty;
        GhiNacHoanTac(ctx, truoc,
            khiHoanTac: () =>
            {
                // Both actions close over `tang` as it was at record time. If there was no active
                // container, or nothing was copied, there is nothing to remove or restore.
                if (tang is not null && moi.Count > 0)
                    gobanphong = doc.RemoveEntitiesIn(tang, moi, false);
            },
            khiLamLai: () =>
            {
                if (tang is null || moi.Count == 0) return;
                doc.RestoreEntities(tang, moi);
                gobanphong.Undo();
            });
    }


    /// <summary>Đổi tên layout (<c>-Layout Rename old new</c>).</summary>
    public static CommandResult Rename(string cu, string moi, CommandContext ctx)
    {
        TryRename(cu, moi, ctx);
        return CommandResult.Completed;
    }

    /// <summary>
    /// Đổi tên layout cùng thiết lập trang của nó và đối tượng vẽ trên tờ. Trả false nếu tên mới
    /// trùng hoặc là Model.
    /// </summary>
    public static bool TryRename(string cu, string moi, CommandContext ctx)
    {
        var doc = ctx.Document;
        var truoc = AnhChupTo.Chup(ctx);

        // Đối tượng vẽ trên tờ — giữ lại để Undo/Redo đặt lại tên tờ của chúng.
        var vatCuaTo = NamedLayoutLibrary.DoiTuongCuaTo(doc, cu).ToList();

        // Flushes the live viewports under the old name before `Rename` moves the entry.
        NamedLayoutLibrary.CommitCurrent(doc);

        if (!NamedLayoutLibrary.Rename(doc, cu, moi))
        {
            ctx.Msg($"LAYOUT: không đổi được tên '{cu}' thành '{moi}' (trùng, hoặc là Model).");
            return false;
        }

        // Thiết lập trang mang tên layout đi theo tên mới.
        if (doc.PageSetups.TryGet(cu, out var record) && record is not null)
        {
            // The record is removed under its old key and saved under the new name. This way
            // exactly one record remains.
            doc.PageSetups.Setups.Remove(cu);
            record.Name = moi;
            doc.PageSetups.Save(record);
            // Keeps the active page setup pointing at the renamed record.
            if (string.Equals(doc.ActivePageSetupName, cu, StringComparison.OrdinalIgnoreCase))
                doc.ActivePageSetupName = moi;
        }
        // Thiết lập trang riêng của layout cũng đổi tên.
        string tenRiengCu = PageSetupLibrary.LayoutOwnName(cu);
        if (doc.PageSetups.TryGet(tenRiengCu, out var rieng) && rieng is not null)
        {
            doc.PageSetups.Setups.Remove(tenRiengCu);
            rieng.Name = PageSetupLibrary.LayoutOwnName(moi);
            doc.PageSetups.Save(rieng);
        }

        // CTAB follows the new name only when a paper layout is showing and it is the renamed one.
        if (ctx.Settings.TileMode == 0 && doc.CurrentLayoutName.Equals(moi, StringComparison.OrdinalIgnoreCase))
            ctx.Settings.CtabPath = moi;

        GhiNacHoanTac(ctx, truoc,
            khiHoanTac: () => { foreach (var e in vatCuaTo) e.PaperLayout = cu; },
            khiLamLai: () => { foreach (var e in vatCuaTo) e.PaperLayout = moi; });

        ctx.Msg($"LAYOUT: đã đổi tên '{cu}' thành '{moi}'.");
        ctx.Redraw();
        return true;
    }

    /// <summary>Dời tab layout sang trái (delta &lt; 0) hoặc phải. Trả false nếu không dời được.</summary>
    public static bool TryMove(string ten, int delta, CommandContext ctx)
    {
        var truoc = AnhChupTo.Chup(ctx);
        if (!NamedLayoutLibrary.Move(ctx.Document, ten, delta)) return false;

        GhiNacHoanTac(ctx, truoc);
        ctx.Msg($"LAYOUT: đã dời tờ '{ten.Trim()}' sang {(delta < 0 ? "trái" : "phải")}.");
        ctx.Redraw();
        return true;
    }

    /// <summary>
    /// Lưu một layout thành tệp mẫu: tài liệu mới chỉ chứa layout đó, khung nhìn, thiết lập trang
    /// và đối tượng vẽ trên tờ.
    /// </summary>
    public static CommandResult SaveAsTemplate(string ten, string path, CommandContext ctx)
    {
        var doc = ctx.Document;
        NamedLayoutLibrary.CommitCurrent(doc);
        if (!doc.NamedLayouts.TryGetValue(ten, out var khung))
        {
            ctx.Msg($"LAYOUT: không có layout '{ten}'.");
            return CommandResult.Completed;
        }
        if (ctx.SaveProjectDocument is null)
        {
            ctx.Msg("LAYOUT SA: chưa nối bộ ghi tệp bản vẽ (App chưa wire SaveProjectDocument).");
            return CommandResult.Completed;
        }

        var mau = ProjectDocument.CreateDefault();
        mau.Name = ten;
        // Clears the default layouts so the file holds only the layout being saved.
        mau.NamedLayouts.Clear();
        mau.NamedLayouts[ten] = khung.Select(v => v.Copy()).ToList<PaperViewportStub>();
        // The template document opens on Model. It holds only the one paper layout, under its own
        // name.
        mau.CurrentLayoutName = "Model";
        if (doc.PageSetups.TryGet(ten, out var record) && record is not null)
            mau.PageSetups.Save(record);

        ChepBanRieng(doc.PageSetups, ten, mau.PageSetups, ten);
        ChepDoiTuongGiay(mau, NamedLayoutLibrary.DoiTuongCuaTo(doc, ten), ten);

        try
        {
            var pha = Path.GetDirectoryName(path);
            // Creates the missing folders in the path first. Any failure here or in saving is
            // reported and the command ends.
            if (!string.IsNullOrEmpty(pha)) Directory.CreateDirectory(pha);
            ctx.SaveProjectDocument!(mau, path);
        }
        catch (Exception ex)
        {
            ctx.Msg($"LAYOUT SA: không ghi được tệp mẫu — {ex.Message}");
            return CommandResult.Completed;
        }

        ctx.Msg($"LAYOUT: đã lưu layout '{ten}' thành mẫu {path}");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Lấy một layout từ tài liệu mẫu vào bản vẽ; trùng tên thì đặt tên bản sao mặc định.
    /// </summary>
    public static CommandResult ImportFromTemplate(ProjectDocument mau, string ten, CommandContext ctx)
    {
        var doc = ctx.Document;
        if (!mau.NamedLayouts.TryGetValue(ten, out var khung))
        {
            ctx.Msg($"LAYOUT T: tệp mẫu không có layout '{ten}'.");
            return CommandResult.Completed;
        }

        // On a name clash the layout comes in as a copy name. For example, with "A1" present,
        // template "A1" becomes "A1 (2)", or "A1 (3)" if that is taken.
        string tenDich = doc.NamedLayouts.ContainsKey(ten) ? TenBanSaoMacDinh(doc, ten) : ten;

        var truoc = AnhChupTo.Chup(ctx);
        // Commits the open layout's live viewports before a new layout is added.
        NamedLayoutLibrary.CommitCurrent(doc);
        if (!NamedLayoutLibrary.Create(doc, tenDich))
        {
            ctx.Msg($"LAYOUT T: không tạo được layout '{tenDich}'.");
            return CommandResult.Completed;
        }
        // New Ids, so viewports brought in from the template cannot clash with Ids already in the
        // drawing.
        doc.NamedLayouts[tenDich] = khung.Select(v => v.Copy() with { Id = Guid.NewGuid() }).ToList<PaperViewportStub>();
        if (mau.PageSetups.TryGet(ten, out var record) && record is not null)
        {
            var ban = record.Clone();
            ban.Name = tenDich;
            doc.PageSetups.Save(ban);
        }
        ChepBanRieng(mau.PageSetups, ten, doc.PageSetups, tenDich);
        var moi = ChepDoiTuongGiay(doc, NamedLayoutLibrary.DoiTuongCuaTo(mau, ten), tenDich);

        GhiNacBanSao(ctx, truoc, moi);
        ctx.Msg($"LAYOUT: đã lấy layout '{ten}' từ mẫu thành '{tenDich}' ({doc.NamedLayouts[tenDich].Count} khung nhìn, {moi.Count} đối tượng giấy).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Nhân bản các đối tượng giấy sang tờ đích trong tài liệu đích; trả về các bản mới.</summary>
    private static List<Entity> ChepDoiTuongGiay(ProjectDocument dich, IEnumerable<Entity> nguon, string toDich)
    {
        var them = new List<Entity>();
        // The source is listed up front because it can come from the same document that
        // `AddEntity` is adding to.
        foreach (var goc in nguon.ToList())
        {
            var ban = goc.CloneEntity();
            // Copies are placed on the target sheet. For example, copying from "A1" to "A1 (2)"
            // gives every clone PaperLayout = "A1 (2)".
            ban.PaperLayout = toDich;
            dich.AddEntity(ban);
            them.Add(ban);
        }
        return them;
    }

    #region liệt kê
    /// <summary>
    /// Liệt kê các layout, đánh dấu <c>*</c> layout đang mở, kèm số khung nhìn của mỗi paper layout.
    /// </summary>
    public static CommandResult List(CommandContext ctx)
    {
        var doc = ctx.Document;
        var tenTo = NamedLayoutLibrary.Names(doc).ToList();
        // Counts only paper layouts. The listed names also include Model.
        int countpaper = doc.NamedLayouts.Count;
        ctx.Msg($"LAYOUT: {countpaper} paper layout(s) + Model.");
        foreach (var ten in tenTo)
        {
            string note = ten.Equals(doc.CurrentLayoutName, StringComparison.OrdinalIgnoreCase) ? " *" : "";
            // Model has no entry in `NamedLayouts`, so it is printed without a viewport count.
            if (NamedLayoutLibrary.IsModelLayout(ten))
                ctx.Msg($"  {ten}{note}");
            else
            {
                int vp = note.Length > 0 ? doc.PaperViewports.Count : doc.NamedLayouts[ten].Count;
                ctx.Msg($"  {ten} ({vp} viewport(s)){note}");
            }
        }
        return CommandResult.Completed;
    }
    #endregion
    
    #region Message-format

    public static string FormatCreatedMessage(string name, int viewportCount) =>
        $"LAYOUT: created layout '{name}' ({viewportCount} viewport(s)).";

    public static string FormatSetMessage(string name, int viewportCount)
    {
        if (!NamedLayoutLibrary.IsModelLayout(name))
            return $"LAYOUT: switched to '{name}' ({viewportCount} viewport(s), TILEMODE=0).";
        else
            return $"LAYOUT: switched to '{name}' (model space).";
    }

    public static string FormatDeletedMessage(string name) => $"LAYOUT: deleted layout '{name}'.";

    #endregion

    /// <summary>
    /// Ảnh chụp trạng thái layout của bản vẽ (các tờ, khung nhìn, thiết lập trang, TILEMODE, CTAB)
    /// để hoàn tác / làm lại.
    /// </summary>
    internal sealed class AnhChupTo
    {
        /// <summary>
        /// The snapshot holds its own copies of every viewport list and page setup. Later edits to
        /// the document then cannot change what Undo or Redo will restore.
        /// </summary>
        private readonly List<(string, List<PaperViewportStub>)> _to;
        private readonly string _toHienHanh;
        private readonly List<PaperViewportStub> _khungSong;
        private readonly Guid? _khungDangVao;
        private readonly List<PageSetupRecord> _pageSetups;
        private readonly string? _pageSetupHienHanh;
        private readonly int _tileMode;
        private readonly string _ctab;

        private AnhChupTo(CommandContext ctx)
        {
            var doc = ctx.Document;
            _to = doc.NamedLayouts.Select(kv => (kv.Key, ChepKhung(kv.Value))).ToList();
            _toHienHanh = doc.CurrentLayoutName;
            _khungSong = ChepKhung(doc.PaperViewports);
            _khungDangVao = doc.ActivePaperViewportId;
            _pageSetups = doc.PageSetups.Setups.Values.Select(p => p.Clone()).ToList();
            _pageSetupHienHanh = doc.ActivePageSetupName;
            _tileMode = ctx.Settings.TileMode;
            _ctab = ctx.Settings.CtabPath;
        }

        private static List<PaperViewportStub> ChepKhung(IEnumerable<PaperViewportStub> nguon) =>
            nguon.Select(v => v.Copy()).ToList();

        public static AnhChupTo Chup(CommandContext ctx) => new AnhChupTo(ctx);

        /// <summary>
        /// Copies again on each restore, so the same snapshot can be restored many times (Undo,
        /// Redo, Undo…) without the document sharing instances with it.
        /// </summary>
        public void TraVe(CommandContext ctx)
        {
            var doc = ctx.Document;
            doc.NamedLayouts.Clear();
            foreach (var (ten, khung) in _to)
                doc.NamedLayouts[ten] = ChepKhung(khung);

            doc.PaperViewports.Clear();
            foreach (var v in ChepKhung(_khungSong))
                doc.PaperViewports.Add(v);

            doc.CurrentLayoutName = _toHienHanh;
            doc.ActivePaperViewportId = _khungDangVao;

            doc.PageSetups.Setups.Clear();
            foreach (var p in _pageSetups)
                doc.PageSetups.Save(p.Clone());
            // Restores the active page setup name exactly as captured, including null.
            doc.ActivePageSetupName = _pageSetupHienHanh!;

            ctx.Settings.TileMode = _tileMode;
            ctx.Settings.CtabPath = _ctab;
        }
    }
}

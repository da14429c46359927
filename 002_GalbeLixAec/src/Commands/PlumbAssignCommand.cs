using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// <c>PLUMBASSIGN</c> — đấu các thiết bị vệ sinh đang chọn vào một tuyến ống: ống cấp ghi vào chờ
/// cấp, ống thoát ghi vào chờ thoát. Không có tuyến thì gỡ thiết bị khỏi cả hai hệ.
/// </summary>
public sealed class PlumbAssignCommand : CadCommandBase
{
    private bool _choTen;

    public override string Name => "PLUMBASSIGN";

    public override void Start(CommandContext ctx)
    {
        _choTen = false;
        // Fixtures are read from the current selection, not stored, so the list reflects the
        // selection at the time of each call.
        var thietBi = ctx.Document.SelectedEntities().OfType<AecPlumbingFixture>().ToList();
        if (thietBi.Count == 0)
        {
            ctx.Msg("PLUMBASSIGN: chưa chọn thiết bị vệ sinh nào. Chọn trước rồi gọi lại lệnh.");
            ctx.Commands?.ReleaseActive();
            return;
        }

        // A single selected run is used directly without prompting; several runs are refused below
        // as ambiguous.
        if (PlumbShared.SelectedPipe(ctx) is { } dang)
        {
            Dau(ctx, thietBi, dang);
            ctx.Commands?.ReleaseActive();
            return;
        }

        // Tập chọn có NHIỀU tuyến thì không rõ đấu vào tuyến nào.
        var nTuyen = ctx.Document.SelectedEntities().OfType<AecPipeRun>().Count();
        if (nTuyen > 1)
        {
            ctx.Msg($"PLUMBASSIGN: tập chọn có {nTuyen} tuyến ống, không rõ đấu vào tuyến nào.");
            ctx.Commands?.ReleaseActive();
            return;
        }

        _choTen = true;
        ExpectsFreeText = true;
        Prompt = "Tên tuyến ống để đấu vào (Enter = gỡ khỏi cả hai hệ):";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text typed outside the name question cancels the command.
        if (!_choTen) return CommandResult.Cancelled;
        var t = (text ?? "").Trim();
        var thietBi = ctx.Document.SelectedEntities().OfType<AecPlumbingFixture>().ToList();
        // An empty name removes the fixtures from both systems, the same as pressing Enter.
        if (t.Length == 0) return Dau(ctx, thietBi, null);

        // Không có tuyến tên đó thì trả về danh sách tên đang có để người dùng gõ lại cho đúng,
        // chứ không đoán.
        var chon = PlumbShared.FindByName(ctx, t);
        if (chon is null)
        {
            // Unnamed runs are left out of the list because they cannot be picked by name.
            var danhSach = System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(PlumbShared.Pipes(ctx), p => p.Name), x => x.Length > 0).ToList();
            ctx.Msg($"Không có tuyến ống tên \"{t}\"." +
                    (danhSach.Count == 0 ? " Bản vẽ chưa có ống nào — chạy PLUMBPIPE trước."
                                         : " Đang có: " + string.Join(", ", danhSach) + "."));
            return CommandResult.Continue;
        }
        return Dau(ctx, thietBi, chon);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (!_choTen) return CommandResult.Completed;
        var thietBi = ctx.Document.SelectedEntities().OfType<AecPlumbingFixture>().ToList();
        return Dau(ctx, thietBi, null);
    }

    private CommandResult Dau(CommandContext ctx, List<AecPlumbingFixture> thietBi, AecPipeRun? ong)
    {
        // Checked before the undo group opens, so a vent run changes nothing.
        if (ong is { SystemKind: PipeSystem.Vent })
        {
            // Ống thông hơi đấu vào tuyến thoát, không đấu thẳng vào thiết bị.
            ctx.Msg($"PLUMBASSIGN: {ong.Name} là ống thông hơi — thông hơi đấu vào tuyến thoát chứ "
                  + $"không đấu thẳng vào thiết bị. Chọn tuyến thoát rồi gọi lại lệnh.");
            return CommandResult.Cancelled;
        }

        // All fixture changes fall into one undo group; finally closes the group even if an
        // exception is thrown part way.
        ctx.Undo.BeginGroup();
        try
        {
            foreach (var f in thietBi)
            {
                var before = f.CloneEntity();
                // Detaching clears both links, while attaching sets only the supply or the drain
                // link and leaves the other untouched.
                if (ong is null) f.SupplyPipeId = f.DrainPipeId = Guid.Empty;
                else if (ong.IsSupply) f.SupplyPipeId = ong.Id;
                else f.DrainPipeId = ong.Id;
                ctx.PushGeometryUndo(f, before, f.CloneEntity(), Name);
            }
        }
        finally { ctx.Undo.EndGroup(Name); }

        if (ong is null)
        {
            ctx.Msg($"PLUMBASSIGN: gỡ {thietBi.Count} thiết bị khỏi cả ống cấp lẫn ống thoát.");
        }
        else
        {
            var v = ong.Tally(ctx.Document.ActiveEntities.ToList());
            var vai = ong.IsSupply ? "chờ cấp" : "chờ thoát";
            var nhoHon = v.Undersized ? $" Ống D{ong.DiameterMm:0} NHỎ HƠN CHỜ lớn nhất D{v.LargestStubMm:0} nó đang phục vụ." : "";
            ctx.Msg($"PLUMBASSIGN: đấu {vai} của {thietBi.Count} thiết bị vào {ong.Name}. "
                  + $"Tuyến này giờ phục vụ {v.FixtureCount} thiết bị.{nhoHon}");
            // Đấu NHẦM hệ thoát vẫn đấu thành công — chỉ báo chứ không chặn.
            if (ong.IsDrain)
            {
                // Only drain runs are checked; wrong-system fixtures stay connected, and at most
                // six are named in the message.
                var sai = System.Linq.Enumerable.Where(thietBi, f => !QuyTacHeOng.ThoatDungHe(f.Kind, ong.SystemKind)).ToList();
                if (sai.Count > 0)
                    ctx.Msg($"PLUMBASSIGN: {sai.Count} thiết bị không thuộc hệ {ong.SystemLabel} — "
                          + string.Join(", ", sai.Take(6).Select(f => string.IsNullOrWhiteSpace(f.Tag) ? f.KindLabel : f.Tag.Trim()))
                          + ". PLUMBCHECK sẽ báo đấu nhầm hệ.");
            }
        }
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

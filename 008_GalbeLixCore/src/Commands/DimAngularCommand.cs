using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Kích thước góc. Chọn một CUNG thì tâm cung là đỉnh, hai đầu <c>Start</c>/<c>End</c> là hai tia.
    /// Chọn một ĐƯỜNG TRÒN thì tâm là đỉnh, điểm bấm chiếu lên vành là đầu thứ nhất, rồi chỉ đầu thứ hai.
    /// Chọn hai nét (LINE hoặc đoạn thẳng của POLYLINE) thì đỉnh là giao điểm hai đường thẳng vô hạn
    /// chứa chúng. Enter thay cho chọn nét để chỉ đỉnh và hai đầu góc bằng điểm.
    /// Flow:
    /// 1. click nét 1 (nhận LINE/POLYLINE/ARC/CIRCLE);
    /// 2. click nét 2 — bấm lại đúng nét thứ nhất thì phải chọn nét khác;
    /// 3. <see cref="SnapEngine.TryIntersectInfinite"/> cho ra đỉnh góc; hướng mỗi nét tính từ đỉnh
    ///    về phía điểm đã bấm cho ra hai tia;
    /// 4. chỉ vị trí cung kích thước (M/T/A cho chữ, Q khoá cung phần tư).
    /// </summary>
    public sealed class DimAngularCommand : CadCommandBase
    {
        private Phase _phase = Phase.Select;
        private Vec2 _vertex;
        private Vec2 _ray1;
        private Vec2 _ray2;
        // Hai nét đã bấm lúc chọn; mỗi tia đi từ đỉnh ra ít nhất tới đầu xa hơn của nét đó.
        private NetChon? _net1, _net2;
        private readonly DimTextOption _textOption = new();
        private bool _quadrantLocked;

        public override string Name => "DIMANGULAR";

        public override void Start(CommandContext ctx)
        {
            _phase = Phase.Select;
            _net1 = _net2 = null;
            _textOption.Reset();
            _quadrantLocked = false;
            ExpectsNumericText = false;
            RubberBandFrom = null;
            Prompt = "Chọn cung, tròn, nét hoặc <chỉ đỉnh>:";
            ctx.Msg("DIMANGULAR — kích thước góc: hai nét, một cung, một đường tròn; Enter để chỉ đỉnh và hai đầu góc");
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            switch (_phase)
            {
                case Phase.Select:
                    _phase = Phase.Vertex;
                    RubberBandFrom = null;
                    Prompt = "Chỉ đỉnh góc:";
                    return CommandResult.Continue;
                case Phase.Text:
                    // Enter while a text option is waiting sends it empty text, so the option can
                    // finish with its default.
                    if (_textOption.Awaiting) return OnText("", ctx);
                    break;
            }
            ctx.Msg("DIMANGULAR: cần một điểm (hoặc Esc để huỷ).");
            return CommandResult.Continue;
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            if (_phase != Phase.Text) { ctx.Msg("DIMANGULAR: " + (_phase is Phase.Select or Phase.SecondLine ? "bấm lên cung, đường tròn hay nét — hoặc Enter để chỉ đỉnh." : "chỉ một điểm.")); return CommandResult.Continue; }
            string trimmed = (text ?? "").Trim();
            // Q toggles the lock only when no option is waiting. Otherwise a typed Q counts as the
            // option's answer.
            if (!_textOption.Awaiting && (trimmed.Equals("Q", StringComparison.OrdinalIgnoreCase) ||
                                          trimmed.Equals("QUADRANT", StringComparison.OrdinalIgnoreCase)))
            {
                _quadrantLocked = !_quadrantLocked;
                ctx.Msg("DIMANGULAR: khoá cung phần tư = " + (_quadrantLocked ? "bật" : "tắt") + ".");
                return CommandResult.Continue;
            }
            switch (_textOption.Handle(text, ctx, Name, out var prompt))
            {
                case DimOptionResult.AskMore:
                    ExpectsNumericText = true;
                    Prompt = prompt;
                    return CommandResult.Continue;
                case DimOptionResult.Done:
                    PromptText();
                    return CommandResult.Continue;
                default:
                    ctx.Msg("DIMANGULAR: chỉ một điểm, hoặc M / T / A / Q.");
                    return CommandResult.Continue;
            }
        }

        private void PromptText()
        {
            _phase = Phase.Text;
            ExpectsNumericText = false;
            // The rubber band runs from the vertex so the user sees where the dimension arc will
            // fall.
            RubberBandFrom = _vertex;
            Prompt = "Chỉ vị trí cung kích thước hoặc [M=sửa chữ/T=chữ/A=góc chữ/Q=cung phần tư]:";
        }

        public override CommandResult OnPoint(Vec2 point, CommandContext ctx) => _phase switch
        {
            Phase.Select => OnSelect(point, ctx),
            Phase.SecondLine => OnSecondLine(point, ctx),
            Phase.CircleSecond => OnCircleSecond(point, ctx),
            Phase.Vertex => OnPickVertex(point, ctx),
            Phase.Ray1 => OnPickRay1(point, ctx),
            Phase.Ray2 => OnPickRay2(point, ctx),
            Phase.Text => OnPlaceText(point, ctx),
            _ => CommandResult.Cancelled
        };

        private CommandResult OnSelect(Vec2 point, CommandContext ctx)
        {
            var picked = NetDuoiConTro(ctx, point, out var net);
            if (picked == null)
            {
                ctx.Msg("DIMANGULAR: không trúng cung, đường tròn hay nét nào — chọn lại, hoặc Enter để chỉ đỉnh.");
                return CommandResult.Continue;
            }
            if (picked is CadArc arc)
                return ChonCung(arc, ctx);
            if (picked is CadCircle circle)
            {
                // Đường tròn: tâm làm đỉnh góc, điểm bấm chiếu lên vành làm đầu thứ nhất,
                // đầu thứ hai chỉ tiếp theo.
                _vertex = circle.Center;
                // The first end lies on the rim even if the click was inside or outside the
                // circle. OnCircleSecond relies on this to recover the radius.
                _ray1 = ChieuLenVong(circle.Center, circle.Radius, point);
                _phase = Phase.CircleSecond;
                RubberBandFrom = circle.Center;
                Prompt = "Chỉ đầu thứ hai của góc:";
                return CommandResult.Continue;
            }
            // Only LINE and straight-segment POLYLINE picks reach here. For those, NetDuoiConTro
            // always sets net, so _net1 is non-null from now on.
            _net1 = net;
            _phase = Phase.SecondLine;
            Prompt = "Chọn nét thứ hai:";
            return CommandResult.Continue;
        }

        private CommandResult ChonCung(CadArc arc, CommandContext ctx)
        {
            if (!arc.TryGetCircle(out var center, out _))
            {
                ctx.Msg("DIMANGULAR: cung này thẳng hàng, không có tâm để làm đỉnh — chọn hình khác.");
                return CommandResult.Continue;
            }
            _vertex = center;
            _ray1 = arc.Start;
            _ray2 = arc.End;
            PromptText();
            return CommandResult.Continue;
        }

        private CommandResult OnSecondLine(Vec2 point, CommandContext ctx)
        {
            var picked = NetDuoiConTro(ctx, point, out var net);
            if (picked == null || net == null) { ctx.Msg("DIMANGULAR: không trúng nét nào — chọn nét thứ hai."); return CommandResult.Continue; }
            var second = net.Value;
            var first = _net1!.Value;
            // A matching Id alone is not enough, because two segments of one polyline share the
            // Id. The endpoints must match too before the pick is rejected.
            if (second.Id == first.Id && Vec2.Distance(second.A, first.A) < 1e-9 && Vec2.Distance(second.B, first.B) < 1e-9)
            {
                ctx.Msg("DIMANGULAR: đó là nét thứ nhất — chọn nét khác.");
                return CommandResult.Continue;
            }
            if (!SnapEngine.TryIntersectInfinite(first.A, first.B, second.A, second.B, out var vertex))
            {
                ctx.Msg("DIMANGULAR: hai nét song song, không có đỉnh góc — chọn nét thứ hai khác.");
                return CommandResult.Continue;
            }
            _net2 = second;
            _vertex = vertex;
            // A radius of 0 lets each ray reach the far end of its own line on the chosen side.
            DatTiaTheoGoc(vertex, ChieuVe(first, vertex), ChieuVe(second, vertex), 0);
            PromptText();
            return CommandResult.Continue;
        }

        private CommandResult OnCircleSecond(Vec2 point, CommandContext ctx)
        {
            // _ray1 was projected onto the rim, so its distance from the center is the circle's
            // radius.
            var radius = Vec2.Distance(_vertex, _ray1);
            // A click on the center has no direction. Without this check the second end would
            // silently fall at +X.
            if (Vec2.Distance(point, _vertex) < 1e-9)
            {
                ctx.Msg("DIMANGULAR: đầu thứ hai trùng tâm đường tròn — chỉ điểm khác.");
                return CommandResult.Continue;
            }
            _ray2 = ChieuLenVong(_vertex, radius, point);
            PromptText();
            return CommandResult.Continue;
        }

        private CommandResult OnPickVertex(Vec2 point, CommandContext ctx)
        {
            _vertex = point;
            _phase = Phase.Ray1;
            RubberBandFrom = point;
            Prompt = "Chỉ đầu thứ nhất của góc:";
            return CommandResult.Continue;
        }

        private CommandResult OnPickRay1(Vec2 point, CommandContext ctx)
        {
            if (Vec2.Distance(_vertex, point) < 1e-9) { ctx.Msg("DIMANGULAR: chọn điểm khác đỉnh."); return CommandResult.Continue; }
            _ray1 = point;
            _phase = Phase.Ray2;
            RubberBandFrom = _vertex;
            Prompt = "Chỉ đầu thứ hai của góc:";
            return CommandResult.Continue;
        }

        private CommandResult OnPickRay2(Vec2 point, CommandContext ctx)
        {
            if (Vec2.Distance(_vertex, point) < 1e-9) { ctx.Msg("DIMANGULAR: chọn điểm khác đỉnh."); return CommandResult.Continue; }
            _ray2 = point;
            PromptText();
            return CommandResult.Continue;
        }

        private CommandResult OnPlaceText(Vec2 point, CommandContext ctx)
        {
            // Only the two-line mode re-derives the rays from where the text is placed. Arc,
            // circle and point modes keep the rays already picked.
            if (_net1 is { } first && _net2 is { } second)
            {
                var dv = point - _vertex;
                // dv is split as first.Huong*a + second.Huong*b. The signs of a and b pick which
                // of the four angles between the lines contains the text point. For example, a =
                // -2 and b = 3 flips ray 1 and keeps ray 2. With the quadrant locked, the sides
                // come from the original clicks instead.
                if (!_quadrantLocked && dv.Length > 1e-9 && TryTachTheoHaiHuong(dv, first.Huong, second.Huong, out var a, out var b))
                    DatTiaTheoGoc(_vertex, a >= 0 ? first.Huong : -first.Huong, b >= 0 ? second.Huong : -second.Huong, dv.Length);
                else
                    DatTiaTheoGoc(_vertex, ChieuVe(first, _vertex), ChieuVe(second, _vertex), dv.Length);
            }
            var dim = BuildAngularDimension(_vertex, _ray1, _ray2, point, ctx);
            // In two-line mode the rays already bound the text point's angle, so IsReflex is
            // decided only for the other modes.
            if (_net1 == null || _net2 == null) dim.IsReflex = CadDimension.NamPhiaBu(_vertex, _ray1, _ray2, point);
            _textOption.ApplyTo(dim);
            if (_quadrantLocked) dim.StyleOverrides["quadrant"] = "1";
            ColorCommand.ApplyCurrentColor(dim, ctx);
            LinetypeCommand.ApplyCurrentLinetype(dim, ctx);
            ctx.AddWithUndo(dim, Name);
            ctx.Msg("Kích thước góc = " + dim.Measurement.ToString("0.####", CultureInfo.InvariantCulture) + "°");
            return CommandResult.Completed;
        }

        /// <summary>
        /// Đặt <see cref="_ray1"/>/<see cref="_ray2"/> theo hướng đơn vị của mỗi nét, cách đỉnh bằng phần
        /// nét về phía đó hoặc tối thiểu <paramref name="banKinh"/>; nếu vẫn trùng đỉnh thì lấy 100.
        /// </summary>
        private void DatTiaTheoGoc(Vec2 dinh, Vec2 huong1, Vec2 huong2, double banKinh)
        {
            // Each ray reaches the farther of the text distance and the line's extent on that
            // side. For example, a line reaching 40 past the vertex with the text at 25 gives a
            // ray of length 40.
            _ray1 = dinh + huong1 * Math.Max(banKinh, DoDaiVePhia(_net1.Value, dinh, huong1));
            _ray2 = dinh + huong2 * Math.Max(banKinh, DoDaiVePhia(_net2.Value, dinh, huong2));
            // Both lengths can be 0 when the line ends at the vertex and the text sits on it. A
            // fixed length of 100 keeps the ray from collapsing onto the vertex.
            if (Vec2.Distance(_ray1, dinh) < 1e-9) _ray1 = dinh + huong1 * 100;
            if (Vec2.Distance(_ray2, dinh) < 1e-9) _ray2 = dinh + huong2 * 100;
        }

        /// <summary>
        /// Hướng đơn vị của nét, lấy dấu theo phía của điểm đã bấm so với <paramref name="dinh"/>;
        /// bấm đúng trên đỉnh thì lấy dấu theo tổng hình chiếu hai đầu nét.
        /// </summary>
        private static Vec2 ChieuVe(NetChon net, Vec2 dinh)
        {
            var huong = net.Huong;
            var tuDinhBam = Vec2.Dot(net.DiemBam - dinh, huong);
            // A click exactly at the vertex gives no side. The line's endpoints decide it instead,
            // favoring the side where the line extends further.
            if (Math.Abs(tuDinhBam) < 1e-9)
            {
                // Bấm đúng trên đỉnh: theo phía mà hai đầu nét cùng nghiêng về.
                tuDinhBam = Vec2.Dot(net.B - dinh, huong) + Vec2.Dot(net.A - dinh, huong);
            }
            return tuDinhBam >= 0 ? huong : -huong;
        }

        private static double DoDaiVePhia(NetChon net, Vec2 dinh, Vec2 huong)
            => Math.Max(0, Math.Max(Vec2.Dot(net.A - dinh, huong), Vec2.Dot(net.B - dinh, huong)));

        /// <summary>Phân tích <paramref name="w"/> thành u*<i>a</i> + v*<i>b</i> bằng quy tắc Cramer.</summary>
        private static bool TryTachTheoHaiHuong(Vec2 w, Vec2 u, Vec2 v, out double a, out double b)
        {
            a = b = 0;
            var det = Vec2.Cross(u, v);
            // The product of the cross terms is near zero for nearly parallel directions. In that
            // case the caller falls back to the clicked sides.
            if (Math.Abs(det) < 1e-12) return false;
            a = Vec2.Cross(w, v) / det;
            b = Vec2.Cross(u, w) / det;
            return true;
        }

        /// <summary>Chiếu điểm bấm lên vòng tròn <paramref name="banKinh"/> quanh <paramref name="tam"/> theo hướng tâm -> điểm bấm.</summary>
        private static Vec2 ChieuLenVong(Vec2 tam, double banKinh, Vec2 p)
        {
            var huong = (p - tam).Normalized();
            // A point at the center has no direction, so +X is used to keep the result on the rim.
            if (huong.Length < 1e-9) huong = new Vec2(1, 0);
            return tam + huong * banKinh;
        }

        /// <summary>
        /// Tìm LINE/POLYLINE/ARC/CIRCLE gần điểm bấm nhất. Với LINE và đoạn thẳng gần nhất của POLYLINE
        /// thì trả thêm <paramref name="net"/>; POLYLINE không có đoạn thẳng nào thì trả null.
        /// </summary>
        private static Entity? NetDuoiConTro(CommandContext ctx, Vec2 point, out NetChon? net)
        {
            net = null;
            // The pick tolerance is in drawing units. It scales with the camera, and the pick box
            // counts as at least 1.
            double pickW = ctx.Camera.Scale * Math.Max(1, ctx.Settings.PickBox);
            Entity? best = null;
            double bestD = double.MaxValue;
            foreach (var e in SelectionService.PickEntities(ctx.Document, point, pickW, ctx.Settings, false, true, false))
            {
                if (e is not (CadLine or CadPolyline or CadArc or CadCircle)) continue;
                var d = TrimExtendOps.KhoangCachToi(e, point);
                // Ties within 1e-9 go to the entity listed later.
                if (d <= bestD + 1e-9) { bestD = Math.Min(bestD, d); best = e; }
            }
            switch (best)
            {
                case CadLine line:
                    net = new NetChon(line.Id, line.Start, line.End, point);
                    break;
                case CadPolyline pl:
                    var bestSeg = double.MaxValue;
                    foreach (var (a, b, bulge) in pl.Segments())
                    {
                        // Bulged polyline segments are arcs, and a line direction cannot be taken
                        // from them.
                        if (Math.Abs(bulge) > 1e-9) continue; // chỉ đoạn thẳng, cung tròn phồng bỏ qua
                        var d = CadLine.PointToSegmentDistance(point, a, b);
                        if (d >= bestSeg) continue;
                        bestSeg = d;
                        net = new NetChon(pl.Id, a, b, point);
                    }
                    // A polyline made only of arc segments counts as no hit, so the caller asks
                    // again.
                    if (net == null) return null;
                    break;
            }
            return best;
        }

        /// <summary>Dựng kích thước góc từ đỉnh, hai điểm trên hai tia và vị trí chữ.</summary>
        public static CadDimension BuildAngularDimension(Vec2 vertex, Vec2 ray1, Vec2 ray2, Vec2 textPoint, CommandContext ctx)
        {
            var dim = new CadDimension
            {
                Start = vertex,
                End = ray1,
                DimLinePoint = ray2,
                TextPoint = textPoint,
                IsAngular = true,
                Aligned = false,
                LayerId = DimlayerCommand.ResolveDimensionLayerId(ctx),
                LevelId = ctx.Document.ActiveLevelId
            };
            DimStyleCommand.ApplyCurrentStyle(dim, ctx);
            return dim;
        }

        private enum Phase { Select, SecondLine, CircleSecond, Vertex, Ray1, Ray2, Text }

        /// <summary>Một nét đã bấm: Id để nhận ra khi bấm lại đúng nét cũ, hướng suy ra từ hai đầu nét.</summary>
        private readonly record struct NetChon(Guid Id, Vec2 A, Vec2 B, Vec2 DiemBam)
        {
            /// <summary>
            /// The direction runs from A to B. ChieuVe and the quadrant split choose the sign used.
            /// </summary>
            public Vec2 Huong => (B - A).Normalized();
        }
    }
}

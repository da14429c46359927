/*
 * Implements the linear and aligned dimension command plus the commands that set several dimension
 * variables. DimLinearCommand is a state machine: the host calls Start, then OnPoint, OnText and
 * OnEnter in any mix, and _phase decides what each input means until Create adds a CadDimension
 * and returns Completed. The endpoints come from two picked points or from a picked line or
 * polyline segment. The other commands are one-prompt setters that read and write fields of
 * ctx.Settings, and their static helpers can also be called without running the command. All of
 * them report through ctx.Msg and finish by returning Completed, or return Continue while they
 * still need input.
 */
using System;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands
{
    public sealed class DimLinearCommand : CadCommandBase
    {
        /// <summary>
        /// Chosen by the constructor. When set, the Location prompt offers no H/V/R options, the
        /// constraint stays Auto, and Create never sets ExtOriginEnd.
        /// </summary>
        private bool _aligned;
        /// <summary>
        /// Current step of the command; OnPoint, OnText and OnEnter each branch on it.
        /// </summary>
        private Phase _phase;
        /// <summary>
        /// First and second measured points. They stay null until picked, and Create cancels if
        /// either is still null.
        /// </summary>
        private Vec2? _a;
        private Vec2? _b;
        /// <summary>
        /// Set only when the endpoints come from an object pick, and then used by Create to try
        /// associating the dimension with that entity. The segment index is 0 for a CadLine and
        /// counts from the first segment for a polyline.
        /// </summary>
        private Entity _host;
        private int _hostSegment;
        private string _textOverride;
        private double _textAngleDeg;
        private double _rotationDeg;
        /// <summary>
        /// Chooses how Create moves the second point before measuring. It is reset to Auto at Start
        /// and changed only by the H, V and R options.
        /// </summary>
        private LinearConstraint _constraint;

        public override bool BoTapChonSanKhiBatDau => true;
        public override string Name => _aligned ? "DIMALIGNED" : "DIMLINEAR";

        public DimLinearCommand(bool aligned)
        {
            _aligned = aligned;
        }

        /// <summary>
        /// Resets every field so one instance can be run again without carrying over points, host,
        /// text or constraint from a previous run.
        /// </summary>
        public override void Start(CommandContext ctx)
        {
            _phase = Phase.First;
            _b = _a = null;
            _host = null;
            _hostSegment = 0;
            _textOverride = null;
            _textAngleDeg = 0;
            _rotationDeg = 0;
            _constraint = LinearConstraint.Auto;
            ExpectsNumericText = false;
            Prompt = "Chỉ gốc đường gióng thứ nhất <Enter để chọn đối tượng>:";
            ctx.Msg(Name);
        }

        /// <summary>
        /// Shared return point for the text, angle and rotation sub-prompts. It clears
        /// ExpectsNumericText, which the A and R options set, so the location step accepts keywords
        /// again.
        /// </summary>
        private void PromptLocation()
        {
            _phase = Phase.Location;
            ExpectsNumericText = false;
            Prompt = _aligned
                ? "Chỉ vị trí đường dim hoặc [M=sửa chữ/T=chữ/A=góc chữ]:"
                : "Chỉ vị trí đường dim hoặc [M=sửa chữ/T=chữ/A=góc chữ/H=ngang/V=đứng/R=xoay]:";
        }

        /// <summary>
        /// Enter is read per phase. On the first point it switches to picking an object. In
        /// AskRotation it applies 0, the default shown in that prompt. In AskText or AskAngle it
        /// goes back to the location prompt and leaves the earlier value as it was. In any other
        /// phase it cancels the command.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx)
        {
            if (_phase == Phase.First)
            {
                _phase = Phase.PickObject;
                Prompt = "Chọn đối tượng để ghi kích thước:";
                return CommandResult.Continue;
            }

            if (_phase == Phase.AskRotation)
            {
                ApplyRotation(0, ctx);
                return CommandResult.Continue;
            }

            if (_phase == Phase.AskText || _phase == Phase.AskAngle)
            {
                PromptLocation();
                return CommandResult.Continue;
            }

            return CommandResult.Cancelled;
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Blank or null text is handled as a press of Enter, so the OnEnter phase rules apply
            // to it as well.
            string input = (text ?? "").Trim();
            if (input.Length == 0) return OnEnter(ctx);

            switch (_phase)
            {
                case Phase.AskText:
                    _textOverride = input;
                    ctx.Msg(Name + ": chữ kích thước = \"" + input + "\".");
                    PromptLocation();
                    return CommandResult.Continue;
                case Phase.AskAngle:
                    // Input that does not parse keeps the command in AskAngle so the user can type
                    // again. The angle in degrees is stored only for Create, which writes it as a
                    // "textangle" style override when it is not zero.
                    if (!NumberInput.TryParse(input, out double angle))
                    {
                        ctx.Msg(Name + ": góc chữ phải là số.");
                        return CommandResult.Continue;
                    }
                    _textAngleDeg = angle;
                    PromptLocation();
                    return CommandResult.Continue;
                case Phase.AskRotation:
                    if (!NumberInput.TryParse(input, out double rotation))
                    {
                        ctx.Msg("DIMLINEAR: góc đường dim phải là số.");
                        return CommandResult.Continue;
                    }
                    ApplyRotation(rotation, ctx);
                    return CommandResult.Continue;
                // At the location step text is taken only as an option keyword. M and T both lead
                // to the same text prompt, and H and V set the constraint without leaving this
                // phase.
                case Phase.Location:
                    if (Key(input, "M", "MTEXT"))
                    {
                        _phase = Phase.AskText;
                        Prompt = "Nhập chữ kích thước (Enter để dùng trị số đo):";
                        return CommandResult.Continue;
                    }
                    if (Key(input, "T", "TEXT"))
                    {
                        _phase = Phase.AskText;
                        Prompt = "Nhập chữ kích thước (Enter để dùng trị số đo):";
                        return CommandResult.Continue;
                    }
                    if (Key(input, "A", "ANGLE"))
                    {
                        _phase = Phase.AskAngle;
                        ExpectsNumericText = true;
                        Prompt = "Góc chữ kích thước:";
                        return CommandResult.Continue;
                    }
                    // The H, V and R options are offered only for DIMLINEAR. For DIMALIGNED these
                    // letters fall through to the usage message.
                    if (!_aligned && Key(input, "H", "HORIZONTAL"))
                    {
                        _constraint = LinearConstraint.Horizontal;
                        ctx.Msg("DIMLINEAR: ghi theo phương ngang.");
                        return CommandResult.Continue;
                    }
                    if (!_aligned && Key(input, "V", "VERTICAL"))
                    {
                        _constraint = LinearConstraint.Vertical;
                        ctx.Msg("DIMLINEAR: ghi theo phương đứng.");
                        return CommandResult.Continue;
                    }
                    if (!_aligned && Key(input, "R", "ROTATED"))
                    {
                        _phase = Phase.AskRotation;
                        ExpectsNumericText = true;
                        Prompt = "Góc đường dim <0>:";
                        return CommandResult.Continue;
                    }
                    ctx.Msg(_aligned
                        ? "DIMALIGNED: chỉ một điểm, hoặc M / T / A."
                        : "DIMLINEAR: chỉ một điểm, hoặc M / T / A / H / V / R.");
                    return CommandResult.Continue;
                // In First, Second and PickObject only a point is accepted, so any text just
                // repeats a hint and the phase stays the same.
                default:
                    ctx.Msg(Name + ": chỉ một điểm.");
                    return CommandResult.Continue;
            }
        }

        /// <summary>
        /// Sets the Rotated constraint together with its angle, so the last of H, V or R chosen
        /// before the location point decides how Create projects. For example, R then 30 keeps a
        /// 30° axis until H or V replaces it.
        /// </summary>
        private void ApplyRotation(double deg, CommandContext ctx)
        {
            _rotationDeg = deg;
            _constraint = LinearConstraint.Rotated;
            ctx.Msg("DIMLINEAR: đường dim xoay " + deg.ToString("0.####", CultureInfo.InvariantCulture) + "°.");
            PromptLocation();
        }

        /// <summary>
        /// Accepts the one-letter form or the whole word in any letter case, for example "h", "H"
        /// or "Horizontal".
        /// </summary>
        private static bool Key(string input, string letter, string word)
        {
            return input.Equals(letter, StringComparison.OrdinalIgnoreCase)
                || input.Equals(word, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A point is accepted only where a location is expected. In AskText, AskAngle or
        /// AskRotation it is ignored, and the phase stays as it was.
        /// </summary>
        public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        {
            switch (_phase)
            {
                case Phase.PickObject:
                    // An object pick fills both endpoints at once and goes straight to the
                    // location step, with the rubber band drawn from the second end.
                    if (!TryPickEnds(ctx, point, out Vec2 a, out Vec2 b, out Entity host, out int segment))
                    {
                        ctx.Msg(Name + ": chưa trúng đối tượng nào lấy được hai đầu mút.");
                        return CommandResult.Continue;
                    }

                    _a = a;
                    _b = b;
                    _host = host;
                    _hostSegment = segment;
                    RubberBandFrom = b;
                    PromptLocation();
                    return CommandResult.Continue;
                case Phase.First:
                    _a = point;
                    RubberBandFrom = point;
                    _phase = Phase.Second;
                    Prompt = "Chỉ gốc đường gióng thứ hai:";
                    return CommandResult.Continue;
                case Phase.Second:
                    _b = point;
                    RubberBandFrom = point;
                    PromptLocation();
                    return CommandResult.Continue;
                case Phase.Location:
                    // The point given here becomes DimLinePoint, and creating the dimension ends
                    // the command.
                    return Create(point, ctx);
                default:
                    return CommandResult.Continue;
            }
        }

        /// <summary>
        /// Returns the two ends of the first hit it finds, together with the entity and segment
        /// index that Create uses for association. The pick tolerance comes from
        /// KhauDoBatDiem.ChonDoiTuong, using the camera and the settings.
        /// </summary>
        private static bool TryPickEnds(CommandContext ctx, Vec2 point, out Vec2 from, out Vec2 to, out Entity host, out int segment)
        {
            from = to = default;
            host = null;
            segment = 0;
            double tol = KhauDoBatDiem.ChonDoiTuong(ctx.Camera, ctx.Settings);

            // Picks a line or polyline segment and dimensions its endpoints.
            CadLine line = ctx.Document.ActiveEntities.OfType<CadLine>().FirstOrDefault(l => l.HitTest(point, tol));
            // Every CadLine is tested before any polyline, so where a line and a polyline overlap
            // under the cursor the line wins. Among lines, the first one in ActiveEntities order
            // is used.
            if (line != null)
            {
                from = line.Start;
                to = line.End;
                host = line;
                return true;
            }

            foreach (CadPolyline polyline in ctx.Document.ActiveEntities.OfType<CadPolyline>())
            {
                int index = 0;
                // index counts the segments in the order Segments() yields them, so it names the
                // segment that was hit. The third item of each tuple is not used here.
                foreach (var (a, b, _) in polyline.Segments())
                {
                    if (CadLine.PointToSegmentDistance(point, a, b) <= tol)
                    {
                        from = a;
                        to = b;
                        host = polyline;
                        segment = index;
                        return true;
                    }
                    index++;
                }
            }

            return false;
        }

        /// <summary>
        /// Create projects the second point according to _constraint, builds the dimension, and
        /// links it to a wall host and to the picked entity where possible. It then applies the
        /// current style, color and linetype, adds the result with undo, and records it as the last
        /// linear dimension.
        /// </summary>
        private CommandResult Create(Vec2 location, CommandContext ctx)
        {
            if (_a == null || _b == null) return CommandResult.Cancelled;
            Vec2 from = _a.Value;
            Vec2 to = _b.Value;
            // Keeps the second point as it was picked before any projection. It is used as the
            // extension line origin and for the association check.
            Vec2 picked = to;
            switch (_constraint)
            {
                // The constraints give these results for from (0,0) and to (3,4). Horizontal gives
                // to = (3,0). Vertical gives to = (0,4). Rotated at 45° uses axis (0.7071,0.7071)
                // and dot 4.95, so to = (3.5,3.5). Auto leaves to unchanged.
                case LinearConstraint.Horizontal: to = new Vec2(to.X, from.Y); break;
                case LinearConstraint.Vertical: to = new Vec2(from.X, to.Y); break;
                case LinearConstraint.Rotated:
                    double angle = _rotationDeg * Math.PI / 180;
                    Vec2 axis = new Vec2(Math.Cos(angle), Math.Sin(angle));
                    to = from + axis * Vec2.Dot(to - from, axis);
                    break;
            }
            // ExtOriginEnd is set only when a projection moved the second point, so its extension
            // line still starts at the picked point. With Auto, or with DIMALIGNED, it stays null.
            var dim = new CadDimension
            {
                Start = from,
                End = to,
                ExtOriginEnd = !_aligned && Vec2.Distance(to, picked) > 1e-9 ? picked : (Vec2?)null,
                DimLinePoint = location,
                Aligned = _aligned,
                TextOverride = _textOverride,
                LayerId = DimlayerCommand.ResolveDimensionLayerId(ctx),
                LevelId = ctx.Document.ActiveLevelId
            };
            // The text angle is stored only when it is non-zero, written with the invariant
            // culture and at most four decimals.
            if (Math.Abs(_textAngleDeg) > 1e-9)
                dim.StyleOverrides["textangle"] = _textAngleDeg.ToString("0.####", CultureInfo.InvariantCulture);
            // The wall lookup uses the measured (possibly projected) points, not the picked ones.
            if (HostedDimensionSync.TryFindHost(ctx.Document, from, to, out Guid hostWallId))
                dim.HostWallId = hostWallId;
            // Association needs four things: an object pick, DimAssoc equal to 2, the segment
            // still existing, and its ends still matching within 1e-9. The comparison uses the
            // picked point, not the projected one, so a Horizontal dimension of a sloped line can
            // still associate.
            if (_host != null && ctx.Settings.DimAssoc == 2
                && DimAssociation.TryGetSegment(_host, _hostSegment, out Vec2 hf, out Vec2 ht)
                && Vec2.Distance(hf, from) < 1e-9 && Vec2.Distance(ht, picked) < 1e-9)
            {
                DimAssociation.Attach(dim, _host, _hostSegment, hf, ht);
            }
            // The current style, color and linetype are applied before AddWithUndo, so the entity
            // is added with them already set.
            DimStyleCommand.ApplyCurrentStyle(dim, ctx);
            ColorCommand.ApplyCurrentColor(dim, ctx);
            LinetypeCommand.ApplyCurrentLinetype(dim, ctx);
            ctx.AddWithUndo(dim, Name);
            ctx.Document.LastLinearDimId = dim.Id;
            return CommandResult.Completed;
        }

        private enum LinearConstraint
        {
            Auto = 0,
            Horizontal = 1,
            Vertical = 2,
            Rotated = 3,
        }

        private enum Phase
        {
            First = 0,
            Second = 1,
            Location = 2,
            PickObject = 3,
            AskText = 4,
            AskAngle = 5,
            AskRotation = 6,
        }
    }

    /// <summary>
    /// DIMLTEX1 — AutoCAD linetype extension 1 cho đường dim.
    /// </summary>
    public sealed class Dimltex1Command : CadCommandBase
    {
        /// <summary>
        /// ResolvePath falls back to this value when the stored setting is null or blank, and
        /// EnsureDefaults puts it in place of a null setting.
        /// </summary>
        public const string DefaultPath = "";
        public override string Name => "DIMLTEX1";

        /// <summary>
        /// The prompt and the status message both show the resolved value. A blank value is shown
        /// as a placeholder instead of being shown empty.
        /// </summary>
        public override void Start(CommandContext ctx)
        {
            string cur = ResolvePath(ctx.Settings);
            Prompt = "DIMLTEX1 linetype extension 1 <" + FormatPathDisplay(cur) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        /// <summary>
        /// Enter only reports the current value and ends the command without changing the setting.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = (text ?? "").Trim();
            if (input.Length == 0)
            {
                return OnEnter(ctx);
            }

            return SetDimltex1Path(input, ctx);
        }

        /// <summary>
        /// Writes a cancel message before the base cancel handling runs.
        /// </summary>
        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("DIMLTEX1: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>
        /// Runs after a successful set. It marks Dimltex1LastRun, reports the stored value and
        /// redraws.
        /// </summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.Dimltex1LastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// The input is normalised first. If it is blank after normalising, the command stays open
        /// with a message and nothing is stored.
        /// </summary>
        public static CommandResult SetDimltex1Path(string rawPath, CommandContext ctx)
        {
            string path = NormalizePath(rawPath);
            if (string.IsNullOrWhiteSpace(path))
            {
                ctx.Msg("DIMLTEX1: cần linetype extension 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.Dimltex1Path = path;
            return Finish(ctx);
        }

        /// <summary>
        /// Static entry points that act like Enter (no argument) or like typed text (with a path),
        /// without running the command interactively.
        /// </summary>
        public static CommandResult RunDimltex1(CommandContext ctx) => ReportCurrent(ctx);

        public static CommandResult RunDimltex1(string rawPath, CommandContext ctx) => SetDimltex1Path(rawPath, ctx);

        public static string NormalizePath(string raw)
        {
            return SaveAsCommand.NormalizePath(raw ?? "");
        }

        /// <summary>
        /// Returns the stored value trimmed. A null or all-space setting resolves to DefaultPath.
        /// </summary>
        public static string ResolvePath(Drafting.DraftingSettings settings)
        {
            string raw = (settings.Dimltex1Path ?? "").Trim();
            if (!string.IsNullOrEmpty(raw))
            {
                return raw;
            }

            return DefaultPath;
        }

        /// <summary>
        /// Only a null value is replaced. A stored value that is blank but not null is kept, and
        /// ResolvePath still maps it to DefaultPath.
        /// </summary>
        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            settings.Dimltex1Path ??= DefaultPath;
        }

        public static string FormatPathDisplay(string path)
        {
            return string.IsNullOrEmpty(path) ? "(trống)" : path;
        }

        /// <summary>
        /// Reports the resolved path and the last-run flag, for example "path=X, lastRun=true".
        /// </summary>
        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            return "DIMLTEX1 hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
                 + ", lastRun=" + (settings.Dimltex1LastRun ? "true" : "false");
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            return "DIMLTEX1 = " + FormatPathDisplay(ResolvePath(settings)) + ".";
        }
    }

    /// <summary>
    /// DIMLTEX2 — AutoCAD linetype extension 2 cho đường dim.
    /// </summary>
    public sealed class Dimltex2Command : CadCommandBase
    {
        /// <summary>
        /// Same role as in Dimltex1Command, but for Dimltex2Path.
        /// </summary>
        public const string DefaultPath = "";
        public override string Name => "DIMLTEX2";

        /// <summary>
        /// Works the same way as DIMLTEX1, but every read and write goes to the Dimltex2 settings
        /// fields.
        /// </summary>
        public override void Start(CommandContext ctx)
        {
            string cur = ResolvePath(ctx.Settings);
            Prompt = "DIMLTEX2 linetype extension 2 <" + FormatPathDisplay(cur) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        /// <summary>
        /// Enter reports the setting unchanged and ends the command.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = (text ?? "").Trim();
            if (input.Length == 0)
            {
                return OnEnter(ctx);
            }

            return SetDimltex2Path(input, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("DIMLTEX2: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>
        /// Sets Dimltex2LastRun only after a path has been stored, then reports it and redraws.
        /// </summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.Dimltex2LastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Normalises the input with SaveAsCommand.NormalizePath. A blank result keeps the command
        /// open instead of storing it.
        /// </summary>
        public static CommandResult SetDimltex2Path(string rawPath, CommandContext ctx)
        {
            string path = NormalizePath(rawPath);
            if (string.IsNullOrWhiteSpace(path))
            {
                ctx.Msg("DIMLTEX2: cần linetype extension 2.");
                return CommandResult.Continue;
            }

            ctx.Settings.Dimltex2Path = path;
            return Finish(ctx);
        }

        public static CommandResult RunDimltex2(CommandContext ctx) => ReportCurrent(ctx);

        public static CommandResult RunDimltex2(string rawPath, CommandContext ctx) => SetDimltex2Path(rawPath, ctx);

        public static string NormalizePath(string raw)
        {
            return SaveAsCommand.NormalizePath(raw ?? "");
        }

        /// <summary>
        /// Trims the stored value, and a null or blank value falls back to DefaultPath.
        /// </summary>
        public static string ResolvePath(Drafting.DraftingSettings settings)
        {
            string raw = (settings.Dimltex2Path ?? "").Trim();
            if (!string.IsNullOrEmpty(raw))
            {
                return raw;
            }

            return DefaultPath;
        }

        /// <summary>
        /// Replaces a null setting only, so FormatStatus and the other readers get a non-null
        /// string.
        /// </summary>
        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            settings.Dimltex2Path ??= DefaultPath;
        }

        public static string FormatPathDisplay(string path)
        {
            return string.IsNullOrEmpty(path) ? "(trống)" : path;
        }

        /// <summary>
        /// Builds the status line from the resolved path and Dimltex2LastRun.
        /// </summary>
        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            return "DIMLTEX2 hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
                 + ", lastRun=" + (settings.Dimltex2LastRun ? "true" : "false");
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            return "DIMLTEX2 = " + FormatPathDisplay(ResolvePath(settings)) + ".";
        }
    }

    /// <summary>
    /// DIMLTYPE — linetype cho đường dim.
    /// </summary>
    public sealed class DimltypeCommand : CadCommandBase
    {
        /// <summary>
        /// Value that ResolvePath returns when DimltypePath is null or blank.
        /// </summary>
        public const string DefaultPath = "";
        public override string Name => "DIMLTYPE";

        /// <summary>
        /// Same structure as the two commands above, storing the dimension line linetype name in
        /// DimltypePath.
        /// </summary>
        public override void Start(CommandContext ctx)
        {
            string cur = ResolvePath(ctx.Settings);
            Prompt = "DIMLTYPE dim line linetype <" + FormatPathDisplay(cur) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        /// <summary>
        /// Enter reports the current value without changing it.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = (text ?? "").Trim();
            if (input.Length == 0)
            {
                return OnEnter(ctx);
            }

            return SetDimltypePath(input, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("DIMLTYPE: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>
        /// Sets DimltypeLastRun, reports the resolved name and redraws.
        /// </summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.DimltypeLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// The name passes through the same path normaliser as the two commands above, and a blank
        /// result is rejected while the command stays open.
        /// </summary>
        public static CommandResult SetDimltypePath(string rawPath, CommandContext ctx)
        {
            string path = NormalizePath(rawPath);
            if (string.IsNullOrWhiteSpace(path))
            {
                ctx.Msg("DIMLTYPE: cần tên linetype dim.");
                return CommandResult.Continue;
            }

            ctx.Settings.DimltypePath = path;
            return Finish(ctx);
        }

        public static CommandResult RunDimltype(CommandContext ctx) => ReportCurrent(ctx);

        public static CommandResult RunDimltype(string rawPath, CommandContext ctx) => SetDimltypePath(rawPath, ctx);

        public static string NormalizePath(string raw)
        {
            return SaveAsCommand.NormalizePath(raw ?? "");
        }

        /// <summary>
        /// Trims the stored name, and falls back to DefaultPath when it is null or blank.
        /// </summary>
        public static string ResolvePath(Drafting.DraftingSettings settings)
        {
            string raw = (settings.DimltypePath ?? "").Trim();
            if (!string.IsNullOrEmpty(raw))
            {
                return raw;
            }

            return DefaultPath;
        }

        /// <summary>
        /// Replaces only a null DimltypePath.
        /// </summary>
        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            settings.DimltypePath ??= DefaultPath;
        }

        public static string FormatPathDisplay(string path)
        {
            return string.IsNullOrEmpty(path) ? "(trống)" : path;
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            return "DIMLTYPE hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
                 + ", lastRun=" + (settings.DimltypeLastRun ? "true" : "false");
        }

        /// <summary>
        /// Unlike the other two Format methods, this confirmation also adds a note that names
        /// LINETYPE.
        /// </summary>
        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            return "DIMLTYPE = " + FormatPathDisplay(ResolvePath(settings)) + " (LINETYPE dùng).";
        }
    }

    /// <summary>
    /// DIMLUNIT — linear dimension unit format (AutoCAD 1–6).
    /// </summary>
    public sealed class DimLunitCommand : CadCommandBase
    {
        public const int DefaultDimLunit = 2; // AutoCAD default Decimal
        public override string Name => "DIMLUNIT";

        /// <summary>
        /// Shows the current DimLunit as a plain number before asking for a new one.
        /// </summary>
        public override void Start(CommandContext ctx)
        {
            int cur = ctx.Settings.DimLunit;
            Prompt = "DIMLUNIT (định dạng đơn vị kích thước tuyến tính 1–6):";
            ctx.Msg("DIMLUNIT hiện tại: " + FormatDimLunit(cur));
        }

        /// <summary>
        /// Blank text keeps the command waiting, while Enter ends it. Parsing and range checks give
        /// separate messages. For example, "abc" fails to parse, while "7" parses but is rejected
        /// by IsValidDimLunit.
        /// </summary>
        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = text.Trim();
            if (input.Length == 0) return CommandResult.Continue;
            if (!TryParseDimLunit(input, out int val))
            {
                ctx.Msg("DIMLUNIT: nhập số nguyên (1–6).");
                return CommandResult.Continue;
            }
            if (!IsValidDimLunit(val))
            {
                ctx.Msg("DIMLUNIT: giá trị phải từ 1 đến 6.");
                return CommandResult.Continue;
            }
            ctx.Settings.DimLunit = val;
            ctx.Msg("DIMLUNIT: " + FormatDimLunit(val));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Enter ends the command and leaves DimLunit unchanged.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

        public static bool IsValidDimLunit(int lunit) => lunit >= 1 && lunit <= 6;

        /// <summary>
        /// Tries the invariant culture first, then falls back to the current culture. On failure
        /// lunit is 0, which IsValidDimLunit rejects if it is used.
        /// </summary>
        public static bool TryParseDimLunit(string input, out int lunit)
        {
            lunit = 0;
            if (int.TryParse(input, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out lunit))
                return true;
            return int.TryParse(input, out lunit);
        }
        /// <summary>
        /// Formats the number with the invariant culture, with no unit name.
        /// </summary>
        public static string FormatDimLunit(int lunit)
            => lunit.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// DIMLWD — default lineweight for dimension lines.
    /// Range -3..211: -3 BYLAYER, -2 BYBLOCK, -1 DEFAULT, 0–211 lineweight in 1/100 mm.
    /// </summary>
    public sealed class DimLwdCommand : CadCommandBase
    {
        public const int ByLayer = -3;
        public const int ByBlock = -2;
        public const int DefaultCode = -1;
        /// <summary>
        /// Value used as the default DIMLWD code.
        /// </summary>
        public const int DefaultDimLwd = ByBlock;
        public const int MinDimLwd = -3;
        public const int MaxDimLwd = 211;
        public override string Name => "DIMLWD";

        public override void Start(CommandContext ctx)
        {
            int cur = ctx.Settings.DimLwd;
            Prompt = "DIMLWD [-3=BYLAYER / -2=BYBLOCK / -1=DEFAULT / 0–211]:";
            ctx.Msg("DIMLWD hiện tại: " + FormatDimLwd(cur));
        }

        /// <summary>
        /// Parsing, validation and the error text are left to LineweightDisplay. If it returns no
        /// error, a local message listing the accepted codes is used instead.
        /// </summary>
        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = text.Trim();
            if (input.Length == 0) return CommandResult.Continue;
            if (!TrySetDimLwd(input, out int val, out string err))
            {
                ctx.Msg(err ?? ("DIMLWD: không hợp lệ '" + input + "'. Dùng BYLAYER (-3), BYBLOCK (-2), DEFAULT (-1), hoặc 0–211."));
                return CommandResult.Continue;
            }
            ctx.Settings.DimLwd = val;
            ctx.Msg("DIMLWD: " + FormatDimLwd(val));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Enter leaves DimLwd unchanged and ends the command.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

        public static bool IsValidDimLwd(int dimLwd)
            => LineweightDisplay.IsValidDimLw(dimLwd);

        public static string FormatDimLwd(int dimLwd)
            => LineweightDisplay.FormatDimLw(dimLwd);

        /// <summary>
        /// Passes "DIMLWD" as the variable name so LineweightDisplay can include it in its
        /// messages.
        /// </summary>
        public static bool TrySetDimLwd(string input, out int dimLwd, out string error)
            => LineweightDisplay.TryParseDimLw(input, "DIMLWD", out dimLwd, out error);
    }

    /// <summary>
    /// DIMLWE — default lineweight for dimension extension (witness) lines.
    /// Range -3..211 like DIMLWD; -2 BYBLOCK is the default.
    /// </summary>
    public sealed class DimLweCommand : CadCommandBase
    {
        public const int ByLayer = -3;
        public const int ByBlock = -2;
        public const int DefaultCode = -1;
        /// <summary>
        /// TrySetDimLwe sets dimLwe to this value before it parses anything.
        /// </summary>
        public const int DefaultDimLwe = ByBlock;
        public const int MinDimLwe = -3;
        public const int MaxDimLwe = 211;
        public override string Name => "DIMLWE";

        public override void Start(CommandContext ctx)
        {
            int cur = ctx.Settings.DimLwe;
            Prompt = "DIMLWE [-3=BYLAYER / -2=BYBLOCK / -1=DEFAULT / 0–211]:";
            ctx.Msg("DIMLWE hiện tại: " + FormatDimLwe(cur));
        }

        /// <summary>
        /// Unlike DIMLWD, parsing and validation here are done in this class. Blank text keeps the
        /// command waiting, and a valid value is stored and redrawn.
        /// </summary>
        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = text.Trim();
            if (input.Length == 0) return CommandResult.Continue;
            if (!TrySetDimLwe(input, out int val, out string err))
            {
                ctx.Msg(err ?? ("DIMLWE: không hợp lệ '" + input + "'. Dùng BYLAYER (-3), BYBLOCK (-2), DEFAULT (-1), hoặc 0–211."));
                return CommandResult.Continue;
            }
            ctx.Settings.DimLwe = val;
            ctx.Msg("DIMLWE: " + FormatDimLwe(val));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

        /// <summary>
        /// Checks only the range -3..211. Every value in it is accepted, including the three
        /// special codes.
        /// </summary>
        public static bool IsValidDimLwe(int dimLwe)
            => dimLwe >= MinDimLwe && dimLwe <= MaxDimLwe;

        /// <summary>
        /// Special codes are shown by name, for example -2 gives "BYBLOCK". Any other value is
        /// shown as a number, for example 25 gives "25".
        /// </summary>
        public static string FormatDimLwe(int dimLwe)
        {
            return dimLwe switch
            {
                ByLayer => "BYLAYER",
                ByBlock => "BYBLOCK",
                DefaultCode => "DEFAULT",
                _ => dimLwe.ToString(CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Keywords are matched first in any letter case, for example "bylayer" gives -3. After
        /// that the input is parsed with the invariant culture and then the current culture, and
        /// the result is range-checked. When it returns false, dimLwe may hold an out-of-range
        /// number such as -4, so callers must check the return value. Every false result sets
        /// error.
        /// </summary>
        public static bool TrySetDimLwe(string input, out int dimLwe, out string error)
        {
            dimLwe = DefaultDimLwe;
            error = null;
            string raw = input.Trim();
            if (raw.Length == 0)
            {
                error = "DIMLWE: giá trị rỗng.";
                return false;
            }
            if (raw.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)) { dimLwe = ByLayer; return true; }
            if (raw.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)) { dimLwe = ByBlock; return true; }
            if (raw.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase)) { dimLwe = DefaultCode; return true; }
            if (!int.TryParse(raw, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out dimLwe)
                && !int.TryParse(raw, out dimLwe))
            {
                error = "DIMLWE: không hợp lệ '" + input + "'. Dùng BYLAYER (-3), BYBLOCK (-2), DEFAULT (-1), hoặc 0–211.";
                return false;
            }
            // A number can parse and still be rejected here. For example, "212" and "-4" are both
            // outside -3..211.
            if (!IsValidDimLwe(dimLwe))
            {
                error = "DIMLWE: giá trị phải từ -3 đến 211.";
                return false;
            }
            return true;
        }
    }
}

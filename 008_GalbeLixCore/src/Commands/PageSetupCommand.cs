/*
 * Drives an interactive four-step prompt that gathers a name, paper size, orientation and optional
 * scale, then stores the result in the document's page-setup library. Start resets the private
 * step state, OnText sends each trimmed entry to the capture method for the current step, and each
 * successful capture advances the step and swaps the prompt. The static parse, list, save and
 * format helpers work without the prompt state. Both SavePageSetup overloads validate their input
 * and return Continue with a message on failure, or Completed once the library holds the record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Interactive <c>PAGESETUP</c> command — AutoCAD-style. Walks the user
    /// through name → paper size → orientation → scale and saves a
    /// <see cref="PageSetupRecord"/> to the project's <see cref="PageSetupLibrary"/>.
    /// </summary>
    public sealed class PageSetupCommand : CadCommandBase
    {
        /// <summary>
        /// Current prompt stage; the captured fields below are filled in this order and are only
        /// used together once the step reaches Scale.
        /// </summary>
        private Step _step;
        private string? _name;
        private string? _paperSize;
        private bool? _landscape;

        public override string Name => "PAGESETUP";

        public override void Start(CommandContext ctx)
        {
            // Clears values captured by any earlier run of this instance, so OnText and OnEnter
            // only see this run's input.
            _step = Step.Name;
            _name = null;
            _paperSize = null;
            _landscape = null;
            Prompt = "Tên page setup (L=liệt kê):";
            EchoSummary(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = text.Trim();
            // An unknown step falls through to Continue and leaves the state unchanged.
            return _step switch
            {
                Step.Name => CaptureName(trimmed, ctx),
                Step.PaperSize => CapturePaperSize(trimmed, ctx),
                Step.Orientation => CaptureOrientation(trimmed, ctx),
                Step.Scale => CaptureScale(trimmed, ctx),
                _ => CommandResult.Continue,
            };
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            // Enter at the scale step accepts current values without scale (Auto).
            if (_step == Step.Scale && _name is not null && _paperSize is not null && _landscape is not null)
            {
                return SavePageSetup(ctx, _name, _paperSize, _landscape.Value, scale: null);
            }

            // Enter at any step other than Scale never advances: at Name it repeats the name
            // request, and at PaperSize or Orientation it explains that only the scale step can be
            // skipped.
            if (_step == Step.Name)
            {
                ctx.Msg("PAGESETUP: cần tên page setup (hoặc L để liệt kê).");
                return CommandResult.Continue;
            }

            ctx.Msg("PAGESETUP: nhập giá trị hoặc Enter ở bước tỷ lệ để bỏ qua scale.");
            return CommandResult.Continue;
        }

        /// <summary>Echoes the current page-setup count (called at command start
        /// so the user sees the info bar is alive).</summary>
        public static void EchoSummary(CommandContext ctx)
        {
            // Counts the entries in the library's Setups lookup.
            var total = ctx.Document.PageSetups.Setups.Count;
            ctx.Msg(total == 0
                ? "PAGESETUP — chưa có page setup nào."
                : $"PAGESETUP — {total} page setup đã lưu (L=liệt kê).");
        }

        /// <summary>Static helper — accepts an input string and returns
        /// the canonical paper-size name without touching the
        /// command-bar state machine.</summary>
        public static bool TryParsePaperSize(string? input, out string canonical)
        {
            // canonical is left empty on every failure path.
            canonical = "";
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            var trimmed = input.Trim();
            // Matching ignores case but returns the list's own spelling, so input " a4 " yields
            // the entry spelled as in SupportedPaperSizes if one equals "A4" ignoring case.
            foreach (var name in SupportedPaperSizes)
            {
                if (string.Equals(name, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    canonical = name;
                    return true;
                }
            }

            return false;
        }

        public static bool TryParseOrientation(string? input, out bool landscape)
        {
            landscape = false;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            // Accepts P/PORTRAIT and L/LANDSCAPE in any case after trimming; landscape stays false
            // whenever the method returns false.
            switch (input.Trim().ToUpperInvariant())
            {
                case "P":
                case "PORTRAIT":
                    landscape = false;
                    return true;
                case "L":
                case "LANDSCAPE":
                    landscape = true;
                    return true;
                default:
                    return false;
            }
        }

        public static bool TryParseScale(string? input, out double? scale)
        {
            // Unlike the other parsers, blank input succeeds here with a null scale, so the scale
            // step can be left empty.
            scale = null;
            if (string.IsNullOrWhiteSpace(input))
            {
                return true; // empty = Auto/Fit
            }

            // Invariant culture is tried first, then the current one. With NumberStyles.Float,
            // which allows no thousands separator, "1,5" fails the invariant parse and, in a
            // culture with a comma decimal separator, parses as 1.5.
            if (double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
                double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                // Zero and negatives are rejected, so "0" or "-100" return false with scale still
                // null.
                if (value <= 0)
                {
                    return false;
                }

                scale = value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lists every saved page setup in the active document. Output is plain text
        /// in the command-bar info row; one page setup per line.
        /// </summary>
        public static CommandResult List(CommandContext ctx)
        {
            var library = ctx.Document.PageSetups;
            // Names() is materialized once so the count and the loop see the same sequence; each
            // name is then looked up in Setups.
            var names = library.Names().ToList();
            if (names.Count == 0)
            {
                ctx.Msg("PAGESETUP: chưa có page setup nào.");
                // Listing returns Completed even when the library is empty.
                return CommandResult.Completed;
            }

            ctx.Msg($"Page setups ({names.Count}):");
            foreach (var name in names)
            {
                ctx.Msg("  " + FormatRecord(library.Setups[name]));
            }

            return CommandResult.Completed;
        }

        /// <summary>
        /// Persists a fully-captured page setup to the project library and reports the
        /// new state back to the command bar. Returns <see cref="CommandResult.Completed"/>
        /// so the surrounding state machine can drop the command on the floor.
        /// </summary>
        public static CommandResult SavePageSetup(CommandContext ctx, string name, string paperSize, bool landscape, double? scale)
        {
            // The name is trimmed before the empty check, so whitespace-only names are rejected;
            // paperSize is parsed again here, so callers may pass any casing.
            name = name.Trim();
            if (string.IsNullOrEmpty(name))
            {
                ctx.Msg("PAGESETUP: cần tên page setup.");
                return CommandResult.Continue;
            }

            if (!TryParsePaperSize(paperSize, out var canonical))
            {
                ctx.Msg("PAGESETUP: khổ giấy phải là A4, A3 hoặc Letter.");
                return CommandResult.Continue;
            }

            // A null scale passes; only a supplied value of zero or less fails.
            if (scale.HasValue && scale.Value <= 0)
            {
                ctx.Msg("PAGESETUP: tỷ lệ phải là số dương (vd 100 = 1:100).");
                return CommandResult.Continue;
            }

            ctx.Document.PageSetups.Save(name, canonical, landscape, scale);
            // Reads the record back from the library by name, so the message shows what Save
            // stored.
            var stored = ctx.Document.PageSetups.Setups[name];
            ctx.Msg("PAGESETUP đã lưu: " + FormatRecord(stored));
            return CommandResult.Completed;
        }

        /// <summary>
        /// Persists a fully-formed <see cref="PageSetupRecord"/> (with offset and
        /// device) to the project library. Validates the fields the same way
        /// <see cref="SavePageSetup(CommandContext,string,string,bool,double?)"/>
        /// does, plus the offset pair and the device name.
        /// </summary>
        /// <param name="ctx">Command runtime context.</param>
        /// <param name="record">The fully-built page-setup record. Name is required.</param>
        /// <returns>Completed when the record was accepted; Continue with an info
        /// message when validation fails.</returns>
        public static CommandResult SavePageSetup(CommandContext ctx, PageSetupRecord record)
        {
            // A null name is treated like an empty one.
            var name = (record.Name ?? "").Trim();
            if (name.Length == 0)
            {
                ctx.Msg("PAGESETUP: cần tên page setup.");
                return CommandResult.Continue;
            }

            if (!TryParsePaperSize(record.PaperSize ?? "", out var canonicalPaper))
            {
                ctx.Msg("PAGESETUP: khổ giấy phải là A4, A3 hoặc Letter.");
                return CommandResult.Continue;
            }

            // Besides requiring a positive value, this rejects NaN and infinities.
            if (record.Scale is { } scale)
            {
                if (!double.IsFinite(scale) || scale <= 0)
                {
                    ctx.Msg("PAGESETUP: tỷ lệ phải là số dương (vd 100 = 1:100).");
                    return CommandResult.Continue;
                }
            }

            // Offsets must be both present or both absent. X = 5 with Y null fails, and X = 5 with
            // Y = NaN fails the finiteness check.
            if (record.OffsetXMm is not null != record.OffsetYMm is not null
                || (record.OffsetXMm is { } offsetX && record.OffsetYMm is { } offsetY
                    && (!double.IsFinite(offsetX) || !double.IsFinite(offsetY))))
            {
                ctx.Msg("PAGESETUP: lệch gốc phải là cặp số hữu hạn (X và Y), hoặc để trống để canh giữa.");
                return CommandResult.Continue;
            }

            // Only PDF/SVG are accepted as device names; empty/null stores no device.
            string? canonicalDevice = null;
            if (!string.IsNullOrWhiteSpace(record.Device))
            {
                var trimmed = record.Device.Trim();
                if (trimmed.Equals("PDF", StringComparison.OrdinalIgnoreCase))
                {
                    canonicalDevice = "PDF";
                }
                else if (trimmed.Equals("SVG", StringComparison.OrdinalIgnoreCase))
                {
                    canonicalDevice = "SVG";
                }
                else
                {
                    ctx.Msg("PAGESETUP: thiết bị in phải là PDF hoặc SVG (hoặc để trống).");
                    return CommandResult.Continue;
                }
            }

            // Save a copy so the caller's record stays unchanged after persist.
            var stored = record.Clone();
            // Only Name, PaperSize and Device are normalized on the copy; scale, orientation and
            // offsets are saved as given.
            stored.Name = name;
            stored.PaperSize = canonicalPaper;
            stored.Device = canonicalDevice;
            ctx.Document.PageSetups.Save(stored);
            ctx.Msg("PAGESETUP đã lưu: " + FormatRecord(stored));
            return CommandResult.Completed;
        }

        public static string FormatRecord(PageSetupRecord record)
        {
            var orientation = record.Landscape ? "Landscape" : "Portrait";
            // A null or non-positive scale prints nothing; otherwise up to three decimals are
            // shown, so 100 gives ", scale 1:100" and 12.34567 gives ", scale 1:12.346".
            var scale = record.Scale is { } s && s > 0
                ? $", scale 1:{record.Scale:0.###}"
                : "";
            // The result reads, for example, "Plan — A3, Landscape, scale 1:100".
            return $"{record.Name} — {record.PaperSize}, {orientation}{scale}";
        }

        /// <summary>Paper-size names accepted by the command.</summary>
        public static IReadOnlyList<string> SupportedPaperSizes => PlotPageGeometry.PaperNames;

        private CommandResult CaptureName(string input, CommandContext ctx)
        {
            // Only these exact spellings trigger listing, and listing completes the command
            // instead of advancing to the paper step.
            if (input is "?" or "??" or "L" or "LIST")
            {
                return List(ctx);
            }

            if (string.IsNullOrEmpty(input))
            {
                ctx.Msg("PAGESETUP: cần tên page setup.");
                return CommandResult.Continue;
            }

            // The name is stored as OnText trimmed it; the next prompt lists SupportedPaperSizes
            // joined with "/".
            _name = input;
            _step = Step.PaperSize;
            Prompt = "Khổ giấy (" + string.Join("/", SupportedPaperSizes) + "):";
            return CommandResult.Continue;
        }

        private CommandResult CapturePaperSize(string input, CommandContext ctx)
        {
            if (!TryParsePaperSize(input, out var canonical))
            {
                ctx.Msg("PAGESETUP: khổ giấy phải là A4, A3 hoặc Letter.");
                return CommandResult.Continue;
            }

            // Stores the canonical spelling, not the casing the user typed.
            _paperSize = canonical;
            _step = Step.Orientation;
            Prompt = "Hướng (P=Portrait / L=Landscape):";
            return CommandResult.Continue;
        }

        private CommandResult CaptureOrientation(string input, CommandContext ctx)
        {
            if (!TryParseOrientation(input, out var landscape))
            {
                ctx.Msg("PAGESETUP: hướng phải là P (Portrait) hoặc L (Landscape).");
                return CommandResult.Continue;
            }

            _landscape = landscape;
            _step = Step.Scale;
            Prompt = "Tỷ lệ (vd 100 = 1:100, Enter=bỏ qua):";
            return CommandResult.Continue;
        }

        private CommandResult CaptureScale(string input, CommandContext ctx)
        {
            // If the step reaches Scale without the earlier captures, the input is ignored and the
            // command stays open.
            if (_name is null || _paperSize is null || _landscape is null)
            {
                return CommandResult.Continue;
            }

            if (!TryParseScale(input, out var scale))
            {
                ctx.Msg("PAGESETUP: tỷ lệ phải là số dương (vd 100 = 1:100).");
                return CommandResult.Continue;
            }

            // Blank text that reaches this point saves with a null scale, the same as pressing
            // Enter at this step.
            return SavePageSetup(ctx, _name, _paperSize, _landscape.Value, scale);
        }

        /// <summary>
        /// The order matches the prompt sequence, and each capture moves the command to the next
        /// value.
        /// </summary>
        private enum Step
        {
            Name,
            PaperSize,
            Orientation,
            Scale,
        }
    }
}

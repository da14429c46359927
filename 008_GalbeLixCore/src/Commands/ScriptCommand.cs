/*
 * Runs a .scr file by sending each line to the command engine as if it were typed. ApplyScript
 * checks the path, engine and file, reads the file and records the path for RESUME.
 * ScriptRunner.ParseLines then turns the raw lines into executable tokens, and ScriptRunner.Run
 * feeds them in order, starting a command when none is active and otherwise passing text or Enter
 * to the open one. When a start fails under stopOnError, the unrun tail is stored through
 * ResumeCommand. ScriptRunResult and ScriptResumeState carry the counts and that tail.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// CAD <c>SCRIPT</c> — feed a .scr file through the same command engine
/// (ScriptRunner).
/// </summary>
public sealed class ScriptCommand : CadCommandBase
{
    public override string Name => "SCRIPT";

    public override void Start(CommandContext ctx)
    {
        Prompt = "SCRIPT — đường dẫn file (.scr):";
        ctx.Msg("SCRIPT: nhập đường dẫn file script.");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Bare ENTER cannot supply a path, so the prompt stays open.
        ctx.Msg("SCRIPT: cần đường dẫn file script.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Input typed here always uses stop-on-error; only direct callers of ApplyScript can choose to
    /// continue past failures.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx) =>
        ApplyScript(ctx, text, stopOnError: true);

    /// <summary>
    /// Core entry: read <paramref name="rawPath"/>, normalize lines via
    /// <see cref="ScriptRunner.ParseLines"/>, and drive <see cref="CommandEngine"/>.
    /// Returns <see cref="CommandResult.Completed"/> when the file is empty or finishes;
    /// <see cref="CommandResult.Continue"/> if a sub-command is still open at file end.
    /// </summary>
    public static CommandResult ApplyScript(CommandContext ctx, string rawPath, bool stopOnError = true)
    {
        var path = SaveAsCommand.NormalizePath(rawPath ?? "");
        // A blank path returns Continue, so the prompt stays open for another try. The later
        // failures below return Completed and end the command.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SCRIPT: đường dẫn không hợp lệ.");
            return CommandResult.Continue;
        }

        if (ctx.Commands == null)
        {
            ctx.Msg("SCRIPT: không có command engine (App chưa wire Commands).");
            return CommandResult.Completed;
        }

        if (!File.Exists(path))
        {
            ctx.Msg($"SCRIPT: không tìm thấy file '{path}'.");
            return CommandResult.Completed;
        }

        string[] allLines;
        try
        {
            // Read errors such as access denied are caught here and reported, so the command ends
            // instead of throwing.
            allLines = File.ReadAllLines(path);
        }
        catch (Exception ex)
        {
            ctx.Msg($"SCRIPT: lỗi đọc file — {ex.Message}");
            return CommandResult.Completed;
        }

        // The path is recorded before parsing, so even a script with no executable lines becomes
        // the last script path.
        RememberLastScriptPath(ctx, path);

        var lines = ScriptRunner.ParseLines(allLines);
        ctx.Msg($"SCRIPT: đọc {Path.GetFileName(path)} — {lines.Count} dòng thực thi (bỏ chú thích ;, dòng trống = Enter).");
        if (lines.Count == 0)
        {
            ctx.Msg("SCRIPT: xong — 0 dòng, 0 lệnh, 0 lỗi.");
            return CommandResult.Completed;
        }

        var engine = ctx.Commands;
        ScriptRunner.Run(engine, ctx, lines, stopOnError, path);
        // A command left waiting for input at the end of the file keeps SCRIPT open as Continue.
        return engine.Active == null ? CommandResult.Completed : CommandResult.Continue;
    }

    /// <summary>Remember the last SCRIPT path for RESUME.</summary>
    internal static void RememberLastScriptPath(CommandContext ctx, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        // The path is stored both in settings and on the engine when one is present.
        ctx.Settings.LastScriptPath = path;
        if (ctx.Commands is { } engine)
            engine.LastScriptPath = path;
    }
}

/// <summary>Unexecuted tail captured when SCRIPT stops mid-stream.</summary>
public sealed class ScriptResumeState
{
    public string? Path { get; init; }

    /// <summary>Lines not yet fed after the failure point (may be empty).</summary>
    public IReadOnlyList<string> RemainingLines { get; init; } = Array.Empty<string>();

    /// <summary>
    /// True only when at least one line is left; a stored empty tail cannot be resumed.
    /// </summary>
    public bool CanResume => RemainingLines.Count > 0;
}

/// <summary>
/// Outcome of <see cref="ScriptRunner.Run"/> — counts real command starts, not
/// Enter taps.
/// </summary>
public sealed class ScriptRunResult
{
    /// <summary>
    /// Counts every line handed to the runner, including Enter lines that were skipped.
    /// </summary>
    public int LinesProcessed { get; init; }
    /// <summary>
    /// Counts only successful TryStart calls; text sent to an already open command is not counted.
    /// </summary>
    public int CommandsStarted { get; init; }
    public int Errors { get; init; }
    public bool Fatal { get; init; }
    public string? FatalDetail { get; init; }

    /// <summary>Lines left unexecuted after a stop (resume source).</summary>
    public int RemainingLines { get; init; }
}

/// <summary>
/// Executes parsed CAD script lines through <see cref="CommandEngine"/>.
/// </summary>
public static class ScriptRunner
{
    /// <summary>One Enter token per blank script line (callers must not filter them out).</summary>
    public const string DongEnter = "";

    /// <summary>
    /// Strip <c>;</c> comments and surrounding spaces; blank lines become Enter
    /// except before the first executable line.
    /// </summary>
    public static IReadOnlyList<string> ParseLines(IEnumerable<string> rawLines)
    {
        // For example, raw lines "", "LINE", "; note", "", "100" become "LINE", "", "100". The
        // leading blank line is dropped, and the comment line is removed.
        var list = new List<string>();
        foreach (var raw in rawLines)
        {
            var t = (raw ?? "").Trim();
            if (t.Length == 0)
            {
                if (list.Count > 0)
                    list.Add(DongEnter);
                continue;
            }

            // Only lines whose first non-space character is ';' are dropped; a ';' later in a line
            // is kept as part of the text.
            if (t[0] == ';')
                continue;

            list.Add(t);
        }

        return list;
    }

    /// <summary>
    /// Feed script lines one at a time (dispatch loop shape). Empty line while idle
    /// is ignored; empty line while a command is open performs Enter.
    /// </summary>
    public static ScriptRunResult Run(
        CommandEngine engine,
        CommandContext ctx,
        IReadOnlyList<string> lines,
        bool stopOnError = true,
        string? scriptPath = null)
    {
        // Any command already open is released first, so the first script line is read as a
        // command name.
        engine.ReleaseActive();

        var processed = 0;
        var started = 0;
        var errors = 0;
        string? fatal = null;

        foreach (var line in lines)
        {
            processed++;
            if (string.IsNullOrWhiteSpace(line))
            {
                // Enter goes to the engine only when a command is open and not idle; otherwise the
                // line is logged and skipped.
                if (engine.Active != null && !engine.IsIdle)
                {
                    ctx.Msg($"SCRIPT: [{processed}/{lines.Count}] (Enter)");
                    engine.SubmitEnter(ctx);
                }
                else
                {
                    ctx.Msg($"SCRIPT: [{processed}/{lines.Count}] (Enter — không có lệnh đang hỏi, bỏ qua)");
                }

                continue;
            }

            ctx.Msg($"SCRIPT: [{processed}/{lines.Count}] {line}");

            if (engine.Active == null)
            {
                // With no active command, the line must be a command name. If TryStart refuses it,
                // the line counts as an error.
                if (!engine.TryStart(line, ctx))
                {
                    errors++;
                    fatal = $"không chạy được dòng: {line}";
                    ctx.Msg($"SCRIPT: lỗi — {fatal}");
                    if (stopOnError)
                    {
                        // processed already includes the failing line, so the tail starts after
                        // it. With five lines and a failure on the second, lines three to five are
                        // stored.
                        var stop = SliceRemaining(lines, processed);
                        RememberResume(ctx, scriptPath, stop);
                        EchoSummary(ctx, processed, started, errors, stopped: true);
                        return new ScriptRunResult
                        {
                            LinesProcessed = processed,
                            CommandsStarted = started,
                            Errors = errors,
                            Fatal = true,
                            FatalDetail = fatal,
                            RemainingLines = stop.Count
                        };
                    }

                    // Without stopOnError the failing line is skipped and the loop goes on with
                    // the next one.
                    continue;
                }

                started++;
            }
            else
            {
                // Text for an open command is passed on; the result of SubmitText does not change
                // the counts.
                engine.SubmitText(line, ctx);
            }
        }

        if (engine.Active != null)
        {
            ctx.Msg($"SCRIPT: còn lệnh đang mở ({engine.Active.Name}).");
            var stopped = SliceRemaining(lines, processed);
            if (stopped.Count > 0)
                RememberResume(ctx, scriptPath, stopped);
            else
                ResumeCommand.Clear(ctx);
            EchoSummary(ctx, processed, started, errors, stopped: false);
            return new ScriptRunResult
            {
                LinesProcessed = processed,
                CommandsStarted = started,
                Errors = errors,
                Fatal = false,
                FatalDetail = null,
                RemainingLines = stopped.Count
            };
        }

        // A run that ends with no open command clears any saved resume tail.
        ResumeCommand.Clear(ctx);
        EchoSummary(ctx, processed, started, errors, stopped: false);
        return new ScriptRunResult
        {
            LinesProcessed = processed,
            CommandsStarted = started,
            Errors = errors,
            Fatal = false,
            FatalDetail = null,
            RemainingLines = 0
        };
    }

    private static IReadOnlyList<string> SliceRemaining(IReadOnlyList<string> lines, int processed)
    {
        if (processed >= lines.Count)
            return Array.Empty<string>();
        var tail = new List<string>(lines.Count - processed);
        for (var i = processed; i < lines.Count; i++)
            tail.Add(lines[i]);
        return tail;
    }

    private static void RememberResume(
        CommandContext ctx,
        string? scriptPath,
        IReadOnlyList<string> remaining)
    {
        // An empty tail clears the resume state instead of storing an entry with no lines.
        if (remaining.Count == 0)
        {
            ResumeCommand.Clear(ctx);
            return;
        }

        ResumeCommand.Store(ctx, scriptPath, remaining);
    }

    private static void EchoSummary(
        CommandContext ctx,
        int processed,
        int started,
        int errors,
        bool stopped)
    {
        var suffix = stopped ? " (dừng)" : "";
        // The summary shows lines processed, commands started and errors, and adds a stop marker
        // after a failed start.
        ctx.Msg($"SCRIPT: xong — {processed} dòng, {started} lệnh, {errors} lỗi{suffix}.");
    }
}

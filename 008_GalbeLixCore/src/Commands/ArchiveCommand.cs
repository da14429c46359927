/*
 * Builds a pack list of the drawing's dependencies for the ARCHIVE command, reusing
 * ETransmitCommand to collect the dependencies, format the manifest and echo it. When the context
 * has no ExportTextFile callback, the manifest is printed and Enter just completes. Otherwise the
 * user is asked for a .txt path. ApplyArchive collects the dependencies again when it runs, so the
 * written list matches the document at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// ARCHIVE — pack manifest for plot/send.
/// </summary>
public sealed class ArchiveCommand : CadCommandBase
{
    /// <summary>
    /// Filled in Start for the echo; ApplyArchive rebuilds its own copy and does not read these
    /// fields.
    /// </summary>
    private string _manifest = "";
    private int _dependencyCount;

    public override string Name => "ARCHIVE";

    public override void Start(CommandContext ctx)
    {
        var deps = ETransmitCommand.CollectDependencies(ctx.Document);
        _dependencyCount = deps.Count;
        _manifest = BuildManifest(ctx.Document.FilePath, deps);

        ctx.Msg("ARCHIVE — pack list xref/image/PDF underlay");
        ctx.Msg($"ARCHIVE: {_dependencyCount} dependency(ies).");

        if (ctx.ExportTextFile == null)
        {
            EchoManifest(ctx, _manifest, _dependencyCount);
            return;
        }

        Prompt = "Đường dẫn file pack list (.txt):";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
        => ApplyArchive(ctx, text);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (ctx.ExportTextFile == null)
            return CommandResult.Completed;
        // Enter passes an empty path to ApplyArchive, and if the path is still blank after
        // normalizing, the user is prompted again.
        return ApplyArchive(ctx, "");
    }

    public static string BuildManifest(
        string? drawingFilePath,
        IReadOnlyList<ETransmitCommand.TransmitDependency> dependencies)
        => ETransmitCommand.BuildManifest(
            drawingFilePath,
            dependencies,
            "ARCHIVE");

    public static CommandResult ApplyArchive(CommandContext ctx, string rawPath)
    {
        var deps = ETransmitCommand.CollectDependencies(ctx.Document);
        string manifest = BuildManifest(ctx.Document.FilePath, deps);
        int count = deps.Count;

        if (ctx.ExportTextFile == null)
        {
            EchoManifest(ctx, manifest, count);
            return CommandResult.Completed;
        }

        // A blank path or a non-.txt path returns Continue, so the prompt stays open for another
        // try.
        string path = SaveAsCommand.NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("ARCHIVE: nhập đường dẫn file (.txt).");
            return CommandResult.Continue;
        }

        if (!ETransmitCommand.IsTxtPath(path))
        {
            ctx.Msg("ARCHIVE: file phải có đuôi .txt.");
            return CommandResult.Continue;
        }

        try
        {
            // Creates the parent folder first; a bare file name has no directory part and skips
            // this step.
            string? dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            ctx.ExportTextFile(path, manifest);
            ctx.Msg($"ARCHIVE: đã xuất {path} ({count} dependency(ies)).");
            return CommandResult.Completed;
        }
        catch (Exception ex)
        {
            // Any exception is reported and the command still completes rather than asking again.
            ctx.Msg("ARCHIVE: lỗi — " + ex.Message);
            return CommandResult.Completed;
        }
    }

    public static void EchoManifest(CommandContext ctx, string manifest, int dependencyCount)
        => ETransmitCommand.EchoManifest(ctx, manifest, dependencyCount, "ARCHIVE");

}

/*
 * Scans folders of DXF files on disk and registers each file as a catalog block entry plus a
 * palette tool that inserts it; no geometry is read here except in EnsureBlockLoaded, which
 * imports one block into a document on demand. Each root folder is found by probing a fixed list
 * of candidate paths and taking the first that exists. Each merge seeds a case-insensitive set of
 * names from the blocks already in the catalog, so new block names never collide with earlier
 * ones. Tools are gathered per category and handed to AppendTools, which creates the palette
 * category or extends it and rewrites its title with the new tool count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalbeLix.Aec.Catalog;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.IO.Dwg;

public static class ExternalDxfLibraryScanner
{
    public static string? ResolveArchitectureRoot()
    {
        // Probed in this order and the first existing folder wins: beside the executable, four or
        // five parent levels above the base directory, then under the working directory and up to
        // two of its parents.
        string[] bases =
        {
            Path.Combine(AppContext.BaseDirectory, "content", "architecture", "third_party", "dxfBlocks", "Architecture"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "content", "architecture", "third_party", "dxfBlocks", "Architecture")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "content", "architecture", "third_party", "dxfBlocks", "Architecture")),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "content", "architecture", "third_party", "dxfBlocks", "Architecture")),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..", "content", "architecture", "third_party", "dxfBlocks", "Architecture")),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..", "..", "content", "architecture", "third_party", "dxfBlocks", "Architecture")),
        };

        // Returns null when no candidate exists, which every merge treats as nothing to add.
        return bases.FirstOrDefault(Directory.Exists);
    }

    public static string? ResolveCommunitySharesRoot()
    {
        // Same probing order as the architecture root, ending in the community_shares folder
        // instead.
        string[] bases =
        {
            Path.Combine(AppContext.BaseDirectory, "content", "architecture", "third_party", "community_shares"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "content", "architecture", "third_party", "community_shares")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "content", "architecture", "third_party", "community_shares")),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "content", "architecture", "third_party", "community_shares")),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..", "content", "architecture", "third_party", "community_shares")),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..", "..", "content", "architecture", "third_party", "community_shares")),
        };

        return bases.FirstOrDefault(Directory.Exists);
    }

    public static string? ResolveDrawingSymbolsRoot()
    {
        var arch = ResolveArchitectureRoot();
        if (arch == null)
            return null;

        // DrawingSymbols is looked up as a sibling of the Architecture folder, so it is found only
        // when the architecture root itself resolves.
        var symbols = Path.GetFullPath(Path.Combine(arch, "..", "DrawingSymbols"));
        return Directory.Exists(symbols) ? symbols : null;
    }

    /// <summary>
    /// The three merges run left to right and each seeds its name set from blocks added by the
    /// earlier ones, so this order decides which block keeps a plain name and which gets a numeric
    /// suffix. Running it again on the same catalog adds every file a second time under suffixed
    /// names, because the seeded names make each one look taken.
    /// </summary>
    public static int MergeAll(ArchitectureCatalog catalog) =>
        MergeInto(catalog) + MergeDrawingSymbols(catalog) + MergeCommunityShares(catalog);

    /// <summary>
    /// scaleToMm is the factor from drawing units to millimetres; the default 25.4 is millimetres
    /// per inch.
    /// </summary>
    public static int MergeInto(
        ArchitectureCatalog catalog,
        string? architectureRoot = null,
        double scaleToMm = 25.4)
    {
        // A root that is passed in but does not exist also yields 0 rather than falling back to
        // the probed root.
        architectureRoot ??= ResolveArchitectureRoot();
        if (architectureRoot == null || !Directory.Exists(architectureRoot))
            return 0;

        // Case-insensitive, so "DXF_Doors_A" and "dxf_doors_a" count as the same name.
        var usedNames = new HashSet<string>(catalog.Blocks.Select(b => b.Name), StringComparer.OrdinalIgnoreCase);
        int added = 0;

        // Only first-level subfolders whose name is a CategoryMap key are scanned; a folder named
        // "Symbols" also qualifies, since that key is in the map.
        foreach (var dir in Directory.GetDirectories(architectureRoot))
        {
            var folder = Path.GetFileName(dir);
            if (!CategoryMap.TryGetValue(folder, out var meta))
                continue;

            var tools = new List<PaletteToolDto>();
            // Sorting the full paths makes block names and their numeric suffixes the same on
            // every run, whatever order the file system returns.
            foreach (var dxf in EnumerateDxf(dir, SearchOption.AllDirectories)
                         .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var baseName = Path.GetFileNameWithoutExtension(dxf);
                // For example, folder "Doors" and file "Door-36_in.dxf" give
                // "DXF_Doors_Door-36_in"; a second file with that base name in a nested folder
                // becomes "DXF_Doors_Door-36_in_2".
                var blockName = MakeUniqueName($"DXF_{folder}_{baseName}", usedNames);
                usedNames.Add(blockName);

                var caption = Humanize(baseName);
                var rel = Path.GetDirectoryName(dxf)!;
                // subDesc is "." for files directly in the category folder. For a file in
                // "Interior/Single", only the last segment is used, so the caption becomes "Single
                // — Door 36 in".
                var subDesc = Path.GetRelativePath(dir, rel);
                if (!string.IsNullOrEmpty(subDesc) && subDesc != ".")
                    caption = Humanize(Path.GetFileName(subDesc)) + " — " + caption;

                catalog.Blocks.Add(new SymbolBlockDto
                {
                    Name = blockName,
                    Layer = meta.Layer,
                    Kind = "dxf",
                    Caption = caption,
                    SourceDxf = dxf,
                    ScaleToMm = scaleToMm,
                });

                // Only the palette caption is cut to 28 characters; the block keeps the full
                // caption. The INSERT| tag is what ties the tool to the block name.
                tools.Add(new PaletteToolDto
                {
                    Caption = caption.Length <= 28 ? caption : caption[..28],
                    Tag = $"INSERT|{blockName}",
                    Icon = meta.Icon,
                });
                added++;
            }

            // Called once per category folder; a folder that held no DXF files adds no category.
            AppendTools(catalog, meta, tools);
        }

        return added;
    }

    /// <summary>Ký hiệu bản vẽ từ <c>DrawingSymbols/*.dxf</c>.</summary>
    public static int MergeDrawingSymbols(ArchitectureCatalog catalog, string? symbolsRoot = null)
    {
        // As in MergeInto, an explicit root that does not exist returns 0.
        symbolsRoot ??= ResolveDrawingSymbolsRoot();
        if (symbolsRoot == null || !Directory.Exists(symbolsRoot))
            return 0;

        // All drawing symbols share one category, whose layer is "0".
        const string folder = "Symbols";
        var meta = CategoryMap[folder];
        var usedNames = new HashSet<string>(catalog.Blocks.Select(b => b.Name), StringComparer.OrdinalIgnoreCase);
        var tools = new List<PaletteToolDto>();
        int added = 0;

        foreach (var dxf in EnumerateDxf(symbolsRoot, SearchOption.AllDirectories)
                     .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            var baseName = Path.GetFileNameWithoutExtension(dxf);
            // The "DXF_sym_" prefix keeps these names apart from the per-folder "DXF_{folder}_"
            // names of MergeInto.
            var blockName = MakeUniqueName($"DXF_sym_{baseName}", usedNames);
            usedNames.Add(blockName);
            var caption = Humanize(baseName);

            catalog.Blocks.Add(new SymbolBlockDto
            {
                Name = blockName,
                Layer = meta.Layer,
                Kind = "dxf",
                Caption = caption,
                SourceDxf = dxf,
                ScaleToMm = 25.4,
            });

            tools.Add(new PaletteToolDto
            {
                Caption = caption.Length <= 28 ? caption : caption[..28],
                Tag = $"INSERT|{blockName}",
                Icon = meta.Icon,
            });
            added++;
        }

        // The whole symbols tree is flushed as one batch, so the category title count covers all
        // files found.
        AppendTools(catalog, meta, tools);
        return added;
    }

    /// <summary>Khối DXF từ thư mục community_shares (arch_blocks, architect3, plumbing, electrical, user_tonghop, ...).</summary>
    public static int MergeCommunityShares(ArchitectureCatalog catalog, string? communityRoot = null)
    {
        communityRoot ??= ResolveCommunitySharesRoot();
        if (communityRoot == null || !Directory.Exists(communityRoot))
            return 0;

        // Seeded after MergeInto and MergeDrawingSymbols when called from MergeAll, so their names
        // are treated as taken.
        var usedNames = new HashSet<string>(catalog.Blocks.Select(b => b.Name), StringComparer.OrdinalIgnoreCase);
        // Tools are collected per category key and appended only at the end, so each category gets
        // one AppendTools call however many source folders feed it.
        var bucketTools = new Dictionary<string, List<PaletteToolDto>>(StringComparer.OrdinalIgnoreCase);
        int added = 0;

        // A forced category key wins over the guess from the file name; a key missing from
        // CategoryMap takes the "Other" metadata while the bucket stays under the original key.
        void AddFile(string dxf, string namePrefix, double scaleToMm, string? forceCategoryKey = null)
        {
            var baseName = Path.GetFileNameWithoutExtension(dxf);
            var catKey = forceCategoryKey ?? GuessCategoryKey(baseName);
            if (!CategoryMap.TryGetValue(catKey, out var meta))
                meta = CategoryMap["Other"];

            // The prefix marks which source folder the block came from, e.g. "COM_plumb_Sink_1"
            // for plumbing/Sink_1.dxf.
            var blockName = MakeUniqueName($"{namePrefix}_{baseName}", usedNames);
            usedNames.Add(blockName);
            var caption = Humanize(baseName);

            catalog.Blocks.Add(new SymbolBlockDto
            {
                Name = blockName,
                Layer = meta.Layer,
                Kind = "dxf",
                Caption = caption,
                SourceDxf = dxf,
                ScaleToMm = scaleToMm,
            });

            if (!bucketTools.TryGetValue(catKey, out var tools))
            {
                tools = new List<PaletteToolDto>();
                bucketTools[catKey] = tools;
            }

            tools.Add(new PaletteToolDto
            {
                Caption = caption.Length <= 28 ? caption : caption[..28],
                Tag = $"INSERT|{blockName}",
                Icon = meta.Icon,
            });
            added++;
        }

        // ── arch_blocks root (plan views, then elevation views) ──
        var archBlocks = Path.Combine(communityRoot, "arch_blocks");
        if (Directory.Exists(archBlocks))
        {
            // Only the top level of arch_blocks is read. The plan pass guesses a category from
            // each name, while the elevation pass forces "Elevations" and uses a different prefix.
            foreach (var dxf in SelectPlanViews(EnumerateDxf(archBlocks, SearchOption.TopDirectoryOnly))
                         .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                AddFile(dxf, "COM_arch", 25.4);
            }

            foreach (var dxf in SelectElevationViews(EnumerateDxf(archBlocks, SearchOption.TopDirectoryOnly))
                         .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                AddFile(dxf, "COM_elev", 25.4, "Elevations");
            }
        }

        // ── architect3 (prefer -V files when present) ──
        var arch3 = Path.Combine(communityRoot, "architect3");
        if (Directory.Exists(arch3))
        {
            // If any file name ends in "-V", only those files are added; otherwise all are. For
            // example, A-V, A-e and B give only A-V. The scale 1.0 leaves coordinates unscaled.
            var all = EnumerateDxf(arch3, SearchOption.AllDirectories).ToList();
            var partial = all.Where(f => Path.GetFileNameWithoutExtension(f).EndsWith("-V", StringComparison.OrdinalIgnoreCase)).ToList();
            var full = partial.Count > 0 ? (IReadOnlyList<string>)partial : all;
            foreach (var dxf in full.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                AddFile(dxf, "COM_a3", 1.0);
        }

        // ── plumbing ──
        var plumbing = Path.Combine(communityRoot, "plumbing");
        if (Directory.Exists(plumbing))
        {
            foreach (var dxf in EnumerateDxf(plumbing, SearchOption.AllDirectories)
                         .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                AddFile(dxf, "COM_plumb", 25.4, "Fixtures");
            }
        }

        // ── electrical (skip template clutter) ──
        var elec = Path.Combine(communityRoot, "electrical");
        if (Directory.Exists(elec))
        {
            // Files whose name contains "Template" or starts with "A4-" are left out.
            foreach (var dxf in EnumerateDxf(elec, SearchOption.AllDirectories)
                         .Where(f => !Path.GetFileName(f).Contains("Template", StringComparison.OrdinalIgnoreCase)
                                  && !Path.GetFileName(f).StartsWith("A4-", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                AddFile(dxf, "COM_elec", 25.4, "Electrical");
            }
        }

        // ── gas stove ──
        var stove = Path.Combine(communityRoot, "gas-stove-4-flames.dxf");
        if (File.Exists(stove))
            AddFile(stove, "COM_stove", 25.4, "Appliances");

        // ── user_tonghop subfolders ──
        var tonghop = Path.Combine(communityRoot, "user_tonghop");
        if (Directory.Exists(tonghop))
        {
            foreach (var sub in Directory.GetDirectories(tonghop))
            {
                // The subfolder name is lower-cased before matching, so "Doors" and "DOORS" both
                // map to Doors; names not listed fall to "Other". Files here use scale 1.0.
                var key = Path.GetFileName(sub).ToLowerInvariant();
                var cat = key switch
                {
                    "doors" => "Doors",
                    "windows" => "Windows",
                    "landscape" => "Landscaping",
                    "electrical" => "Electrical",
                    "fixtures" => "Fixtures",
                    "furniture" => "Furniture",
                    "elevations" => "Elevations",
                    "titleblocks" => "Titleblocks",
                    "neoclassical" => "Neoclassical",
                    _ => "Other",
                };
                foreach (var dxf in EnumerateDxf(sub, SearchOption.AllDirectories)
                             .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                {
                    AddFile(dxf, "COM_th", 1.0, cat);
                }
            }
        }

        // ── other loose subfolders ──
        foreach (var sub in Directory.GetDirectories(communityRoot))
        {
            var name = Path.GetFileName(sub);
            if (HandledCommunityDirs.Contains(name) || name.StartsWith(".", StringComparison.Ordinal))
                continue;

            var plans = SelectPlanViews(EnumerateDxf(sub, SearchOption.AllDirectories)).ToList();
            if (plans.Count == 0)
                continue;

            // Characters other than letters and digits become '_', and the result is capped at 16
            // characters; for example "kitchen set" gives the prefix "COM_kitchen_set".
            var prefix = new string(name.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
            if (prefix.Length > 16)
                prefix = prefix[..16];

            foreach (var dxf in plans.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                AddFile(dxf, $"COM_{prefix}", 25.4);
        }

        // Loose files at community root
        foreach (var dxf in EnumerateDxf(communityRoot, SearchOption.TopDirectoryOnly)
                     .Where(f => !Path.GetFileName(f).Equals("gas-stove-4-flames.dxf", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            AddFile(dxf, "COM_root", 25.4);
        }

        // Buckets are flushed in dictionary order. A key unknown to CategoryMap appends to the
        // "Other" category.
        foreach (var (catKey, tools) in bucketTools)
        {
            if (!CategoryMap.TryGetValue(catKey, out var meta))
                meta = CategoryMap["Other"];
            AppendTools(catalog, meta, tools);
        }

        return added;
    }

    /// <remarks>
    /// Nạp một block DXF chưa có trong <c>doc.Blocks</c>.
    /// </remarks>
    public static bool EnsureBlockLoaded(ArchitectureCatalog catalog, ProjectDocument doc, string blockName)
    {
        // The lookup result is checked for null, and an entry without a source DXF path cannot be
        // loaded.
        var entry = catalog.TimKhoi(blockName);
        if (entry == null || string.IsNullOrWhiteSpace(entry.SourceDxf))
            return false;

        // An existing block is kept as it is and not re-imported. This check comes after the
        // catalog lookup, so a block in the document with no catalog entry still returns false.
        if (doc.Blocks.ContainsKey(blockName))
            return true;

        // The layer is created before the import, so it stays in the document even if the import
        // then fails; a blank layer name becomes "0".
        doc.GetOrCreateLayer(string.IsNullOrWhiteSpace(entry.Layer) ? "0" : entry.Layer);
        // A zero or negative scale falls back to 25.4, matching the merge defaults.
        var scale = entry.ScaleToMm <= 0 ? 25.4 : entry.ScaleToMm;
        // The block is stored only when the importer returns a non-null result; on null the
        // document's blocks are left unchanged.
        var block = DxfSymbolImporter.TryImport(entry.SourceDxf, blockName, scale);
        if (block == null)
            return false;

        doc.Blocks[blockName] = block;
        return true;
    }

    private static void AddPlanFolder(
        string folder,
        string prefix,
        double scale,
        string category,
        Action<string, string, double, string> addFile)
    {
        if (!Directory.Exists(folder))
            return;

        foreach (var dxf in EnumerateDxf(folder, SearchOption.AllDirectories)
                     .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            addFile(dxf, prefix, scale, category);
    }

    /// <summary>
    /// Maps a category key to its palette category id, title, layer and icon. Keys match
    /// case-insensitively, so folder names match in any case, and several keys share a layer such
    /// as FURN.
    /// </summary>
    private static readonly Dictionary<string, (string Id, string Title, string Layer, string Icon)> CategoryMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Doors"] = ("dxf_doors", "Cửa (DXF)", "DOOR", "IconDoor"),
            ["Windows"] = ("dxf_windows", "Cửa sổ (DXF)", "WINDOW", "IconWindow"),
            ["Fixtures"] = ("dxf_fixtures", "Vệ sinh / Fixtures (DXF)", "SANITARY", "IconInsert"),
            ["Furniture"] = ("dxf_furniture", "Nội thất (DXF)", "FURN", "IconInsert"),
            ["Cabinets"] = ("dxf_cabinets", "Tủ bếp (DXF)", "FURN", "IconInsert"),
            ["Appliances"] = ("dxf_appliances", "Thiết bị (DXF)", "FURN", "IconInsert"),
            ["Landscaping"] = ("dxf_landscape", "Cảnh quan (DXF)", "FURN", "IconInsert"),
            ["Electrical"] = ("dxf_electrical", "Điện (DXF)", "ELEC", "IconInsert"),
            ["Symbols"] = ("dxf_symbols", "Ký hiệu bản vẽ (DXF)", "0", "IconInsert"),
            ["Mep"] = ("dxf_mep", "MEP / Ống (DXF)", "SANITARY", "IconInsert"),
            ["Elevations"] = ("dxf_elev", "Mặt đứng (DXF)", "FURN", "IconInsert"),
            ["Titleblocks"] = ("dxf_title", "Title blocks (DXF)", "0", "IconInsert"),
            ["Neoclassical"] = ("dxf_neo", "Neoclassical (DXF)", "FURN", "IconInsert"),
            ["Other"] = ("dxf_other", "Khác (DXF)", "FURN", "IconInsert"),
        };

    /// <summary>
    /// Folders read by the dedicated passes in MergeCommunityShares, which the generic subfolder
    /// pass must skip so their files are not added twice.
    /// </summary>
    private static readonly HashSet<string> HandledCommunityDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "arch_blocks",
        "architect3",
        "plumbing",
        "electrical",
        "user_tonghop",
    };

    /// <summary>
    /// Hidden, system and reparse-point entries are skipped, and folders that cannot be read are
    /// passed over instead of throwing. Case-insensitive matching also picks up ".DXF" files.
    /// </summary>
    private static IEnumerable<string> EnumerateDxf(string root, SearchOption option) =>
        Directory.EnumerateFiles(
            root,
            "*.dxf",
            new EnumerationOptions
            {
                RecurseSubdirectories = option == SearchOption.AllDirectories,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
                MatchCasing = MatchCasing.CaseInsensitive,
                IgnoreInaccessible = true,
            });

    private static void AppendTools(
        ArchitectureCatalog catalog,
        (string Id, string Title, string Layer, string Icon) meta,
        List<PaletteToolDto> tools)
    {
        // An empty batch returns early, so no empty category is created.
        if (tools.Count == 0)
            return;

        // Categories are matched by id. A match gets the tools appended and its title rebuilt from
        // the full count, e.g. 10 existing plus 5 new gives "Title (15)".
        var category = catalog.Categories.FirstOrDefault(c => c.Id == meta.Id);
        if (category == null)
        {
            catalog.Categories.Add(new PaletteCategoryDto
            {
                Id = meta.Id,
                Title = $"{meta.Title} ({tools.Count})",
                Tools = tools,
            });
        }
        else
        {
            category.Tools.AddRange(tools);
            category.Title = $"{meta.Title} ({category.Tools.Count})";
        }
    }

    /// <summary>
    /// Keeps files whose lower-cased base name ends in an elevation suffix or in "-e". Duplicate
    /// paths that differ only in case are yielded once.
    /// </summary>
    private static IEnumerable<string> SelectElevationViews(IEnumerable<string> files)
    {
        foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var baseName = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
            if (baseName.EndsWith("_view", StringComparison.Ordinal)
                || baseName.EndsWith("_profile", StringComparison.Ordinal)
                || baseName.EndsWith("_side", StringComparison.Ordinal)
                || baseName.EndsWith("_elev", StringComparison.Ordinal)
                || baseName.EndsWith("_front", StringComparison.Ordinal)
                || baseName.EndsWith("-e", StringComparison.Ordinal))
            {
                yield return file;
            }
        }
    }

    /// <summary>Giữ bản mặt bằng; bỏ các bản mặt đứng (_view, _profile, _side, _elev, _front) và bản -e khi đã có bản -V.</summary>
    private static IEnumerable<string> SelectPlanViews(IEnumerable<string> files)
    {
        // Materialized so the distinct list can be iterated more than once.
        var list = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var tops = new HashSet<string>(
            list.Where(f => Path.GetFileNameWithoutExtension(f).EndsWith("_top", StringComparison.OrdinalIgnoreCase))
                .Select(f =>
                {
                    var baseName = Path.GetFileNameWithoutExtension(f);
                    return baseName[..^4]; // strip _top
                }),
            StringComparer.OrdinalIgnoreCase);

        foreach (var file in list)
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            var baseName = stem.ToLowerInvariant();

            // "_top" files are kept before the elevation-suffix test runs.
            if (baseName.EndsWith("_top", StringComparison.Ordinal))
            {
                yield return file;
                continue;
            }

            if (baseName.EndsWith("_view", StringComparison.Ordinal)
                || baseName.EndsWith("_profile", StringComparison.Ordinal)
                || baseName.EndsWith("_side", StringComparison.Ordinal)
                || baseName.EndsWith("_elev", StringComparison.Ordinal)
                || baseName.EndsWith("_front", StringComparison.Ordinal))
            {
                continue;
            }

            // A "-e" file is dropped only when a sibling with the same stem plus "-V" exists in
            // the same folder; e.g. "Sofa-e.dxf" is skipped if "Sofa-V.dxf" is present, and kept
            // otherwise.
            if (baseName.EndsWith("-e", StringComparison.Ordinal))
            {
                var dir = Path.GetDirectoryName(file)!;
                // Cut from the original-case stem so the sibling path keeps the file's own casing.
                var parentStem = stem[..^2];
                var view = Path.Combine(dir, parentStem + "-V" + Path.GetExtension(file));
                if (File.Exists(view))
                    continue;
            }

            yield return file;
        }
    }

    /// <summary>
    /// Tests run top to bottom on the lower-cased name and the first match wins, so order matters;
    /// "bathroom_cabinet" hits "bath" and becomes Fixtures before the Cabinets test is reached.
    /// Matches are plain substrings, so "van" also catches "vanity".
    /// </summary>
    private static string GuessCategoryKey(string baseName)
    {
        var n = baseName.ToLowerInvariant();

        if (n.Contains("door") || n.Contains("cua") || n is "d1" or "d2" or "d3" or "d4")
            return "Doors";
        if (n.Contains("window") || n.Contains("win"))
            return "Windows";
        if (n.Contains("toilet") || n.Contains("wc") || n.Contains("bidet") || n.Contains("sink")
            || n.Contains("shower") || n.Contains("showe") || n.Contains("bath") || n.Contains("thub")
            || n.Contains("urinary") || n.Contains("laund") || n.Contains("hydro") || n.Contains("basin")
            || n.Contains("van") || n.Contains("plumb"))
        {
            return "Fixtures";
        }
        if (n.Contains("fridge") || n.Contains("cooker") || n.Contains("stove") || n.Contains("washer")
            || n.Contains("dryer") || n.Contains("applian") || n.Contains("range") || n.Contains("micro"))
        {
            return "Appliances";
        }
        if (n.Contains("cabinet") || n.Contains("cupboard") || n.Contains("drawer"))
            return "Cabinets";
        if (n.Contains("fountain") || n.Contains("manhole") || n.Contains("pond") || n.Contains("drain")
            || n.Contains("pump") || n.Contains("valve") || n.Contains("tank"))
            return "Mep";
        // "bush" is tested inside this branch and sends the name to Landscaping rather than
        // Electrical.
        if (n.Contains("outlet") || n.Contains("switch") || n.Contains("light") || n.Contains("panel") || n.Contains("bush"))
        {
            if (n.Contains("bush"))
                return "Landscaping";
            return "Electrical";
        }
        // && binds tighter than ||, so the last clause means a name starting with "v" of at most
        // three characters, e.g. "v1".
        if (n.Contains("cay") || n.Contains("tree") || n.Contains("plant") || n.Contains("landscap")
            || n.Contains("person") || n.Contains("dog") || n.Contains("cat") || n.Contains("cow")
            || n.Contains("chick") || n.Contains("chau") || n.Contains("bui")
            || n.StartsWith("v") && n.Length <= 3) // V1, V2… plants
        {
            return "Landscaping";
        }
        // Exact names "es", "c", "ct-1" and "ct-2" are matched whole, not as substrings.
        if (n.Contains("den") || n.Contains("cot dien") || n.Contains("tru den") || n.Contains("pole")
            || n.Contains("fuse") || n.Contains("acb") || n.Contains("elec") || n.Contains("cb-") || n.Contains("wt-")
            || n.StartsWith("pe") || n is "es" or "c" or "ct-1" or "ct-2")
        {
            return "Electrical";
        }
        if (n.StartsWith("aw") || n.Contains("pipe") || n.Contains("valve") || n.Contains("duct"))
            return "Mep";
        if (n.Contains("bed") || n.Contains("chair") || n.Contains("sofa") || n.Contains("couch")
            || n.Contains("table") || n.Contains("desk") || n.Contains("furn") || n.Contains("piano")
            || n.Contains("bookshelf") || n.Contains("lounger") || n.Contains("breakfast"))
        {
            return "Furniture";
        }
        if (n.Contains("khung") || n.Contains("title") || n.Contains("stamp") || n.Contains("cartouche"))
            return "Titleblocks";
        if (n.Contains("tcd") || n.Contains("neo") || n.Contains("tan co"))
            return "Neoclassical";

        return "Other";
    }

    /// <summary>
    /// Characters other than letters, digits, '-' and '_' become '_', and the result is cut to 64
    /// characters. Suffixes then count up from 2, so "A B" gives "A_B", then "A_B_2", "A_B_3". The
    /// caller must add the result to the used set itself, and a suffix can push the name past 64
    /// characters.
    /// </summary>
    private static string MakeUniqueName(string raw, HashSet<string> used)
    {
        var safe = new string(raw.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_').ToArray());
        if (safe.Length > 64)
            safe = safe[..64];

        var name = safe;
        var n = 2;
        while (used.Contains(name))
            name = $"{safe}_{n++}";
        return name;
    }

    /// <summary>
    /// For example "Door-36_in" becomes "Door 36 in"; letter case and other characters are left as
    /// they are.
    /// </summary>
    private static string Humanize(string name) =>
        name.Replace('-', ' ').Replace('_', ' ');
}

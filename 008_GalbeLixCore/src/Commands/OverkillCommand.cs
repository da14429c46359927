/*
 * Finds lines on the same layer that are collinear and overlap or touch within a tolerance, and
 * replaces each such cluster with one line spanning their combined extent. OverkillCommand
 * analyzes the active entities on Start and keeps the plan for Enter; ApplyOverkill removes the
 * source lines, adds the merged ones and pushes an undo step that swaps them back.
 * OverkillGeometry groups lines per layer, links mergeable pairs with union-find and builds one
 * merged line per cluster, without touching the document or the undo stack.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <para><b>OVERKILL</b> — gộp line collinear trong cùng layer trên Core document.</para>
    /// <para>Start: xem trước. Enter: thực thi. Esc: hủy. Undo/redo qua <see cref="LambdaUndo"/>.</para>
    /// </summary>
    public sealed class OverkillCommand : CadCommandBase
    {
        /// <summary>
        /// The plan is computed at Start and reused by OnEnter, so Enter applies exactly what the
        /// preview reported.
        /// </summary>
        private OverkillPlan? _plan;

        public override string Name => "OVERKILL";

        public override void Start(CommandContext ctx)
        {
            _plan = OverkillPlan.Analyze(ctx.Document.ActiveEntities);
            ReportPlan(ctx, _plan);
            if (_plan.IsEmpty)
            {
                Prompt = "";
                return;
            }
            Prompt = "Enter để OVERKILL / Esc hủy:";
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            // Covers OnEnter being reached without Start having stored a plan.
            _plan ??= OverkillPlan.Analyze(ctx.Document.ActiveEntities);
            if (_plan.IsEmpty)
                return CommandResult.Completed;

            return ApplyOverkill(ctx, _plan);
        }

        public static CommandResult ApplyOverkill(CommandContext ctx, OverkillPlan? plan = null)
        {
            plan ??= OverkillPlan.Analyze(ctx.Document.ActiveEntities);
            if (plan.IsEmpty)
            {
                ctx.Msg("OVERKILL: không có line trùng/chồng để gộp.");
                return CommandResult.Completed;
            }

            // Source lines are collected before any edit; Distinct keeps a line listed in two
            // merges from being passed twice to RemoveEntities.
            var removed = plan.Merges
                .SelectMany(m => m.SourceLines)
                .Distinct()
                .ToList();
            var added = plan.Merges.Select(m => m.MergedLine).ToList();

            // Removal precedes adding, and the undo entry is pushed only after both, so the stack
            // describes an edit that has already been applied.
            ctx.Document.RemoveEntities(removed, true);
            foreach (var merged in added)
                ctx.Document.AddEntity(merged);

            // The lambdas capture the same removed and added lists, so undo reinserts the original
            // CadLine objects and redo reuses the same merged objects instead of recomputing the
            // plan.
            ctx.Undo.Push(new LambdaUndo(
                "OVERKILL",
                undo: () =>
                {
                    ctx.Document.RemoveEntities(added, true);
                    foreach (var line in removed)
                        ctx.Document.AddEntity(line);
                    ctx.Redraw();
                },
                redo: () =>
                {
                    ctx.Document.RemoveEntities(removed, true);
                    foreach (var merged in added)
                        ctx.Document.AddEntity(merged);
                    ctx.Redraw();
                }));

            int removedCount = removed.Count;
            int addedCount = added.Count;
            ctx.Msg($"OVERKILL: {removedCount} line → {addedCount} line.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        private static void ReportPlan(CommandContext ctx, OverkillPlan plan)
        {
            if (plan.IsEmpty)
            {
                ctx.Msg("OVERKILL: không có line trùng/chồng trên cùng layer.");
                return;
            }

            ctx.Msg($"OVERKILL — xem trước: gộp {plan.RemovedLineCount} line thành {plan.AddedLineCount} line.");
        }
    }

    /// <summary>Kế hoạch gộp overkill (thuần hình học, test được).</summary>
    public sealed class OverkillPlan
    {
        public IReadOnlyList<OverkillMerge> Merges { get; }

        public bool IsEmpty => Merges.Count == 0;

        /// <summary>
        /// This is the sum of cluster sizes; clusters from FindMerges are disjoint, so it matches
        /// the distinct count that ApplyOverkill removes.
        /// </summary>
        public int RemovedLineCount => Merges.Sum(m => m.SourceLines.Count);

        public int AddedLineCount => Merges.Count;

        public OverkillPlan(IReadOnlyList<OverkillMerge> merges)
        {
            Merges = merges;
        }

        public static OverkillPlan Analyze(IEnumerable<Entity> entities, double tol = 0.001)
            => new(OverkillGeometry.FindMerges(entities.OfType<CadLine>(), tol));
    }

    /// <summary>Một cụm line cần thay bằng một line gộp.</summary>
    public sealed class OverkillMerge
    {
        public IReadOnlyList<CadLine> SourceLines { get; }
        public CadLine MergedLine { get; }

        public OverkillMerge(IReadOnlyList<CadLine> sourceLines, CadLine mergedLine)
        {
            SourceLines = sourceLines;
            MergedLine = mergedLine;
        }
    }

    /// <summary>Hình học thuần cho OVERKILL — không phụ thuộc Core document/undo.</summary>
    public static class OverkillGeometry
    {
        public static IReadOnlyList<OverkillMerge> FindMerges(IEnumerable<CadLine> lines, double tol = 0.001)
        {
            var merges = new List<OverkillMerge>();
            // Lines no longer than tol are dropped before grouping, and only lines sharing a
            // LayerId are ever compared.
            foreach (var group in lines
                         .Where(l => IsValidLine(l, tol))
                         .GroupBy(l => l.LayerId))
            {
                merges.AddRange(FindMergesInLayer(group.ToList(), tol));
            }

            return merges;
        }

        private static IEnumerable<OverkillMerge> FindMergesInLayer(IReadOnlyList<CadLine> lines, double tol)
        {
            if (lines.Count < 2)
                yield break;

            int n = lines.Count;
            // This is union-find over indices: each line starts as its own root, and Find shortens
            // paths by pointing each visited node at its grandparent.
            int[] parent = Enumerable.Range(0, n).ToArray();

            int Find(int i)
            {
                while (parent[i] != i)
                {
                    parent[i] = parent[parent[i]];
                    i = parent[i];
                }

                return i;
            }

            void Union(int a, int b)
            {
                int ra = Find(a);
                int rb = Find(b);
                if (ra != rb)
                    parent[rb] = ra;
            }

            // Every pair is tested, which is O(n²) per layer. Merging is transitive, so if A
            // touches B and B touches C, all three join one cluster even when A and C are apart.
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    if (CanMerge(lines[i], lines[j], tol))
                        Union(i, j);
                }
            }

            foreach (var group in lines
                         .Select((line, index) => (line, index))
                         .GroupBy(x => Find(x.index))
                         .Where(g => g.Count() > 1))
            {
                var cluster = group.Select(x => x.line).ToList();
                var merged = MergeCluster(cluster, tol);
                // If a cluster's merged extent comes out shorter than tol, it yields no merge and
                // its lines stay as they are.
                if (merged != null)
                    yield return new OverkillMerge(cluster, merged);
            }
        }

        public static bool CanMerge(CadLine a, CadLine b, double tol = 0.001)
        {
            // The layer and length checks repeat what FindMerges already filters, because this
            // method is public and can be called on any pair.
            if (a.LayerId != b.LayerId)
                return false;

            if (!IsValidLine(a, tol) || !IsValidLine(b, tol))
                return false;

            if (!ModifyGeometry.AreCollinear(a.Start, a.End, b.Start, b.End, tol))
                return false;

            var dirA = (a.End - a.Start).Normalized();
            var origin = a.Start;

            // Both lines are projected onto a's direction from a.Start. For example, with the
            // default tol 0.001, a (0,0)-(10,0) gives [0,10] and b (10.0005,0)-(20,0) gives
            // [10.0005,20]; since 10 + 0.001 ≥ 10.0005, they merge.
            var ia = ProjectInterval(a, origin, dirA);
            var ib = ProjectInterval(b, origin, dirA);

            return IntervalsOverlapOrTouch(ia, ib, tol);
        }

        public static CadLine? MergeCluster(IReadOnlyList<CadLine> lines, double tol = 0.001)
        {
            if (lines.Count == 0)
                return null;

            // The longest line supplies origin and direction. Example: for (0,0)-(5,0) and
            // (3,0)-(9,0), the seed is the second line with origin (3,0); the intervals are [-3,2]
            // and [0,6], so mn = -3, mx = 6, and the result runs from (0,0) to (9,0).
            var seed = lines.OrderByDescending(l => Geometry.Vec2.Distance(l.Start, l.End)).First();
            var dir = (seed.End - seed.Start);
            if (dir.Length < tol)
                return null;

            var unit = dir.Normalized();
            var origin = seed.Start;

            double mn = double.PositiveInfinity;
            double mx = double.NegativeInfinity;

            foreach (var line in lines)
            {
                var (t0, t1) = ProjectInterval(line, origin, unit);
                mn = Math.Min(mn, t0);
                mx = Math.Max(mx, t1);
            }

            if (mx - mn < tol)
                return null;

            // Layer, level and phase are copied from lines[0], the first line of the cluster in
            // input order, not from the seed.
            var first = lines[0];
            return new CadLine
            {
                LayerId = first.LayerId,
                LevelId = first.LevelId,
                PhaseName = first.PhaseName,
                Start = origin + unit * mn,
                End = origin + unit * mx
            };
        }

        private static bool IsValidLine(CadLine line, double tol)
            => Geometry.Vec2.Distance(line.Start, line.End) > tol;

        private static (double T0, double T1) ProjectInterval(CadLine line, Geometry.Vec2 origin, Geometry.Vec2 unit)
        {
            double t0 = Geometry.Vec2.Dot(line.Start - origin, unit);
            double t1 = Geometry.Vec2.Dot(line.End - origin, unit);
            // Endpoints are ordered so that a line drawn in the opposite direction still yields an
            // interval with T0 ≤ T1.
            return t0 <= t1 ? (t0, t1) : (t1, t0);
        }

        private static bool IntervalsOverlapOrTouch((double T0, double T1) a, (double T0, double T1) b, double tol)
        {
            // The tol slack lets intervals separated by a gap of up to tol count as touching, not
            // only those that overlap or share an endpoint.
            return a.T1 + tol >= b.T0 && b.T1 + tol >= a.T0;
        }
    }
}

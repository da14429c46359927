/*
 * Two immutable records that carry strings and an int, and in the first a read-only list of
 * strings.
 */
using System.Collections.Generic;

namespace GalbeLix.Core.Commands;

public sealed record DongDemKhoi(string Ten, int So, IReadOnlyList<string> Lop);

public sealed record DongDemTheoLop(string Lop, string Ten, int So);

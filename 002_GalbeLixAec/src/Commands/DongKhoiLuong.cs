/*
 * One row of quantity data: three text labels, a component count and values keyed by CotKhoiLuong.
 * The indexer yields 0 for any column missing from GiaTri, rather than throwing.
 */
using System.Collections.Generic;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using GalbeLix.Aec.Entities;

namespace GalbeLix.Aec.Commands;

public sealed class DongKhoiLuong
{
  public string Cap { get; init; } = "";
  public string HangMuc { get; init; } = "";
  public string Nhom { get; init; } = "";
  public int SoCauKien { get; init; }
  public IReadOnlyDictionary<CotKhoiLuong, double> GiaTri { get; init; } = new Dictionary<CotKhoiLuong, double>();

  public double this[CotKhoiLuong cot] => GiaTri.TryGetValue(cot, out var v) ? v : 0;
}

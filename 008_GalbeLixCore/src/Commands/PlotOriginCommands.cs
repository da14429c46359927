using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands
{
    /// <summary>Phiên in gần nhất.</summary>
    public readonly record struct PlotJournalEntry(string Path, DateTime TimeLocal, string Kind);

    /// <summary>Dữ liệu lệnh gắn vào bản vẽ (bảng lookup — không entity/XData).</summary>
    public sealed class ContentSessionData
    {
        /// <summary>Standards file gắn vào bản vẽ.</summary>
        public List<string> StandardsFiles { get; } = new();

        /// <summary>Lần in cuối cùng.</summary>
        public PlotJournalEntry? LastPlot { get; set; }
    }

    /// <summary>
    /// Session data sits beside each document without being saved in it. The table holds documents
    /// weakly, so the data goes away with its document. GetOrCreateValue makes an empty record on
    /// first request.
    /// </summary>
    public static class ContentSessionStore
    {
        private static readonly ConditionalWeakTable<ProjectDocument, ContentSessionData> Table = new();

        public static ContentSessionData For(ProjectDocument doc) => Table.GetOrCreateValue(doc);
    }
}

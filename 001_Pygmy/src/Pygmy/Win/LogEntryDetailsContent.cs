/*
 * Splits a log entry's details text into numbered display rows and searches those rows. CreateRows
 * pretty-prints any XML that parses from the first '<' onward, turns every line ending into '\n',
 * and cuts each line into rows of at most MaximumRowLength characters. Each row keeps its
 * character offset into that normalized text. LogEntryDetailsSearchIndex rebuilds the text from
 * those offsets and maps each case-insensitive match to the row it starts in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Pygmy.Win;

/// <summary>
/// Offset is a position in the whole normalized text, not within the row.
/// </summary>
internal readonly record struct LogDetailsMatch(int Row, int Offset, int Length);

internal sealed class LogEntryDetailsSearchIndex
{
    readonly IReadOnlyList<LogDetailsRow> _rows;
    readonly string _display;

    public LogEntryDetailsSearchIndex(IReadOnlyList<LogDetailsRow> rows)
    {
        _rows = rows;

        var display = new StringBuilder();
        foreach (var row in rows)
        {
            // Pads with '\n' up to the row's offset, restoring the newlines dropped between lines;
            // this pads nothing when a row continues a split line. Offsets must ascend, or the
            // count goes negative and Append throws.
            display.Append('\n', row.Offset - display.Length);
            display.Append(row.Text);
        }

        _display = display.ToString();
    }

    public IReadOnlyList<LogDetailsMatch> FindMatches(string query, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrEmpty(query))
        {
            return [];
        }

        var matches = new List<LogDetailsMatch>();
        var rowIndex = 0;
        var start = 0;

        while (start < _display.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var displayOffset = _display.IndexOf(query, start, StringComparison.OrdinalIgnoreCase);
            if (displayOffset < 0)
            {
                break;
            }

            // rowIndex only moves forward because matches arrive in increasing offset order; a
            // match crossing a split-row boundary belongs to the row it starts in.
            while (rowIndex + 1 < _rows.Count && _rows[rowIndex + 1].Offset <= displayOffset)
            {
                rowIndex++;
            }

            matches.Add(new(rowIndex, displayOffset, query.Length));
            // Resuming after the whole match keeps matches from overlapping: "aa" in "aaa" matches
            // only at offset 0.
            start = displayOffset + query.Length;
        }

        return matches;
    }

    /// <summary>
    /// Returns the index of the first match ending after offset, or matches.Count if none; matches
    /// must be sorted by offset. Example: matches at 0 and 10, length 3, offset 5 gives 1.
    /// </summary>
    public static int FirstOverlappingMatch(IReadOnlyList<LogDetailsMatch> matches, int offset)
    {
        var lower = 0;
        var upper = matches.Count;

        while (lower < upper)
        {
            var middle = lower + (upper - lower) / 2;
            var match = matches[middle];
            if (match.Offset + match.Length <= offset)
            {
                lower = middle + 1;
            }
            else
            {
                upper = middle;
            }
        }

        return lower;
    }
}

internal static class LogEntryDetailsContent
{
    public const int MaximumRowLength = 1000;

    public static IReadOnlyList<LogDetailsRow> CreateRows(string original)
    {
        var text = FormatXml(original).Replace("\r\n", "\n").Replace('\r', '\n');
        var rows = new List<LogDetailsRow>();
        var start = 0;

        // Using <= lets empty text, or text ending in '\n', still yield a final empty row.
        while (start <= text.Length)
        {
            var end = text.IndexOf('\n', start);
            if (end < 0)
            {
                end = text.Length;
            }

            // A blank line skips the chunk loop below, so it is added here as one empty row.
            if (end == start)
            {
                rows.Add(new(rows.Count + 1, string.Empty, start));
            }

            var chunkStart = start;
            while (chunkStart < end)
            {
                // Example: a 2500-character line becomes rows of 1000, 1000 and 500 characters at
                // offsets start, start+1000 and start+2000.
                var length = Math.Min(MaximumRowLength, end - chunkStart);

                // Never strand half of a surrogate pair at a row boundary.
                if (chunkStart + length < end &&
                    char.IsHighSurrogate(text[chunkStart + length - 1]) &&
                    char.IsLowSurrogate(text[chunkStart + length]))
                {
                    length--;
                }

                rows.Add(new(
                    rows.Count + 1,
                    text.Substring(chunkStart, length),
                    chunkStart));
                chunkStart += length;
            }

            if (end == text.Length)
            {
                break;
            }

            start = end + 1;
        }

        return rows;
    }

    public static IReadOnlyList<LogDetailsMatch> FindMatches(
        IReadOnlyList<LogDetailsRow> rows,
        string query) =>
        new LogEntryDetailsSearchIndex(rows).FindMatches(query);

    static string FormatXml(string text)
    {
        var xmlStart = text.IndexOf('<');
        if (xmlStart < 0)
        {
            return text;
        }

        try
        {
            using var reader = XmlReader.Create(
                new System.IO.StringReader(text[xmlStart..]),
                new()
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 10_485_760
                });

            var document = XDocument.Load(reader);
            // Text before the first '<' is kept, with trailing whitespace trimmed, on its own line
            // above the formatted XML.
            var formatted = new StringBuilder(text[..xmlStart].TrimEnd());
            if (formatted.Length > 0)
            {
                formatted.AppendLine();
            }

            formatted.Append(document.ToString());
            return formatted.ToString();
        }
        catch (XmlException)
        {
            // Leave malformed payloads untouched.
        }

        return text;
    }
}

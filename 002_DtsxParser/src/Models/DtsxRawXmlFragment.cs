/*
 * Turns a recorded source range back into text, either as the exact slice or with the element's
 * own indentation removed from later lines. ToString walks the slice once, tracking whether it is
 * in content, a tag, CDATA, a comment, a processing instruction or a declaration, and whether a
 * quote is open. At each line start, ShouldDedentLine uses that state to decide whether the
 * leading whitespace is layout that can go or data that must stay. GetMarkupContext picks the
 * state entered at each '<'.
 */
#pragma warning disable CA1720

namespace DtsxParser.Models;

/// <summary>
/// Identifies the exact source range for one DTSX element.
/// </summary>
/// <param name="Source">The exact XML source containing the element.</param>
/// <param name="Start">The zero-based character index where the element begins.</param>
/// <param name="Length">The exact character count of the element.</param>
/// <param name="BaseIndentation">
/// The maximum number of leading tab or space characters removed from
/// continuation lines when <see cref="ToString"/> emits a formatted value.
/// </param>
public readonly record struct DtsxRawXmlFragment(
    string Source, int Start, int Length, int BaseIndentation = 0)
{
    private enum RawXmlContext
    {
        Content,
        Tag,
        CData,
        Comment,
        ProcessingInstruction,
        Declaration,
    }

    public override string ToString()
    {
        // Zero, the default, and any negative value return the slice unchanged.
        if (BaseIndentation <= 0)
        {
            return Source.Substring(Start, Length);
        }
        var raw = Source.AsSpan(Start, Length);
        var output = new System.Text.StringBuilder(Length);
        var context = RawXmlContext.Content;
        var quote = '\0';
        // Starts false because the slice begins at '<', so its first line has no indentation to
        // remove.
        var atLineStart = false;
        for (var index = 0; index < raw.Length; index++)
        {
            if (atLineStart)
            {
                // Removes at most BaseIndentation tabs or spaces, each counting as one. Example
                // with BaseIndentation 4: '      <Child/>' becomes '  <Child/>', and '    </Task>'
                // becomes '</Task>'.
                if (ShouldDedentLine(raw, index, context, quote))
                {
                    var removed = 0;
                    while (removed < BaseIndentation
                        && index < raw.Length
                        && raw[index] is '\t' or ' ')
                    {
                        index++;
                        removed++;
                    }
                    // When the removed blanks reach the end of the slice, nothing more is appended
                    // and the loop ends.
                    if (index >= raw.Length)
                    {
                        break;
                    }
                }
                atLineStart = false;
            }
            var value = raw[index];
            output.Append(value);
            // CRLF is copied as a unit, so it counts as one line break.
            if (value == '\r'
                && index + 1 < raw.Length
                && raw[index + 1] == '\n')
            {
                output.Append(raw[++index]);
            }
            if (value == '\n' || value == '\r')
            {
                atLineStart = true;
                continue;
            }

            switch (context)
            {
                case RawXmlContext.Content:
                    if (value == '<')
                    {
                        // The remainder of the slice from '<' decides which kind of markup has
                        // begun.
                        context = GetMarkupContext(raw[index..]);
                    }
                    continue;
                case RawXmlContext.Tag:
                case RawXmlContext.ProcessingInstruction:
                case RawXmlContext.Declaration:
                    if (quote != '\0')
                    {
                        if (value == quote) quote = '\0';
                        continue;
                    }
                    if (value is '"' or '\'')
                    {
                        quote = value;
                        continue;
                    }
                    // A processing instruction ends only at '?>', so a bare '>' inside it does not
                    // return to content.
                    if (value == '>'
                        && (context != RawXmlContext.ProcessingInstruction
                            || (index > 0 && raw[index - 1] == '?')))
                    {
                        context = RawXmlContext.Content;
                    }
                    continue;
                case RawXmlContext.CData:
                    if (value == '>'
                        && index >= 2
                        && raw[index - 1] == ']'
                        && raw[index - 2] == ']')
                    {
                        context = RawXmlContext.Content;
                    }
                    continue;
                case RawXmlContext.Comment:
                    if (value == '>'
                        && index >= 2
                        && raw[index - 1] == '-'
                        && raw[index - 2] == '-')
                    {
                        context = RawXmlContext.Content;
                    }
                    continue;
                default:
                    continue;
            }
        }
        return output.ToString();
    }

    private static RawXmlContext GetMarkupContext(ReadOnlySpan<char> source)
    {
        // CDATA and comment prefixes are tested before the general '<!' so they are not taken as
        // declarations.
        if (source.StartsWith("<![CDATA[".AsSpan()))
            return RawXmlContext.CData;
        if (source.StartsWith("<!--".AsSpan()))
            return RawXmlContext.Comment;
        if (source.StartsWith("<?".AsSpan()))
            return RawXmlContext.ProcessingInstruction;
        if (source.StartsWith("<!".AsSpan()))
            return RawXmlContext.Declaration;
        return RawXmlContext.Tag;
    }

    /// <summary>
    /// Inside a tag, processing instruction or declaration, a line is dedented unless it begins
    /// within a quoted value, whose whitespace is data. In content, only lines whose first
    /// non-blank character is '&lt;' are dedented, so text lines keep their spacing. In CDATA and
    /// comments, only a line starting with ']]&gt;' or '--&gt;' is dedented.
    /// </summary>
    private static bool ShouldDedentLine(
        ReadOnlySpan<char> source,
        int lineStart,
        RawXmlContext context,
        char quote)
    {
        if (context is RawXmlContext.Tag
            or RawXmlContext.ProcessingInstruction
            or RawXmlContext.Declaration)
        {
            return quote == '\0';
        }
        while (lineStart < source.Length
            && source[lineStart] is '\t' or ' ')
        {
            lineStart++;
        }
        return context switch
        {
            RawXmlContext.Content
                => lineStart < source.Length && source[lineStart] == '<',
            RawXmlContext.CData
                => source[lineStart..].StartsWith(
                    "]]>".AsSpan(), StringComparison.Ordinal),
            RawXmlContext.Comment
                => source[lineStart..].StartsWith(
                    "-->".AsSpan(), StringComparison.Ordinal),
            _ => false,
        };
    }
}

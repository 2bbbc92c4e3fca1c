/*
 * Captures, for each element of a parsed XML document, the exact slice of source text it came from
 * and attaches it to the element as an annotation. Load buffers the stream, parses it with line
 * information and preserved whitespace, and decodes the same bytes into a string, so offsets refer
 * to the text the parser read. Attach turns each element's line and column into a character offset
 * and pairs it with an end offset from a separate tag-matching scan of that text. It stores both
 * in a fragment. Get reads the fragment back and returns null for elements that received none.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DtsxParser.Models;

namespace DtsxParser;

public static class DtsxRawXmlCapture
{
    /// <summary>
    /// Reference-type wrapper is needed because the fragment is a struct and Annotation&lt;T&gt;
    /// accepts only classes; being private, it also keeps unrelated annotations from being read as
    /// fragments.
    /// </summary>
    private sealed record RawXmlAnnotation(DtsxRawXmlFragment Fragment);

    public static XDocument Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The stream is buffered into a byte array because it is read twice: once by the parser
        // and once by DecodeXml, which yields the string that Attach indexes into.
        using var source = new MemoryStream();
        stream.CopyTo(source);
        var bytes = source.ToArray();
        using var documentStream = new MemoryStream(bytes, writable: false);
        // SetLineInfo is required, because Attach skips every element that has no line
        // information.
        var document = XDocument.Load(
            documentStream,
            LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
        var xml = DecodeXml(bytes);
        Attach(document, xml);
        return document;
    }

    public static void Attach(XDocument document, string sourceXml)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(sourceXml);
        // A document with no root element gets no annotations.
        if (document.Root is null) return;
        var lineStarts = BuildLineStarts(sourceXml);
        var endsByStart = FindElementEnds(sourceXml);
        foreach (var element in document.Root.DescendantsAndSelf())
        {
            if (element is not IXmlLineInfo lineInfo
                || !lineInfo.HasLineInfo()
                || lineInfo.LineNumber <= 0
                || lineInfo.LineNumber > lineStarts.Count)
            {
                continue;
            }
            var start = lineStarts[lineInfo.LineNumber - 1]
                + lineInfo.LinePosition - 1;
            if (start > 0 && sourceXml[start - 1] == '<') start--;
            // The unsigned cast rejects negative and past-the-end offsets in one test. An offset
            // that is not on '<', or has no end found by FindElementEnds, leaves the element
            // unannotated.
            if ((uint)start >= (uint)sourceXml.Length
                || sourceXml[start] != '<'
                || !endsByStart.TryGetValue(start, out var end))
            {
                continue;
            }
            // Counts the characters before '<' on its line, 4 in the example above; the fragment
            // uses this as BaseIndentation when it strips indentation from later lines.
            var column = start - lineStarts[lineInfo.LineNumber - 1];
            element.AddAnnotation(new RawXmlAnnotation(
                new DtsxRawXmlFragment(sourceXml, start, end - start, column)));
        }
    }

    public static DtsxRawXmlFragment? Get(XElement element) =>
        element.Annotation<RawXmlAnnotation>()?.Fragment;

    private static List<int> BuildLineStarts(string source)
    {
        var starts = new List<int> { 0 };
        for (var index = 0; index < source.Length; index++)
        {
            if (source[index] == '\r'
                && index + 1 < source.Length
                && source[index + 1] == '\n')
            {
                // Example 'a\r\nb': at index 1 the pre-increment moves onto the LF at 2 and
                // records 3, the offset of 'b'.
                starts.Add(++index + 1);
            }
            else if (source[index] is '\n' or '\r')
            {
                starts.Add(index + 1);
            }
        }
        return starts;
    }

    /// <summary>
    /// Maps the offset of each element's opening '&lt;' to the offset just past the element's end,
    /// which is after the '&gt;' of its end tag or of the tag itself when self-closing. Open tags
    /// wait on a stack and each end tag closes the most recent one, so pairing follows nesting, not
    /// names.
    /// </summary>
    private static Dictionary<int, int> FindElementEnds(string source)
    {
        var ends = new Dictionary<int, int>();
        var openStarts = new Stack<int>();
        var position = 0;
        while (position < source.Length)
        {
            var start = source.IndexOf('<', position);
            if (start < 0) break;
            // Comments, CDATA sections and processing instructions are skipped whole, so a '<'
            // inside them is never taken as a tag. An unterminated one moves position to the end
            // and finishes the scan.
            if (source.AsSpan(start).StartsWith("<!--".AsSpan(), StringComparison.Ordinal))
            {
                position = FindDelimitedEnd(source, start + 4, "-->");
                continue;
            }
            if (source.AsSpan(start).StartsWith("<![CDATA[".AsSpan(), StringComparison.Ordinal))
            {
                position = FindDelimitedEnd(source, start + 9, "]]>");
                continue;
            }
            if (source.AsSpan(start).StartsWith("<?".AsSpan(), StringComparison.Ordinal))
            {
                position = FindDelimitedEnd(source, start + 2, "?>");
                continue;
            }
            // Tested after the comment and CDATA prefixes, which also begin with '<!'; it covers
            // declarations such as a document type.
            if (source.AsSpan(start).StartsWith("<!".AsSpan(), StringComparison.Ordinal))
            {
                var end = FindDeclarationEnd(source, start + 2);
                position = end < 0 ? source.Length : end + 1;
                continue;
            }

            var markupEnd = FindMarkupEnd(source, start + 1);
            // A tag with no closing '>' stops the scan, and no later element gets an end.
            if (markupEnd < 0)
            {
                break;
            }
            if (start + 1 < source.Length && source[start + 1] == '/')
            {
                // An end tag with nothing on the stack is ignored.
                if (openStarts.TryPop(out var openStart))
                {
                    ends[openStart] = markupEnd + 1;
                }
            }
            else if (IsSelfClosing(source, markupEnd))
            {
                ends[start] = markupEnd + 1;
            }
            else
            {
                openStarts.Push(start);
            }
            position = markupEnd + 1;
        }
        return ends;
    }

    /// <summary>
    /// Returns the index of the '&gt;' that ends the tag, passing over any '&gt;' inside a quoted
    /// attribute value, or -1 if there is none.
    /// </summary>
    private static int FindMarkupEnd(string source, int position)
    {
        var quote = '\0';
        for (var index = position; index < source.Length; index++)
        {
            var value = source[index];
            if (quote != '\0')
            {
                if (value == quote) quote = '\0';
                continue;
            }
            if (value is '"' or '\'')
            {
                quote = value;
            }
            else if (value == '>')
            {
                return index;
            }
        }
        return -1;
    }

    private static bool IsSelfClosing(string source, int markupEnd)
    {
        var index = markupEnd - 1;
        while (index >= 0 && char.IsWhiteSpace(source[index])) index--;
        return index >= 0 && source[index] == '/';
    }

    /// <summary>
    /// Works like FindMarkupEnd, but '&gt;' ends the declaration only outside square brackets, so
    /// markup in an internal subset does not end it early.
    /// </summary>
    private static int FindDeclarationEnd(string source, int position)
    {
        var quote = '\0';
        var subsetDepth = 0;
        for (var index = position; index < source.Length; index++)
        {
            var value = source[index];
            if (quote != '\0')
            {
                if (value == quote) quote = '\0';
                continue;
            }
            if (value is '"' or '\'')
            {
                quote = value;
            }
            else if (value == '[')
            {
                subsetDepth++;
            }
            else if (value == ']')
            {
                subsetDepth--;
            }
            else if (value == '>' && subsetDepth == 0)
            {
                return index;
            }
        }
        return -1;
    }

    private static int FindDelimitedEnd(
        string source, int start, string delimiter)
    {
        // Returns the offset just past the delimiter, or the text length when the delimiter is
        // missing.
        var end = source.IndexOf(delimiter, start, StringComparison.Ordinal);
        return end < 0 ? source.Length : end + delimiter.Length;
    }

    /// <summary>
    /// Decodes to the text that offsets are taken from. A recognised byte order mark is dropped, so
    /// the text begins with the first character after it.
    /// </summary>
    private static string DecodeXml(byte[] content)
    {
        if (content.AsSpan().StartsWith(Encoding.UTF8.Preamble))
            return Encoding.UTF8.GetString(
                content,
                Encoding.UTF8.Preamble.Length,
                content.Length - Encoding.UTF8.Preamble.Length);
        if (content.AsSpan().StartsWith(Encoding.Unicode.Preamble))
            return Encoding.Unicode.GetString(
                content,
                Encoding.Unicode.Preamble.Length,
                content.Length - Encoding.Unicode.Preamble.Length);
        if (content.AsSpan().StartsWith(Encoding.BigEndianUnicode.Preamble))
            return Encoding.BigEndianUnicode.GetString(
                content,
                Encoding.BigEndianUnicode.Preamble.Length,
                content.Length - Encoding.BigEndianUnicode.Preamble.Length);
        // Without a mark, a leading '<?' stored as 00 3C 00 3F is read as UTF-16 big endian and 3C
        // 00 3F 00 as UTF-16 little endian. Anything else is decoded as UTF-8.
        if (content.Length >= 4
            && content[0] == 0
            && content[1] == '<'
            && content[2] == 0
            && content[3] == '?')
            return Encoding.BigEndianUnicode.GetString(content);
        if (content.Length >= 4
            && content[0] == '<'
            && content[1] == 0
            && content[2] == '?'
            && content[3] == 0)
            return Encoding.Unicode.GetString(content);
        return Encoding.UTF8.GetString(content);
    }
}

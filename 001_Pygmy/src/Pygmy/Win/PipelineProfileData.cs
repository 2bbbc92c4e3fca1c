/*
 * Builds a row-flow profile from an XML pipeline layout and from logged events, then reports row
 * rates, throughput and buffer sizes. The constructor indexes every component input and output by
 * id. It creates one Path for each path element whose start output and end input both resolve,
 * estimating that path's row width. It also links each synchronous output to the output that feeds
 * its input. AddEvent then adds row counts to matching paths and records buffer row counts,
 * default buffer rows and output-to-buffer-type mappings. GetStatistics combines all of this
 * state, following synchronous chains to find each path's buffer.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Pygmy.Win;

internal sealed class PipelineProfileData
{
    /// <summary>
    /// Bounds each regex match in AddEvent; a match that runs longer throws
    /// RegexMatchTimeoutException, which is not caught here.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
    private readonly List<Path> _paths = new();
    /// <summary>
    /// Buffer type key to the distinct row counts seen for it; BufferRows only reports a count when
    /// exactly one distinct value was logged.
    /// </summary>
    private readonly Dictionary<string, HashSet<double>> _bufferRows = new();
    /// <summary>
    /// Output id to buffer type key, stored as the logged type number minus one and then used as
    /// the key into _bufferRows.
    /// </summary>
    private readonly Dictionary<string, string> _outputBuffers = new();
    /// <summary>
    /// Synchronous output id to the output id of the path that feeds its synchronous input;
    /// BufferOrigin walks these links.
    /// </summary>
    private readonly Dictionary<string, string> _synchronousUpstream = new();
    /// <summary>
    /// Distinct default row counts; GetStatistics reports one only when exactly one was seen.
    /// </summary>
    private readonly HashSet<double> _defaultBufferRows = new();

    public PipelineProfileData(string xml, IReadOnlyList<string>? destinationComponentNames = null)
    {
        // Empty input leaves no paths, so rates, widths and buffer rows all come out null.
        if (string.IsNullOrWhiteSpace(xml))
        {
            return;
        }

        XElement root;
        try
        {
            root = XElement.Parse(xml);
        }
        catch (XmlException)
        {
            // Malformed XML gives the same empty profile instead of throwing.
            return;
        }

        // When ids repeat, later elements overwrite earlier ones.
        var inputs = new Dictionary<string, (XElement Input, XElement Component)>(StringComparer.Ordinal);
        var outputs = new Dictionary<string, (XElement Output, XElement Component)>(StringComparer.Ordinal);
        foreach (var component in root.Descendants().Where(element => element.Name.LocalName == "component"))
        {
            foreach (var input in Children(component, "inputs", "input"))
            {
                // Id falls back to refId when id is absent or empty.
                inputs[Id(input)] = (input, component);
            }

            foreach (var output in Children(component, "outputs", "output"))
            {
                outputs[Id(output)] = (output, component);
            }
        }

        foreach (var path in root.Descendants().Where(element => element.Name.LocalName == "path"))
        {
            // Paths with an unresolved end are skipped and never counted.
            if (!outputs.TryGetValue(Attr(path, "startId"), out var output) ||
                !inputs.TryGetValue(Attr(path, "endId"), out var input))
            {
                continue;
            }

            // A path starts at a source when its start component has no inputs.
            var fromSource = !Children(output.Component, "inputs", "input").Any();
            // Explicit destination names decide when they are given. Otherwise a component is a
            // destination when it has no normal output, where isErrorOut of "true" (any case) or
            // "1" marks an error output. For example, a component with one normal output and one
            // error output is not a destination.
            var toDestination = destinationComponentNames?.Contains(Attr(input.Component, "name"), StringComparer.Ordinal) ??
                !Children(input.Component, "outputs", "output").Any(
                    output => !Attr(output, "isErrorOut").Equals("true", StringComparison.OrdinalIgnoreCase) &&
                              Attr(output, "isErrorOut") != "1");
            _paths.Add(new Path(
                Id(input.Input),
                Attr(input.Input, "name"),
                Attr(input.Component, "name"),
                Id(output.Output),
                fromSource,
                toDestination,
                EstimateWidth(output.Output, outputs, inputs, new HashSet<string>())));
        }

        foreach (var output in outputs.Values)
        {
            var synchronous = Attr(output.Output, "synchronousInputId");
            // Only the first path ending at the synchronous input is used.
            var upstream = _paths.FirstOrDefault(path => path.InputId == synchronous);
            if (upstream is not null)
            {
                _synchronousUpstream[Id(output.Output)] = upstream.OutputId;
            }
        }
    }

    public void AddEvent(string name, string message)
    {
        if (name == "OnPipelineRowsSent")
        {
            // Fields are split on " : ". Field 5 is the component name, field 6 the input id,
            // field 7 the input name and field 8 the row count, so fewer than nine fields drops
            // the event.
            var parts = message.Split(" : ");
            if (parts.Length < 9 || !long.TryParse(parts[8].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rows) || rows < 0)
            {
                return;
            }

            var matches = _paths.Where(path => path.ComponentName == parts[5].Trim() && path.InputName == parts[7].Trim()).ToArray();
            // An input id match wins. A name match is used only when it is unique, so ambiguous
            // names drop the event.
            var row = _paths.FirstOrDefault(path => path.InputId == parts[6].Trim()) ?? (matches.Length == 1 ? matches[0] : null);
            if (row is null)
            {
                return;
            }

            // Rows accumulate across events. HasRows separates a reported zero from no report at
            // all.
            row.Rows += rows;
            row.HasRows = true;
            return;
        }

        if (name == "BufferSizeTuning")
        {
            // For example, "buffer type 3 ... 9362 rows in buffers of this type" adds 9362 under
            // key "3". Singleline lets the lazy gap span line breaks.
            var match = System.Text.RegularExpressions.Regex.Match(
                message,
                @"buffer type (\d+) .+? (\d+) rows in buffers of this type",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline,
                RegexTimeout);
            if (match.Success && double.TryParse(match.Groups[2].Value, CultureInfo.InvariantCulture, out var rows) && rows > 0)
            {
                var buffer = match.Groups[1].Value;
                if (!_bufferRows.TryGetValue(buffer, out var values))
                {
                    _bufferRows[buffer] = values = new HashSet<double>();
                }

                values.Add(rows);
            }
        }
        else if (name == "PipelineInitialization")
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                message,
                @"Buffers will have (\d+) rows by default",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                RegexTimeout);
            if (match.Success && double.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, out var rows) && rows > 0)
            {
                _defaultBufferRows.Add(rows);
            }
        }
        else if (name == "PipelineExecutionPlan")
        {
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
                message,
                @"CreatePrimeBuffer of type (\d+) for output ID (\d+)",
                System.Text.RegularExpressions.RegexOptions.None,
                RegexTimeout))
            {
                // Requiring a positive type keeps the stored key from going negative.
                if (int.TryParse(match.Groups[1].Value, out var bufferType) && bufferType > 0)
                {
                    // For example, a prime buffer of type 4 for output ID 57 stores "3" under
                    // "57".
                    _outputBuffers[match.Groups[2].Value] = (bufferType - 1).ToString(CultureInfo.InvariantCulture);
                }
            }
        }
    }

    public ProfileStatistics GetStatistics(TimeSpan? duration)
    {
        double? defaultBufferRows = _defaultBufferRows.Count == 1 ? _defaultBufferRows.Single() : null;
        // Without a positive duration no rate is defined, so this returns nulls with 0 seconds.
        if (duration is null || duration.Value.TotalSeconds <= 0)
        {
            return new ProfileStatistics(null, null, null, null, null, null, 0, defaultBufferRows);
        }

        double seconds = duration.Value.TotalSeconds;
        var sources = _paths.Where(path => path.FromSource).ToArray();
        var destinations = _paths.Where(path => path.ToDestination).ToArray();
        // A width is reported only when all paths agree. Distinct keeps null, so a mix of null and
        // one width gives two entries and a null result.
        var rowSizes = _paths.Select(path => path.BytesPerRow).Distinct().ToArray();
        var bufferRows = _paths.Select(path => BufferRows(path)).Distinct().ToArray();

        // Every path must have reported rows. For example, two sources with 1000 and 500 rows over
        // 3 seconds give 500 rows per second.
        static double? Rate(Path[] paths, double seconds)
            => paths.Length > 0 && paths.All(path => path.HasRows) ? paths.Sum(path => path.Rows) / seconds : null;
        // The result is in KB per second; 1000 rows of 100 bytes over 2 seconds gives 100000 / 2 /
        // 1024, about 48.8.
        static double? Throughput(Path[] paths, double seconds)
            => paths.Length > 0 && paths.All(path => path.HasRows && path.BytesPerRow is not null)
                ? paths.Sum(path => path.Rows * path.BytesPerRow!.Value) / seconds / 1024
                : null;
        // The buffer is found from the output that starts the synchronous chain, since synchronous
        // outputs have no buffer mapping of their own.
        double? BufferRows(Path path)
            => _outputBuffers.TryGetValue(BufferOrigin(path.OutputId), out var buffer) &&
               _bufferRows.TryGetValue(buffer, out var values) && values.Count == 1
                ? values.Single()
                : null;

        return new ProfileStatistics(
            Rate(sources, seconds),
            Rate(destinations, seconds),
            bufferRows.Length == 1 ? bufferRows[0] : null,
            rowSizes.Length == 1 ? rowSizes[0] : null,
            Throughput(sources, seconds),
            Throughput(destinations, seconds),
            seconds,
            defaultBufferRows);
    }

    private string BufferOrigin(string output)
    {
        var seen = new HashSet<string>();
        // The seen set stops the walk on a cycle. For a chain C to B to A where A has no upstream
        // link, the result is A.
        while (seen.Add(output) && _synchronousUpstream.TryGetValue(output, out var upstream))
        {
            output = upstream;
        }

        return output;
    }

    private static IEnumerable<XElement> Children(XElement element, string container, string child)
        => element.Elements().Where(item => item.Name.LocalName == container)
            .Elements().Where(item => item.Name.LocalName == child);

    /// <summary>
    /// Matches on the local name, so namespaces are ignored. Returns "" when the attribute is
    /// absent, which callers treat as not set.
    /// </summary>
    private static string Attr(XElement element, string name) => element.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == name)?.Value ?? "";

    private static string Id(XElement element)
        => string.IsNullOrEmpty(Attr(element, "id")) ? Attr(element, "refId") : Attr(element, "id");

    private static double? EstimateWidth(
        XElement output,
        Dictionary<string, (XElement Output, XElement Component)> outputs,
        Dictionary<string, (XElement Input, XElement Component)> inputs,
        HashSet<string> visited)
    {
        // A repeated output means a cycle, so the width is unknown.
        if (!visited.Add(Id(output)))
        {
            return null;
        }

        var columns = Children(output, "outputColumns", "outputColumn").ToArray();
        var synchronous = Attr(output, "synchronousInputId");
        // "0" is treated like no synchronous input.
        if (!string.IsNullOrEmpty(synchronous) && synchronous != "0")
        {
            // Looks for the path ending at the synchronous input inside the nearest pipeline
            // ancestor; without one the width is null.
            var path = output.Ancestors().FirstOrDefault(element => element.Name.LocalName == "pipeline")?
                .Descendants().FirstOrDefault(element => element.Name.LocalName == "path" && Attr(element, "endId") == synchronous);
            if (path is null || !outputs.TryGetValue(Attr(path, "startId"), out var upstream))
            {
                return null;
            }

            var inherited = EstimateWidth(upstream.Output, outputs, inputs, visited);
            var ownSizes = columns.Select(ColumnBytes).ToArray();
            if (inherited is null || !ownSizes.All(size => size is not null))
            {
                return null;
            }

            // Adds the output's own columns, each plus 2 bytes, to the upstream width without a
            // second 4-byte row overhead. For example, an upstream width of 10 plus one i8 column
            // gives 10 + 10 = 20.
            double ownRowSize = ownSizes.Sum(size => size!.Value + 2);
            return inherited + ownRowSize;
        }

        // An asynchronous output with no columns has no estimable width.
        if (columns.Length == 0)
        {
            return null;
        }

        var sizes = columns.Select(ColumnBytes).ToArray();
        if (!sizes.All(size => size is not null))
        {
            return null;
        }

        // For example, an i4 and a wstr of length 10 give 4 + (4 + 2) + (22 + 2) = 34.
        double ownOnlyRowSize = 4 + sizes.Sum(size => size!.Value + 2);
        return ownOnlyRowSize;
    }

    private static double? ColumnBytes(XElement column)
    {
        // A missing or unparsable length stays 0, which makes the variable-length types return
        // null.
        int.TryParse(Attr(column, "length"), out var length);
        // Matches either a type name or a numeric code in lower case. For example, str of length
        // 10 is 11 bytes, and wstr of length 10 is 22 bytes.
        return Attr(column, "dataType").ToLowerInvariant() switch
        {
            "bool" or "i1" or "ui1" or "11" or "16" or "17" => 1,
            "i2" or "ui2" or "2" or "18" => 2,
            "i4" or "r4" or "ui4" or "3" or "4" or "19" => 4,
            "date" or "i8" or "r8" or "cy" or "ui8" or "5" or "6" or "7" or "20" or "21" or "64" or "filetime" => 8,
            "guid" or "72" => 16,
            "decimal" or "14" => 12,
            "numeric" or "131" => 16,
            "str" or "129" => length > 0 ? length + 1 : null,
            "wstr" or "130" => length > 0 ? length * 2 + 2 : null,
            "bytes" or "128" => length > 0 ? length : null,
            "dbdate" or "133" => 4,
            "dbtime" or "134" => 6,
            "dbtimestamp" or "135" => 16,
            "dbtime2" or "145" => 8,
            "dbtimestamp2" or "146" => 16,
            "dbtimestampoffset" or "147" => 20,
            "text" or "ntext" or "image" or "301" or "302" or "303" => 24,
            _ => null,
        };
    }

    /// <summary>
    /// One record per resolved path. The constructor fixes the layout values, while Rows and
    /// HasRows change as events arrive.
    /// </summary>
    private sealed record Path(
        string InputId,
        string InputName,
        string ComponentName,
        string OutputId,
        bool FromSource,
        bool ToDestination,
        double? BytesPerRow)
    {
        public long Rows { get; set; }
        public bool HasRows { get; set; }
    }
}

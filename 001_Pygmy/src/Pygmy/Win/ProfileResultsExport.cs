using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace Pygmy.Win;

/// <summary>Profiling results as CSV: every value quoted, inner quotes doubled, CRLF line ends.</summary>
internal static class ProfileCsvFormatter
{
    public static string Format(IEnumerable<string[]> rows)
    {
        var csv = new StringBuilder();
        foreach (var row in rows)
        {
            csv.Append(string.Join(",", row.Select(value => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\""))).Append("\r\n");
        }

        return csv.ToString();
    }
}

/// <summary>Profiling results as a Word document (.docx): a table of task timings per run, then the multi-run summary.</summary>
internal static class ProfileResultsDocumentBuilder
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static byte[] CreateProfileResultsDocx(
        IReadOnlyList<SelectedProfileRunExport> runResults,
        IReadOnlyList<(int RunNumber, ProfileTaskTiming[] Tasks)> performanceResults)
    {
        var body = new XElement(W + "body");
        foreach (var (runNumber, run) in runResults)
        {
            body.Add(Paragraph($"Run {runNumber}: exit code {run.Result.ExitCode}{(run.Result.Canceled ? ", canceled" : string.Empty)}", bold: true));
            body.Add(Table(
                ["Task", "Source GUID", "Started", "Duration (ms)"],
                run.Spans.Select(span => new[]
                {
                    span.SourceName,
                    span.SourceGuid,
                    span.StartedAt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    span.Duration?.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) ?? string.Empty
                })));
        }

        if (performanceResults.Count > 0)
        {
            body.Add(Paragraph("Performance", bold: true));
            body.Add(Table(
                ["Run", "Task", "Elapsed (ms)"],
                performanceResults.SelectMany(result => result.Tasks.Select(task => new[]
                {
                    result.RunNumber.ToString(CultureInfo.InvariantCulture),
                    task.Task,
                    task.ElapsedTime.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture)
                }))));
        }

        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            Write(archive, "[Content_Types].xml", new XElement(
                (XNamespace)"http://schemas.openxmlformats.org/package/2006/content-types" + "Types",
                new XElement((XNamespace)"http://schemas.openxmlformats.org/package/2006/content-types" + "Default",
                    new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement((XNamespace)"http://schemas.openxmlformats.org/package/2006/content-types" + "Default",
                    new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement((XNamespace)"http://schemas.openxmlformats.org/package/2006/content-types" + "Override",
                    new XAttribute("PartName", "/word/document.xml"),
                    new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"))));
            Write(archive, "_rels/.rels", new XElement(
                (XNamespace)"http://schemas.openxmlformats.org/package/2006/relationships" + "Relationships",
                new XElement((XNamespace)"http://schemas.openxmlformats.org/package/2006/relationships" + "Relationship",
                    new XAttribute("Id", "rId1"),
                    new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"),
                    new XAttribute("Target", "word/document.xml"))));
            Write(archive, "word/document.xml", new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), body));
        }

        return stream.ToArray();
    }

    private static XElement Paragraph(string text, bool bold = false) =>
        new(W + "p", new XElement(W + "r", bold ? new XElement(W + "rPr", new XElement(W + "b")) : null, new XElement(W + "t", text)));

    private static XElement Table(string[] header, IEnumerable<string[]> rows) =>
        new(W + "tbl",
            new XElement(W + "tblPr", new XElement(W + "tblStyle", new XAttribute(W + "val", "TableGrid"))),
            new[] { header }.Concat(rows).Select((cells, index) => new XElement(W + "tr",
                cells.Select(cell => new XElement(W + "tc", Paragraph(cell, bold: index == 0))))));

    private static void Write(ZipArchive archive, string name, XElement root)
    {
        using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
        new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(writer);
    }
}

/*
 * Declares a parser that turns a project file into a DtprojProjectDocument from a file path, a
 * stream, an XML string or a loaded XDocument.
 */
using System.Xml.Linq;
using DtsxParser.Models;

namespace DtsxParser.Abstractions;

public interface IDtprojParser
{
    DtprojProjectDocument ParseFile(string filePath);
    DtprojProjectDocument Parse(Stream stream, string? sourcePath = null);
    DtprojProjectDocument Parse(string xml, string? sourcePath = null);
    DtprojProjectDocument Parse(XDocument document, string? sourcePath = null);
}

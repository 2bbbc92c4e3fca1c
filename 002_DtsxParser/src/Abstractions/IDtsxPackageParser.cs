/*
 * Declares a package parser returning a DtsxPackageDocument from a file path, a stream, an XML
 * string or an XDocument, with an optional source path.
 */
using System.Xml.Linq;
using DtsxParser.Models;

namespace DtsxParser.Abstractions;

public interface IDtsxPackageParser
{
    DtsxPackageDocument ParseFile(string filePath);
    DtsxPackageDocument Parse(Stream stream, string? sourcePath = null);
    DtsxPackageDocument Parse(string xml, string? sourcePath = null);
    DtsxPackageDocument Parse(XDocument document, string? sourcePath = null);
}

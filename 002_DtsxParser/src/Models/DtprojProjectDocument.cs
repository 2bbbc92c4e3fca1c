/*
 * Pairs a parsed project with a generic element tree and an optional source path.
 */
namespace DtsxParser.Models;

public sealed class DtprojProjectDocument
{
    public required DtprojProject Project { get; init; }
    public required DtsxEntity RootEntity { get; init; }
    public string? SourcePath { get; init; }
}

/*
 * Names a package format family, with Unknown for any format not recognised.
 */
namespace DtsxParser.Models;

public enum DtsxFormatFamily
{
    Unknown,
    Package2
}

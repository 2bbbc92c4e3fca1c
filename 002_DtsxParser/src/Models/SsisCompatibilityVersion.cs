/*
 * Names the server compatibility levels a package can target, with Unknown as the fallback.
 */
namespace DtsxParser.Models;

public enum SsisCompatibilityVersion
{
    Unknown,
    SqlServer2012,
    SqlServer2014,
    SqlServer2016,
    SqlServer2019,
    SqlServer2022,
    SqlServer2025
}

/*
 * Holds a connection manager's settings for execution: its property names, their values keyed
 * case-insensitively, and which properties are sensitive or set by expressions.
 */
using System.Security.Cryptography;
namespace Pygmy.Win;

internal sealed class ExecutionConnectionManager
{
    public string RefId { get; set; } = null!;
    public string CreationName { get; set; } = null!;
    public bool IsProjectConnectionManager { get; set; }
    public IReadOnlyList<string> Properties { get; set; } = [];
    public IReadOnlyDictionary<string, string> PropertyValues { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<string> SensitiveProperties { get; set; } = [];
    public IReadOnlyList<string> ExpressionProperties { get; set; } = [];
    /// <summary>
    /// Matches names case-insensitively, so "ServerName" and "servername" count as the same
    /// property.
    /// </summary>
    public bool HasPropertyExpression(string propertyName)
        => ExpressionProperties.Any(name => string.Equals(name, propertyName, StringComparison.OrdinalIgnoreCase));
    public string Name { get; set; } = string.Empty;
}

using System.Globalization;

namespace Pygmy.Win;

/// <summary>A connection-manager property an execution can override: its name, .NET value type and, when an expression sets it, the expression's id.</summary>
internal sealed record ExecutionConnectionManagerPropertyDescriptor(string Name, string ValueType, string? ExpressionId);

/// <summary>Describes, reads and validates the connection-manager properties an execution can override (DTEXEC /Set).</summary>
internal sealed class ConnectionManagerPropertyService
{
    private const string SecureStringType = "System.Security.SecureString";

    /// <summary>Sensitive properties take secure strings; values that read as booleans or integers keep that type.</summary>
    public IReadOnlyList<ExecutionConnectionManagerPropertyDescriptor> GetExecutionConnectionManagerPropertyDescriptors(ExecutionConnectionManager manager)
    {
        return manager.Properties
            .Select(name => new ExecutionConnectionManagerPropertyDescriptor(
                name,
                IsSensitive(manager, name)
                    ? SecureStringType
                    : manager.PropertyValues.TryGetValue(name, out var value) && bool.TryParse(value, out _)
                        ? "System.Boolean"
                        : value is not null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                            ? "System.Int32"
                            : "System.String",
                manager.HasPropertyExpression(name) ? name : null))
            .ToList();
    }

    /// <summary>The value the package stores; sensitive values are never read.</summary>
    public bool TryGetConnectionManagerPropertyValue(ExecutionConnectionManager manager, string propertyName, out string value, out bool isExpression)
    {
        isExpression = manager.HasPropertyExpression(propertyName);
        if (!IsSensitive(manager, propertyName) && manager.PropertyValues.TryGetValue(propertyName, out var stored))
        {
            value = stored;
            return true;
        }

        value = string.Empty;
        return false;
    }

    public bool IsValidExecutionConnectionManagerPropertyValue(string valueType, string value, bool required, out string error)
    {
        error = string.IsNullOrEmpty(value)
            ? required ? "Enter a value." : string.Empty
            : valueType == "System.Boolean" && !bool.TryParse(value, out _)
                ? "Enter True or False."
                : valueType == "System.Int32" && !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                    ? "Enter a whole number."
                    : string.Empty;
        return error.Length == 0;
    }

    public bool TryCreateExecutionConnectionManagerPropertyOverride(
        ExecutionConnectionManager manager,
        string propertyName,
        string value,
        out ExecutionConnectionManagerPropertyOverride item,
        out string error)
    {
        item = null!;
        var descriptor = GetExecutionConnectionManagerPropertyDescriptors(manager)
            .FirstOrDefault(candidate => string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase));
        if (descriptor is null)
        {
            error = $"{manager.Name} has no property {propertyName}.";
            return false;
        }

        if (!IsValidExecutionConnectionManagerPropertyValue(descriptor.ValueType, value, required: false, out error))
        {
            return false;
        }

        item = new ExecutionConnectionManagerPropertyOverride(manager.Name, manager.IsProjectConnectionManager, descriptor.Name, descriptor.ValueType, value);
        return true;
    }

    private static bool IsSensitive(ExecutionConnectionManager manager, string propertyName) =>
        manager.SensitiveProperties.Contains(propertyName, StringComparer.OrdinalIgnoreCase);
}

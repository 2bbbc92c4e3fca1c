/*
 * Mutable holders for overrides applied to a package execution: one sets a scoped parameter by
 * name, the other a property on a named package or project connection manager, each with a
 * sensitivity flag.
 */
namespace Pygmy.Win;

internal sealed class ExecutionParameterOverride
{
    public string Scope { get; set; } = "Package";

    public string Name { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public bool IsSensitive { get; set; }
}

internal sealed class ExecutionConnectionManagerPropertyOverride
{
    /// <summary>
    /// Leaves all strings empty and both flags false.
    /// </summary>
    public ExecutionConnectionManagerPropertyOverride()
    {
    }

    /// <summary>A secure-string property's value is sensitive, as is one with a secret-looking name.</summary>
    public ExecutionConnectionManagerPropertyOverride(string connectionManagerName, bool isProjectConnectionManager, string propertyName, string valueType, string value)
    {
        ConnectionManagerName = connectionManagerName;
        IsProjectConnectionManager = isProjectConnectionManager;
        PropertyName = propertyName;
        Value = value;
        // valueType is not kept; besides the name check, only an exact, case-sensitive match on
        // the SecureString type name marks the value sensitive.
        IsSensitive = valueType == "System.Security.SecureString" || SensitiveValueClassifier.IsSensitiveName(propertyName);
    }

    public bool IsProjectConnectionManager { get; set; }

    public string ConnectionManagerName { get; set; } = string.Empty;

    public string PropertyName { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public bool IsSensitive { get; set; }
}

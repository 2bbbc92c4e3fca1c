namespace Pygmy.Win;

internal sealed class ExecutionParameterOverride
{
    /// <summary>
    /// Scope starts as "Package", so an override created without setting it carries that scope.
    /// </summary>
    public string Scope { get; set; } = "Package";

    public string Name { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public bool IsSensitive { get; set; }
}

internal sealed class ExecutionConnectionManagerPropertyOverride
{
    public bool IsProjectConnectionManager { get; set; }

    public string ConnectionManagerName { get; set; } = string.Empty;

    public string PropertyName { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public bool IsSensitive { get; set; }
}

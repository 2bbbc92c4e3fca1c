/*
 * Typed model of a package. DtsxObject holds what these objects share: source slice, identifiers,
 * a case-insensitive attribute map, properties, property expressions, an optional generic
 * ObjectData subtree and a list of leftover child entities. DtsxExecutable adds variables and a
 * recursive list of child executables joined by precedence constraints. Its event handlers are
 * themselves executables, so they can hold their own children. DtsxPackage is the executable at
 * the top, carrying package-wide connection managers, parameters, configurations, log providers
 * and version fields.
 */
namespace DtsxParser.Models;

public class DtsxObject
{
    public DtsxRawXmlFragment? RawXmlFragment { get; set; }
    /// <summary>
    /// Recomputed from RawXmlFragment on each read, so assigning a new fragment changes it.
    /// </summary>
    public string? RawXml => RawXmlFragment?.ToString();
    public string RefId { get; set; }
    public string ElementName { get; init; } = string.Empty;
    /// <summary>
    /// Keys ignore case, so attribute names differing only in case collide.
    /// </summary>
    public Dictionary<string, string> Attributes { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string ObjectName { get; set; }
    public string Description { get; set; }
    public string CreationName { get; set; }
    public string DtsId { get; set; }
    public List<DtsxProperty> Properties { get; } = [];
    public List<DtsxPropertyExpression> PropertyExpressions { get; } = [];
    public DtsxEntity? ObjectData { get; set; }
    public List<DtsxEntity> UnknownChildren { get; } = [];
}

public class DtsxExecutable : DtsxObject
{
    public List<DtsxVariable> Variables { get; } = [];
    public string ExecutableType { get; set; }
    /// <summary>
    /// Nullable, so an unset value stays distinct from false.
    /// </summary>
    public bool? Disabled { get; set; }
    public bool? DelayValidation { get; set; }
    /// <summary>
    /// Each child can hold its own children, forming a tree of any depth.
    /// </summary>
    public List<DtsxExecutable> Executables { get; } = [];
    public List<DtsxPrecedenceConstraint> PrecedenceConstraints { get; } = [];
    public List<DtsxEventHandler> EventHandlers { get; } = [];
}

public sealed class DtsxPackage : DtsxExecutable
{
    public int? PackageFormatVersion { get; set; }
    public List<DtsxConnectionManager> ConnectionManagers { get; } = [];
    public List<DtsxParameter> Parameters { get; } = [];
    public List<DtsxConfiguration> Configurations { get; } = [];
    public List<DtsxLogProvider> LogProviders { get; } = [];
    public int? VersionMajor { get; set; }
    public int? VersionMinor { get; set; }
    public int? VersionBuild { get; set; }
    public string VersionGuid { get; set; }
    public string LastModifiedProductVersion { get; set; }
    public string PackageType { get; set; }
}

public sealed class DtsxEventHandler : DtsxExecutable
{
    public string EventName { get; set; }
    public string SourceName { get; set; }
}

public sealed class DtsxConnectionManager : DtsxObject
{
    public bool? DelayValidation { get; set; }
    public string ConnectionString { get; set; }
    public string EmbeddedConfiguration { get; set; }
    public bool IsProjectConnectionManager { get; set; }
}

public sealed class DtsxVariable : DtsxObject
{
    public string Namespace { get; set; }
    public bool? EvaluateAsExpression { get; set; }
    public bool? RaiseChangedEvent { get; set; }
    public bool? IncludeInDebugDump { get; set; }
    public bool? ReadOnly { get; set; }
    public string Expression { get; set; }
    public string DataType { get; set; }
    public string Value { get; set; }
}

public sealed class DtsxParameter : DtsxObject
{
    public string Namespace { get; set; }
    public string DataType { get; set; }
    public bool? Required { get; set; }
    public bool? Sensitive { get; set; }
    public string Value { get; set; }
}

public sealed class DtsxConfiguration : DtsxObject
{
    public string ConfigurationString { get; set; }
    public string ConfigurationType { get; set; }
}

public sealed class DtsxLogProvider : DtsxObject;

public sealed class DtsxPrecedenceConstraint : DtsxObject
{
    public string From { get; set; }
    public string To { get; set; }
    public string Value { get; set; }
    public string EvalOp { get; set; }
    public bool? LogicalAnd { get; set; }
    public string Expression { get; set; }
}

public sealed class DtsxProperty
{
    public string Name { get; set; }
    public string Value { get; set; }
    /// <summary>
    /// Besides the plain Name and Value, Entity can keep the property's element as a generic tree.
    /// </summary>
    public DtsxEntity? Entity { get; set; }

    public Dictionary<string, string> Attributes { get; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class DtsxPropertyExpression
{
    public string Name { get; set; }
    public string Expression { get; set; }
    public DtsxEntity? Entity { get; set; }

    public Dictionary<string, string> Attributes { get; } =
        new(StringComparer.OrdinalIgnoreCase);
}

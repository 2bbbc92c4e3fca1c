/*
 * Turns SSIS package XML into a DtsxPackageDocument. The file, stream and string entry points all
 * lead into Parse(XDocument), which checks that the root is an Executable and then builds two
 * things from that root: a typed package model and a generic DtsxEntity tree. The typed model is
 * filled recursively, with PopulateExecutable descending into nested executables and event
 * handlers. Each object first gets its attributes, properties and property expressions through
 * PopulateCommonObject, so later lookups can fall back from an attribute to a same-named property.
 * A flag computed once from the root's PackageFormatVersion is passed down the whole recursion, so
 * format version 3 items written directly under their parent, rather than inside a section
 * wrapper, are also collected. Child elements with no typed home are kept as entity trees in
 * UnknownChildren, and the format family and compatibility version are derived from ExecutableType
 * and LastModifiedProductVersion.
 */
using System.Globalization;
using System.Xml.Linq;
using DtsxParser.Abstractions;
using DtsxParser.Models;

namespace DtsxParser;

/// <summary>
/// Every helper is static and each call builds fresh models, so the instance holds no state between
/// calls.
/// </summary>
public sealed class DtsxPackageParser : IDtsxPackageParser
{
    public DtsxPackageDocument ParseFile(string filePath)
    {
        // Rejects null, empty or whitespace-only paths before the file system is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // The using declaration closes the file when this method returns, which is after Parse has
        // built the whole document.
        using var stream = File.OpenRead(filePath);
        // The path is passed along only to be recorded as SourcePath on the result.
        return Parse(stream, filePath);
    }

    public DtsxPackageDocument Parse(Stream stream, string? sourcePath = null)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // Loading goes through DtsxRawXmlCapture; the same type's Get is what PopulateCommonObject
        // and ParseEntity use to fill RawXmlFragment for each element.
        var document = DtsxRawXmlCapture.Load(stream);
        return Parse(document, sourcePath);
    }

    public DtsxPackageDocument Parse(string xml, string? sourcePath = null)
    {
        // Empty or whitespace-only text is rejected up front instead of surfacing as an XML parse
        // error.
        ArgumentException.ThrowIfNullOrWhiteSpace(xml);

        // Whitespace text nodes are kept so element text reaches the model as written, and line
        // info is recorded on the nodes.
        var document = XDocument.Parse(
            xml,
            LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo
        );
        // The original string is attached before the model is built, because every element's
        // RawXmlFragment is read from DtsxRawXmlCapture during that build.
        DtsxRawXmlCapture.Attach(document, xml);
        return Parse(document, sourcePath);
    }

    public DtsxPackageDocument Parse(XDocument document, string? sourcePath = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        var root = document.Root;
        // A document with no root element, for example one built empty in code, cannot describe a
        // package.
        if (root is null)
        {
            throw new FormatException("DTSX XML document does not have a root element.");
        }

        // Only the local name is compared, so the root passes whatever XML namespace it carries.
        if (!NameEquals(root, "Executable"))
        {
            throw new FormatException("DTSX root element must be an Executable.");
        }

        // The root is read twice: once into the typed package model and once, in full, into a
        // generic entity tree kept as RootEntity.
        var package = ParsePackage(root);
        var rootEntity = ParseEntity(root);
        // Both derivations read values the package model has already resolved, so they must run
        // after ParsePackage.
        var formatFamily = DetectFormatFamily(package.ExecutableType);
        var compatibilityVersion = DetectCompatibilityVersion(package);

        return new DtsxPackageDocument
        {
            SourcePath = sourcePath,
            Package = package,
            RootEntity = rootEntity,
            FormatFamily = formatFamily,
            CompatibilityVersion = compatibilityVersion
        };
    }

    /// <summary>
    /// The package is itself an executable, so it gets all executable content plus the package-only
    /// version fields and top-level collections.
    /// </summary>
    private static DtsxPackage ParsePackage(XElement element)
    {
        // Decided once here and passed down to every nested parse, so a nested executable's own
        // format version is never consulted.
        var isLegacyV3Format = IsPackageFormatVersion3(element);
        var package = new DtsxPackage
        {
            ElementName = element.Name.LocalName
        };

        // Must run before the version fields below, because GetValue falls back on
        // package.Properties, which this call fills; a PackageFormatVersion held only in a
        // Property child would otherwise read as null. GetIntValue gives null for missing or
        // non-integer text.
        PopulateExecutable(element, package, isLegacyV3Format);

        package.PackageFormatVersion = GetIntValue(element, package, "PackageFormatVersion");
        package.VersionMajor = GetIntValue(element, package, "VersionMajor");
        package.VersionMinor = GetIntValue(element, package, "VersionMinor");
        package.VersionBuild = GetIntValue(element, package, "VersionBuild");
        package.VersionGuid = GetValue(element, package, "VersionGUID");
        package.LastModifiedProductVersion = GetValue(element, package, "LastModifiedProductVersion");
        package.PackageType = GetValue(element, package, "PackageType");

        // Each helper is a lazy iterator, so models are built only as this loop pulls them, one
        // per matched element in document order.
        foreach (var connectionManager in ParseConnectionManagers(element, isLegacyV3Format))
        {
            package.ConnectionManagers.Add(connectionManager);
        }

        // Parameters are gathered without the format version 3 flag, so only parameter elements
        // inside a wrapper are found.
        foreach (var parameter in ParseParameters(element))
        {
            package.Parameters.Add(parameter);
        }

        foreach (var configuration in ParseConfigurations(element, isLegacyV3Format))
        {
            package.Configurations.Add(configuration);
        }

        foreach (var logProvider in ParseLogProviders(element, isLegacyV3Format))
        {
            package.LogProviders.Add(logProvider);
        }

        return package;
    }

    /// <summary>
    /// A nested executable gets the same treatment as the package apart from the package-only
    /// fields, which keeps the recursion in PopulateExecutable uniform.
    /// </summary>
    private static DtsxExecutable ParseExecutable(XElement element, bool isLegacyV3Format)
    {
        var model = new DtsxExecutable
        {
            ElementName = element.Name.LocalName
        };
        PopulateExecutable(element, model, isLegacyV3Format);
        return model;
    }

    /// <summary>
    /// Event handlers hold executable content as well, so they recurse through PopulateExecutable
    /// and then add EventName and SourceName through the same attribute-then-property lookup.
    /// </summary>
    private static DtsxEventHandler ParseEventHandler(XElement element, bool isLegacyV3Format)
    {
        var model = new DtsxEventHandler
        {
            ElementName = element.Name.LocalName
        };
        PopulateExecutable(element, model, isLegacyV3Format);
        model.EventName = GetValue(element, model, "EventName");
        model.SourceName = GetValue(element, model, "SourceName");
        return model;
    }

    private static void PopulateExecutable(XElement element, DtsxExecutable executable, bool isLegacyV3Format)
    {
        // Runs first so that every GetValue and GetBoolValue below can fall back on the properties
        // it collects.
        PopulateCommonObject(element, executable);
        executable.ExecutableType = GetValue(element, executable, "ExecutableType");
        // If a Disabled attribute is present, it alone decides the value, and anything other than
        // a trimmed, case-insensitive "True" counts as false. Only when the attribute is missing
        // does the ??= consult a Disabled property through ParseBoolean, which also accepts "1"
        // and "0".
        executable.Disabled = GetExecutableDisabledAttribute(element);
        executable.Disabled ??= GetBoolValue(element, executable, "Disabled");
        executable.DelayValidation = GetBoolValue(element, executable, "DelayValidation");

        foreach (var variable in ParseVariables(element, isLegacyV3Format))
        {
            executable.Variables.Add(variable);
        }

        // Recursion point: each child executable runs through PopulateExecutable again, to any
        // depth.
        foreach (var child in GetSectionItems(element, "Executables", "Executable", isLegacyV3Format))
        {
            executable.Executables.Add(ParseExecutable(child, isLegacyV3Format));
        }

        foreach (var precedenceConstraint in ParsePrecedenceConstraints(element, isLegacyV3Format))
        {
            executable.PrecedenceConstraints.Add(precedenceConstraint);
        }

        // Event handlers recurse the same way, so an executable inside a handler is parsed as a
        // full executable.
        foreach (var eventHandler in GetSectionItems(element, "EventHandlers", "EventHandler", isLegacyV3Format))
        {
            executable.EventHandlers.Add(ParseEventHandler(eventHandler, isLegacyV3Format));
        }

        // Runs last and inspects only this element's direct children; items the loops above read
        // are excluded by name, not by having been consumed.
        AddUnknownChildren(element, executable, isLegacyV3Format);
    }

    /// <summary>
    /// Shared first step for every typed object: it copies the attributes under expanded names,
    /// collects properties and property expressions, and then resolves the common identity fields.
    /// </summary>
    private static void PopulateCommonObject(XElement element, DtsxObject model)
    {
        model.RawXmlFragment = DtsxRawXmlCapture.Get(element);

        foreach (var attribute in element.Attributes())
        {
            // The indexer overwrites, so if two attributes expand to the same key the later one
            // wins; a namespaced attribute keeps its namespace in the key, as in "{ns}refId".
            model.Attributes[GetExpandedName(attribute.Name)] = attribute.Value;
        }

        foreach (var property in ParseProperties(element))
        {
            model.Properties.Add(property);
        }

        foreach (var propertyExpression in ParsePropertyExpressions(element))
        {
            model.PropertyExpressions.Add(propertyExpression);
        }

        // GetValue matches attributes by local name alone, so a namespaced refId attribute is
        // found here even though Attributes stores it under its expanded name. A blank attribute
        // falls back to a same-named property.
        model.RefId = GetValue(element, model, "refId");
        model.ObjectName = GetValue(element, model, "ObjectName");
        model.Description = GetValue(element, model, "Description");
        model.CreationName = GetValue(element, model, "CreationName");
        model.DtsId = GetValue(element, model, "DTSID");

        // Only the first ObjectData child is kept, stored as a raw entity tree because its content
        // differs from one object type to another.
        var objectData = GetChild(element, "ObjectData");
        if (objectData is not null)
        {
            model.ObjectData = ParseEntity(objectData);
        }
    }

    private static IEnumerable<DtsxConnectionManager> ParseConnectionManagers(XElement parent, bool isLegacyV3Format)
    {
        foreach (var connectionManager in GetSectionItems(parent, "ConnectionManagers", "ConnectionManager", isLegacyV3Format))
        {
            // DelayValidation comes from the attribute first; the ??= after PopulateCommonObject
            // consults the property only when the attribute is missing or not a recognised
            // boolean.
            var model = new DtsxConnectionManager
            {
                ElementName = connectionManager.Name.LocalName,
                DelayValidation = GetBoolAttribute(connectionManager, "DelayValidation")
            };
            PopulateCommonObject(connectionManager, model);
            model.DelayValidation ??= GetBoolValue(connectionManager, model, "DelayValidation");
            // Both resolutions need the populated model, since they search its ObjectData and
            // Properties.
            model.ConnectionString = ResolveConnectionString(connectionManager, model);
            model.EmbeddedConfiguration = ResolveEmbeddedConfiguration(connectionManager, model);
            AddUnknownChildren(connectionManager, model, isLegacyV3Format);
            yield return model;
        }
    }

    /// <summary>
    /// Flags and text come from attributes first. Each ??= below then falls back to a same-named
    /// property only where the attribute was missing or, for flags, could not be parsed.
    /// </summary>
    private static IEnumerable<DtsxVariable> ParseVariables(XElement parent, bool isLegacyV3Format)
    {
        foreach (var variable in GetSectionItems(parent, "Variables", "Variable", isLegacyV3Format))
        {
            var model = new DtsxVariable
            {
                ElementName = variable.Name.LocalName,
                Namespace = GetAttributeValue(variable, "Namespace"),
                EvaluateAsExpression = GetBoolAttribute(variable, "EvaluateAsExpression"),
                RaiseChangedEvent = GetBoolAttribute(variable, "RaiseChangedEvent"),
                IncludeInDebugDump = GetBoolAttribute(variable, "IncludeInDebugDump"),
                ReadOnly = GetBoolAttribute(variable, "ReadOnly"),
                Expression = GetAttributeValue(variable, "Expression")
            };
            PopulateCommonObject(variable, model);
            model.Namespace ??= GetPropertyValue(model, "Namespace");
            model.EvaluateAsExpression ??= GetBoolValue(variable, model, "EvaluateAsExpression");
            model.RaiseChangedEvent ??= GetBoolValue(variable, model, "RaiseChangedEvent");
            model.IncludeInDebugDump ??= GetBoolValue(variable, model, "IncludeInDebugDump");
            model.ReadOnly ??= GetBoolValue(variable, model, "ReadOnly");
            model.Expression ??= GetPropertyValue(model, "Expression");

            // The first VariableValue child supplies the DataType attribute and the value text;
            // without one, DataType and Value stay null.
            var variableValue = GetChild(variable, "VariableValue");
            if (variableValue is not null)
            {
                model.DataType = GetAttributeValue(variableValue, "DataType");
                model.Value = GetElementValue(variableValue);
            }

            // Third fallback for the expression, taking the first property expression named
            // Expression. Unlike the ??= above, this check also replaces a whitespace-only value.
            if (string.IsNullOrWhiteSpace(model.Expression))
            {
                model.Expression = GetPropertyExpressionValue(model, "Expression");
            }

            AddUnknownChildren(variable, model, isLegacyV3Format);
            yield return model;
        }
    }

    /// <summary>
    /// Three passes, each over a different wrapper and item name pair, so no element is yielded
    /// twice. Within a PackageParameters section, PackageParameter items come before Parameter
    /// items, and direct format version 3 items are never read.
    /// </summary>
    private static IEnumerable<DtsxParameter> ParseParameters(XElement parent)
    {
        foreach (var parameter in GetSectionItems(parent, "PackageParameters", "PackageParameter"))
        {
            yield return ParseParameterElement(parameter);
        }

        foreach (var parameter in GetSectionItems(parent, "PackageParameters", "Parameter"))
        {
            yield return ParseParameterElement(parameter);
        }

        foreach (var parameter in GetSectionItems(parent, "Parameters", "Parameter"))
        {
            yield return ParseParameterElement(parameter);
        }
    }

    private static DtsxParameter ParseParameterElement(XElement element)
    {
        var model = new DtsxParameter
        {
            ElementName = element.Name.LocalName,
            Namespace = GetAttributeValue(element, "Namespace"),
            DataType = GetAttributeValue(element, "DataType"),
            Required = GetBoolAttribute(element, "Required"),
            Sensitive = GetBoolAttribute(element, "Sensitive")
        };
        PopulateCommonObject(element, model);
        // The Value attribute wins, and a blank one falls back to the ParameterValue property,
        // which PopulateCommonObject has already collected.
        model.Value = GetAttributeValue(element, "Value");
        if (string.IsNullOrWhiteSpace(model.Value))
        {
            model.Value = GetPropertyValue(model, "ParameterValue");
        }

        AddUnknownChildren(element, model);
        return model;
    }

    /// <summary>
    /// Configuration string and type each follow the same order: the attribute first, then the
    /// same-named property when the attribute is blank.
    /// </summary>
    private static IEnumerable<DtsxConfiguration> ParseConfigurations(XElement parent, bool isLegacyV3Format)
    {
        foreach (var configuration in GetSectionItems(parent, "Configurations", "Configuration", isLegacyV3Format))
        {
            var model = new DtsxConfiguration
            {
                ElementName = configuration.Name.LocalName,
                ConfigurationString = GetAttributeValue(configuration, "ConfigurationString"),
                ConfigurationType = GetAttributeValue(configuration, "ConfigurationType")
            };
            PopulateCommonObject(configuration, model);
            if (string.IsNullOrWhiteSpace(model.ConfigurationString))
            {
                model.ConfigurationString = GetPropertyValue(model, "ConfigurationString");
            }

            if (string.IsNullOrWhiteSpace(model.ConfigurationType))
            {
                model.ConfigurationType = GetPropertyValue(model, "ConfigurationType");
            }

            AddUnknownChildren(configuration, model, isLegacyV3Format);
            yield return model;
        }
    }

    /// <summary>
    /// Log providers keep only the common object data; provider-specific content surfaces through
    /// ObjectData or UnknownChildren.
    /// </summary>
    private static IEnumerable<DtsxLogProvider> ParseLogProviders(XElement parent, bool isLegacyV3Format)
    {
        foreach (var logProvider in GetSectionItems(parent, "LogProviders", "LogProvider", isLegacyV3Format))
        {
            var model = new DtsxLogProvider
            {
                ElementName = logProvider.Name.LocalName
            };
            PopulateCommonObject(logProvider, model);
            AddUnknownChildren(logProvider, model, isLegacyV3Format);
            yield return model;
        }
    }

    private static IEnumerable<DtsxPrecedenceConstraint> ParsePrecedenceConstraints(
        XElement parent,
        bool isLegacyV3Format)
    {
        foreach (var constraint in GetSectionItems(parent, "PrecedenceConstraints", "PrecedenceConstraint", isLegacyV3Format))
        {
            var model = new DtsxPrecedenceConstraint
            {
                ElementName = constraint.Name.LocalName,
                From = GetAttributeValue(constraint, "From"),
                To = GetAttributeValue(constraint, "To"),
                Value = GetAttributeValue(constraint, "Value"),
                EvalOp = GetAttributeValue(constraint, "EvalOp"),
                LogicalAnd = GetBoolAttribute(constraint, "LogicalAnd"),
                Expression = GetAttributeValue(constraint, "Expression")
            };
            PopulateCommonObject(constraint, model);
            // In format version 3 the endpoints may be given by Executable child elements instead
            // of From and To attributes. Those children are read with ??=, so attribute values set
            // above take precedence.
            if (isLegacyV3Format)
            {
                PopulateLegacyPrecedenceEndpoints(constraint, model);
            }
            // A blank Expression attribute falls back to an Expression property, not to a property
            // expression as variables do.
            if (string.IsNullOrWhiteSpace(model.Expression))
            {
                model.Expression = GetPropertyValue(model, "Expression");
            }

            AddUnknownChildren(constraint, model, isLegacyV3Format);
            yield return model;
        }
    }

    /// <summary>
    /// Builds a generic mirror of an element and its whole subtree, recursing through every child
    /// element in order.
    /// </summary>
    private static DtsxEntity ParseEntity(XElement element)
    {
        // Value is set only on leaf elements with non-blank text; an element that has child
        // elements gets null, and its text lives in those children.
        var entity = new DtsxEntity
        {
            LocalName = element.Name.LocalName,
            NamespaceUri = element.Name.NamespaceName,
            Value = GetLeafValue(element),
            RawXmlFragment = DtsxRawXmlCapture.Get(element)
        };

        foreach (var attribute in element.Attributes())
        {
            entity.Attributes[GetExpandedName(attribute.Name)] = attribute.Value;
        }

        foreach (var child in element.Elements())
        {
            entity.Children.Add(ParseEntity(child));
        }

        return entity;
    }

    /// <summary>
    /// Overload for callers that never pass the format version 3 flag.
    /// </summary>
    private static void AddUnknownChildren(XElement element, DtsxObject target)
    {
        AddUnknownChildren(element, target, isLegacyV3Format: false);
    }

    private static void AddUnknownChildren(XElement element, DtsxObject target, bool isLegacyV3Format)
    {
        // These element names are already handled by typed parsing; any other direct child is kept
        // as an entity tree so its content is not dropped from the model.
        var knownNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Properties",
            "Property",
            "PropertyExpression",
            "ObjectData",
            "Variables",
            "Executables",
            "PrecedenceConstraints",
            "EventHandlers",
            "ConnectionManagers",
            "PackageParameters",
            "Parameters",
            "Configurations",
            "LogProviders",
            "VariableValue"
        };

        // In format version 3 the item elements themselves can sit directly under the parent, so
        // their names are exempted too; without this, each such item would also appear in
        // UnknownChildren.
        if (isLegacyV3Format)
        {
            knownNames.UnionWith(
            [
                "Variable",
                "Executable",
                "PrecedenceConstraint",
                "EventHandler",
                "ConnectionManager",
                "Configuration",
                "LogProvider"
            ]);
        }

        // Matching uses the local name only, so a known name in an unexpected namespace still
        // counts as known.
        foreach (var child in element.Elements())
        {
            if (!knownNames.Contains(child.Name.LocalName))
            {
                target.UnknownChildren.Add(ParseEntity(child));
            }
        }
    }

    private static IEnumerable<XElement> GetSectionItems(XElement parent, string sectionName, string itemName)
    {
        return GetSectionItems(parent, sectionName, itemName, includePackageFormatVersion3DirectItems: false);
    }

    /// <summary>
    /// Yields every matching item from every wrapper named sectionName, then, when the flag is set,
    /// matching items written directly under parent. For example, with the flag set, an Executables
    /// wrapper holding one Executable followed by a bare sibling Executable yields both, the
    /// wrapped one first.
    /// </summary>
    private static IEnumerable<XElement> GetSectionItems(
        XElement parent,
        string sectionName,
        string itemName,
        bool includePackageFormatVersion3DirectItems)
    {
        foreach (var section in parent.Elements().Where(e => NameEquals(e, sectionName)))
        {
            foreach (var item in section.Elements().Where(e => NameEquals(e, itemName)))
            {
                yield return item;
            }
        }

        if (!includePackageFormatVersion3DirectItems)
        {
            yield break;
        }

        foreach (var item in parent.Elements().Where(e => NameEquals(e, itemName)))
        {
            yield return item;
        }
    }

    /// <summary>
    /// Reads direct Property children first, then Property items inside Properties wrappers; this
    /// order decides which match GetPropertyValue returns first.
    /// </summary>
    private static IEnumerable<DtsxProperty> ParseProperties(XElement element)
    {
        foreach (var property in EnumeratePropertyElements(element))
        {
            // Value is the combined text of the whole element, or null when blank, while Entity
            // keeps its full structure.
            var model = new DtsxProperty
            {
                Name = GetAttributeValue(property, "Name"),
                Value = GetElementValue(property),
                Entity = ParseEntity(property)
            };

            foreach (var attribute in property.Attributes())
            {
                model.Attributes[GetExpandedName(attribute.Name)] = attribute.Value;
            }

            yield return model;
        }
    }

    /// <summary>
    /// Same collection rule as for properties, applied to PropertyExpression items, with the
    /// element text taken as the expression.
    /// </summary>
    private static IEnumerable<DtsxPropertyExpression> ParsePropertyExpressions(XElement element)
    {
        foreach (var propertyExpression in EnumeratePropertyExpressionElements(element))
        {
            var model = new DtsxPropertyExpression
            {
                Name = GetAttributeValue(propertyExpression, "Name"),
                Expression = GetElementValue(propertyExpression),
                Entity = ParseEntity(propertyExpression)
            };

            foreach (var attribute in propertyExpression.Attributes())
            {
                model.Attributes[GetExpandedName(attribute.Name)] = attribute.Value;
            }

            yield return model;
        }
    }

    private static IEnumerable<XElement> EnumeratePropertyElements(XElement element)
    {
        foreach (var property in element.Elements().Where(e => NameEquals(e, "Property")))
        {
            yield return property;
        }

        foreach (var properties in element.Elements().Where(e => NameEquals(e, "Properties")))
        {
            foreach (var property in properties.Elements().Where(e => NameEquals(e, "Property")))
            {
                yield return property;
            }
        }
    }

    private static IEnumerable<XElement> EnumeratePropertyExpressionElements(XElement element)
    {
        foreach (var propertyExpression in element.Elements().Where(e => NameEquals(e, "PropertyExpression")))
        {
            yield return propertyExpression;
        }

        foreach (var propertyExpressions in element.Elements().Where(e => NameEquals(e, "PropertyExpressions")))
        {
            foreach (var propertyExpression in propertyExpressions.Elements().Where(e => NameEquals(e, "PropertyExpression")))
            {
                yield return propertyExpression;
            }
        }
    }

    /// <summary>
    /// Returns the first child with a matching local name, or null when there is none.
    /// </summary>
    private static XElement? GetChild(XElement element, string localName)
    {
        return element.Elements().FirstOrDefault(e => NameEquals(e, localName));
    }

    private static bool NameEquals(XElement element, string localName)
    {
        return string.Equals(element.Name.LocalName, localName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Ignores the attribute's namespace and takes the first attribute, in document order, whose
    /// local name matches; null when there is none.
    /// </summary>
    private static string? GetAttributeValue(XElement element, string localName)
    {
        return element.Attributes()
            .FirstOrDefault(a => string.Equals(a.Name.LocalName, localName, StringComparison.Ordinal))
            ?.Value;
    }

    private static bool? GetBoolAttribute(XElement element, string localName)
    {
        return ParseBoolean(GetAttributeValue(element, localName));
    }

    private static bool? GetExecutableDisabledAttribute(XElement element)
    {
        var value = GetAttributeValue(element, "Disabled");
        if (value is null)
        {
            return null;
        }

        return string.Equals(value.Trim(), "True", StringComparison.OrdinalIgnoreCase);
    }

    private static int? GetIntAttribute(XElement element, string localName)
    {
        var value = GetAttributeValue(element, localName);
        if (value is null)
        {
            return null;
        }

        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Reads the version from a PackageFormatVersion attribute, otherwise from the first direct
    /// Property child named PackageFormatVersion; Property items inside a Properties wrapper are
    /// not searched here. Integer parsing allows surrounding whitespace and a sign, so " 3 " counts
    /// as version 3, while a missing or non-numeric value does not.
    /// </summary>
    private static bool IsPackageFormatVersion3(XElement packageElement)
    {
        var version = GetAttributeValue(packageElement, "PackageFormatVersion") ??
                      packageElement.Elements()
                          .Where(e => NameEquals(e, "Property"))
                          .FirstOrDefault(e => string.Equals(GetAttributeValue(e, "Name"), "PackageFormatVersion", StringComparison.Ordinal))
                          ?.Value;

        return int.TryParse(version, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed == 3;
    }

    /// <summary>
    /// Accepts "true" and "false" in any case, plus exactly "1" and "0". Blank input and anything
    /// else, such as "-1" or "yes", gives null, so callers' ??= fallbacks can still apply.
    /// </summary>
    private static bool? ParseBoolean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (bool.TryParse(value, out var parsed))
        {
            return parsed;
        }

        return value switch
        {
            "1" => true,
            "0" => false,
            _ => null
        };
    }

    /// <summary>
    /// XElement.Value joins the text of all descendants, so for an element with children this is
    /// their combined text; whitespace-only text becomes null.
    /// </summary>
    private static string? GetElementValue(XElement element)
    {
        var value = element.Value;
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static string? GetLeafValue(XElement element)
    {
        return element.HasElements ? null : GetElementValue(element);
    }

    /// <summary>
    /// Unnamespaced names stay bare, and namespaced ones become "{namespace}local", for example
    /// "{ns}refId", which is the same form XName prints.
    /// </summary>
    private static string GetExpandedName(XName name)
    {
        return name.Namespace == XNamespace.None
            ? name.LocalName
            : "{" + name.NamespaceName + "}" + name.LocalName;
    }

    /// <summary>
    /// Returns the first property with an exact, case-sensitive name match and ignores later
    /// duplicates; a matching property with blank text yields null.
    /// </summary>
    private static string? GetPropertyValue(DtsxObject target, string propertyName)
    {
        return target.Properties
            .FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.Ordinal))
            ?.Value;
    }

    /// <summary>
    /// Central fallback: a non-blank attribute wins, otherwise the first same-named property's
    /// value is used. For example, refId="" with a Property named refId holding "X" returns "X".
    /// </summary>
    private static string? GetValue(XElement element, DtsxObject target, string name)
    {
        var attributeValue = GetAttributeValue(element, name);
        return !string.IsNullOrWhiteSpace(attributeValue) ? attributeValue : GetPropertyValue(target, name);
    }

    private static bool? GetBoolValue(XElement element, DtsxObject target, string name)
    {
        return ParseBoolean(GetValue(element, target, name));
    }

    /// <summary>
    /// A missing value and a non-integer such as "3.0" both give null.
    /// </summary>
    private static int? GetIntValue(XElement element, DtsxObject target, string name)
    {
        var value = GetValue(element, target, name);
        if (value is null)
        {
            return null;
        }

        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Returns the first property expression with an exact name match, or null when none matches.
    /// </summary>
    private static string? GetPropertyExpressionValue(DtsxObject target, string propertyName)
    {
        return target.PropertyExpressions
            .FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.Ordinal))
            ?.Expression;
    }

    /// <summary>
    /// Stops at the first non-blank value, in this order: the element's own ConnectionString
    /// attribute; a ConnectionString attribute on any ConnectionManager element within ObjectData;
    /// a ConnectionString property on the manager; and finally a ConnectionString Property child of
    /// a ConnectionManager element within ObjectData.
    /// </summary>
    private static string? ResolveConnectionString(XElement sourceElement, DtsxConnectionManager manager)
    {
        var direct = GetAttributeValue(sourceElement, "ConnectionString");
        if (!string.IsNullOrWhiteSpace(direct))
        {
            return direct;
        }

        var objectData = GetConnectionStringFromObjectData(manager.ObjectData);
        if (!string.IsNullOrWhiteSpace(objectData))
        {
            return objectData;
        }

        var fromProperties = GetPropertyValue(manager, "ConnectionString");
        if (!string.IsNullOrWhiteSpace(fromProperties))
        {
            return fromProperties;
        }

        return GetPropertyFromConnectionManagerObjectData(manager.ObjectData, "ConnectionString");
    }

    private static string? GetConnectionStringFromObjectData(DtsxEntity? objectData)
    {
        return GetAttributeFromConnectionManagerObjectData(objectData, "ConnectionString");
    }

    /// <summary>
    /// Walks the ObjectData tree depth-first and returns the first non-blank named property from
    /// any element whose local name is ConnectionManager, in any letter case.
    /// </summary>
    private static string? GetPropertyFromConnectionManagerObjectData(DtsxEntity? objectData, string propertyName)
    {
        if (objectData is null)
        {
            return null;
        }

        foreach (var entity in EnumerateEntities(objectData))
        {
            if (!string.Equals(entity.LocalName, "ConnectionManager", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = GetEntityPropertyValue(entity, propertyName);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Only REST connection managers get an embedded configuration. The raw value is looked up in
    /// the same order as the connection string, without the final ObjectData property step, and the
    /// first non-blank value goes through DtsxEmbeddedConfigurationDecoder.DecodeOrDefault.
    /// </summary>
    private static string? ResolveEmbeddedConfiguration(XElement sourceElement, DtsxConnectionManager manager)
    {
        if (!IsRestConnectionManager(manager))
        {
            return null;
        }

        var direct = GetAttributeValue(sourceElement, "EmbeddedConfiguration");
        if (!string.IsNullOrWhiteSpace(direct))
        {
            return DtsxEmbeddedConfigurationDecoder.DecodeOrDefault(direct);
        }

        var objectData = GetAttributeFromConnectionManagerObjectData(manager.ObjectData, "EmbeddedConfiguration");
        if (!string.IsNullOrWhiteSpace(objectData))
        {
            return DtsxEmbeddedConfigurationDecoder.DecodeOrDefault(objectData);
        }

        var fromProperties = GetPropertyValue(manager, "EmbeddedConfiguration");
        if (!string.IsNullOrWhiteSpace(fromProperties))
        {
            return DtsxEmbeddedConfigurationDecoder.DecodeOrDefault(fromProperties);
        }

        return null;
    }

    /// <summary>
    /// Trims and ignores case, so " rest " matches; a null CreationName does not.
    /// </summary>
    private static bool IsRestConnectionManager(DtsxConnectionManager manager)
    {
        return string.Equals(manager.CreationName?.Trim(), "REST", StringComparison.OrdinalIgnoreCase);
    }

    private static string? GetAttributeFromConnectionManagerObjectData(DtsxEntity? objectData, string attributeName)
    {
        if (objectData is null)
        {
            return null;
        }

        foreach (var entity in EnumerateEntities(objectData))
        {
            if (!string.Equals(entity.LocalName, "ConnectionManager", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = GetEntityAttributeValue(entity, attributeName);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Pre-order depth-first walk: the root comes first, then each child's whole subtree before the
    /// next child.
    /// </summary>
    private static IEnumerable<DtsxEntity> EnumerateEntities(DtsxEntity root)
    {
        yield return root;
        foreach (var child in root.Children)
        {
            foreach (var entity in EnumerateEntities(child))
            {
                yield return entity;
            }
        }
    }

    /// <summary>
    /// Entity attribute keys are expanded names, so only the part after the closing brace is
    /// compared, ignoring case; the first match found while enumerating Attributes wins.
    /// </summary>
    private static string? GetEntityAttributeValue(DtsxEntity entity, string localName)
    {
        foreach (var attribute in entity.Attributes)
        {
            if (string.Equals(GetExpandedNameLocalPart(attribute.Key), localName, StringComparison.OrdinalIgnoreCase))
            {
                return attribute.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// A direct Property child whose Name matches exactly returns its leaf value at once, even when
    /// that value is null. Properties wrappers are searched, recursively and for a non-blank value,
    /// only if no direct child matches.
    /// </summary>
    private static string? GetEntityPropertyValue(DtsxEntity entity, string propertyName)
    {
        foreach (var child in entity.Children.Where(child => string.Equals(child.LocalName, "Property", StringComparison.OrdinalIgnoreCase)))
        {
            if (string.Equals(GetEntityAttributeValue(child, "Name"), propertyName, StringComparison.Ordinal))
            {
                return child.Value;
            }
        }

        foreach (var collection in entity.Children.Where(child => string.Equals(child.LocalName, "Properties", StringComparison.OrdinalIgnoreCase)))
        {
            var nested = GetEntityPropertyValue(collection, propertyName);
            if (!string.IsNullOrWhiteSpace(nested))
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Direct Executable children carry the endpoints by their IDREF: IsFrom "-1" marks the source
    /// and "0" the target. Other IsFrom values and blank IDREFs are skipped, and ??= keeps the
    /// first value found.
    /// </summary>
    private static void PopulateLegacyPrecedenceEndpoints(XElement element, DtsxPrecedenceConstraint precedenceConstraint)
    {
        foreach (var executable in element.Elements().Where(e => NameEquals(e, "Executable")))
        {
            var idRef = GetAttributeValue(executable, "IDREF");
            if (string.IsNullOrWhiteSpace(idRef))
            {
                continue;
            }

            var isFrom = GetAttributeValue(executable, "IsFrom");
            if (string.Equals(isFrom, "-1", StringComparison.Ordinal))
            {
                precedenceConstraint.From ??= idRef;
            }
            else if (string.Equals(isFrom, "0", StringComparison.Ordinal))
            {
                precedenceConstraint.To ??= idRef;
            }
        }
    }

    /// <summary>
    /// For example, "{ns}Name" gives "Name"; a string with no brace, or one that ends in a brace,
    /// is returned whole.
    /// </summary>
    private static string GetExpandedNameLocalPart(string expandedName)
    {
        var closingBrace = expandedName.LastIndexOf('}');
        return closingBrace < 0 || closingBrace + 1 >= expandedName.Length
            ? expandedName
            : expandedName[(closingBrace + 1)..];
    }

    /// <summary>
    /// Any ExecutableType that contains "SSIS.Package.2", ignoring case, is Package2; everything
    /// else, including a blank value, is Unknown.
    /// </summary>
    private static DtsxFormatFamily DetectFormatFamily(string? executableType)
    {
        if (string.IsNullOrWhiteSpace(executableType))
        {
            return DtsxFormatFamily.Unknown;
        }

        return executableType.Contains("SSIS.Package.2", StringComparison.OrdinalIgnoreCase)
            ? DtsxFormatFamily.Package2
            : DtsxFormatFamily.Unknown;
    }

    private static SsisCompatibilityVersion DetectCompatibilityVersion(DtsxPackage package)
    {
        var version = ParseVersionMajor(package.LastModifiedProductVersion);
        return version switch
        {
            11 => SsisCompatibilityVersion.SqlServer2012,
            12 => SsisCompatibilityVersion.SqlServer2014,
            13 => SsisCompatibilityVersion.SqlServer2016,
            15 => SsisCompatibilityVersion.SqlServer2019,
            16 => SsisCompatibilityVersion.SqlServer2022,
            17 => SsisCompatibilityVersion.SqlServer2025,
            _ => SsisCompatibilityVersion.Unknown
        };
    }

    /// <summary>
    /// Takes the text before the first dot, so "13" with no dot also works, and "abc.1" yields
    /// null.
    /// </summary>
    private static int? ParseVersionMajor(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        var first = version.Split('.').FirstOrDefault();
        return first is not null && int.TryParse(first, NumberStyles.Integer, CultureInfo.InvariantCulture, out var major)
            ? major
            : null;
    }
}

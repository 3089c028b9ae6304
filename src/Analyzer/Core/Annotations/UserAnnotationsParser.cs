/*
 * Reads a JSON annotation file into three lists: method, constructor and property annotations.
 * TryGetAllUserAnnotations checks the raw "version" field before deserialising into
 * AnnotationsRoot, then checks the language, then sorts each entry by kind. Each entry goes to
 * ToFlags, ToArguments, ToReturnAnnotation or ToPropertyType, and these translate attribute enums
 * through the static maps at the end of the class. A failure of the whole file goes through Fail,
 * which empties all three lists. A misplaced IgnoreCurrentAndNext goes through Report alone and
 * drops just that entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Microsoft.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations;

/// <summary>
/// Reads a user annotation file (JSON in the shape of AnnotationsRoot) that a rules config names,
/// and turns its entries into method, constructor and property annotations. A file that can't be
/// read or converted is reported as the solution error V019 and logged; none of its entries is
/// used then.
/// </summary>
public class UserAnnotationsParser
{
    /// <summary>
    /// The versions of the file format that this parser reads.
    /// </summary>
    private const long MinSupportedVersion = 1;

    /// <summary>
    /// The file is read from this path, and the path is also placed in every error message.
    /// </summary>
    private readonly string _path;
    private readonly IErrorLogger _logger;

    /// <summary>
    /// Nothing is read here; each call to TryGetAllUserAnnotations reads and parses the file again.
    /// </summary>
    public UserAnnotationsParser(string path, IErrorLogger logger)
    {
        _path = path;
        _logger = logger;
    }

    /// <summary>
    /// The project, which may be null, is handed unchanged to each annotation constructor. A true
    /// result can still have dropped entries whose parameters were misplaced. A false result always
    /// leaves all three lists empty.
    /// </summary>
    public bool TryGetAllUserAnnotations(
        out List<CSharpUserMethodAnnotation> methods,
        out List<CSharpUserObjectCreationAnnotation> objectCreations,
        out List<CSharpUserPropertyAnnotation> properties,
        Project? project)
    {
        // Locals, because the local function below can't use out parameters.
        var methodList = methods = [];
        // objectCreationList and propertyList are the same list objects as the out parameters, so
        // Fail's Clear empties what the caller receives.
        var objectCreationList = objectCreations = [];
        var propertyList = properties = [];

        try
        {
            // A missing or unreadable file or malformed JSON throws here and is caught by the
            // second catch. So does a top level that is not a JSON object, because JObject.Parse
            // then throws a JsonReaderException.
            var json = JObject.Parse(File.ReadAllText(_path));

            // The version is checked on the raw JSON before deserialising, so a file of another
            // format fails here rather than in ToObject. The ordinal comparison means a field
            // spelled "Version" counts as missing.
            if (!json.TryGetValue("version", StringComparison.Ordinal, out var version))
                return Fail(string.Format(AnalyzerResources.VersionFieldIsMissingUserAnnotations, _path));
            // Only a JSON integer passes: "1" as a string or 1.0 as a float gives the
            // incorrect-version error.
            if (version.Type != JTokenType.Integer)
                return Fail(string.Format(AnalyzerResources.IncorrectVersionFieldUserAnnotations, _path, version));
            // For example, version 0 is below 1 and fails. There is no upper bound, so 2 passes.
            if (version.Value<long>() < MinSupportedVersion)
                return Fail(string.Format(AnalyzerResources.LowVersionUserAnnotations, _path, version, MinSupportedVersion));

            // Conversion errors here are JsonExceptions and end in the second catch with the
            // conversion message.
            var root = json.ToObject<AnnotationsRoot>()!;
            // The language is known only after the full conversion, so this check comes after
            // ToObject.
            if (root.Language != Language.CS)
                return Fail(string.Format(AnalyzerResources.UserAnnotationsUnsupportedLanguage, _path, root.Language));

            // A file with no "annotations" array yields three empty lists and true.
            foreach (var annotation in root.Annotations ?? [])
            {
                // The Method and Ctor cases match only when ToArguments returns an array. When it
                // returns null, no case matches and the entry is skipped, since there is no
                // default. ToArguments runs before ToFlags, so a skipped entry never has its
                // attributes checked. Any kind other than these three is ignored.
                switch (GetKind(annotation))
                {
                    case TypeEnum.Method when ToArguments(annotation) is { } arguments:
                        methods.Add(new CSharpUserMethodAnnotation(project, ToReturnAnnotation(annotation.Returns),
                            ToFlags(annotation, MethodAttributes), annotation.NamespaceName, annotation.TypeName,
                            annotation.MethodName, arguments));
                        break;
                    case TypeEnum.Ctor when ToArguments(annotation) is { } arguments:
                        objectCreations.Add(new CSharpUserObjectCreationAnnotation(project,
                            ToFlags(annotation, ConstructorAttributes), annotation.NamespaceName, annotation.TypeName,
                            arguments));
                        break;
                    // A property takes no parameters, so "params" is not read for it.
                    case TypeEnum.Property:
                        properties.Add(new CSharpUserPropertyAnnotation(project, ToPropertyType(annotation.Returns),
                            ToFlags(annotation, PropertyAttributes), annotation.NamespaceName, annotation.TypeName,
                            annotation.PropertyName));
                        break;
                }
            }

            // Reached only when no exception was thrown; entries skipped by ToArguments do not
            // change the result.
            return true;
        }
        catch (UserAnnotationsException ex)
        {
            // Thrown by ToFlags with an already formatted message, so it is reported as it stands.
            // One attribute that does not apply discards the whole file.
            return Fail(ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return Fail(string.Format(AnalyzerResources.ErrorConvertingUserAnnotations, _path, ex.Message));
        }

        // Clears entries added before the failure, so the caller never gets a partly filled
        // result. Returning false lets every failure site write return Fail(...).
        bool Fail(string message)
        {
            methodList.Clear();
            objectCreationList.Clear();
            propertyList.Clear();
            Report(message);
            return false;
        }
    }

    /// <summary>
    /// Used by Fail for whole-file failures and directly by ToArguments for a single dropped entry.
    /// Both log the message and append it as solution error V019.
    /// </summary>
    private void Report(string message)
    {
        _logger.LogError(message);
        AnalysisResults.AppendSolutionError(0u, "V019", message, "", "", AnalyzerType.StaticAnalysis);
    }

    /// <summary>
    /// An entry without "type" is a property when it names a property, a method when it names a
    /// method, and a constructor otherwise.
    /// </summary>
    private static TypeEnum GetKind(Annotation annotation) =>
        annotation.Type ?? (annotation.PropertyName is not null ? TypeEnum.Property
            : annotation.MethodName is not null ? TypeEnum.Method
            : TypeEnum.Ctor);

    /// <summary>
    /// For example, a method with Disposing and UseReturn yields MethodFlags.Disposing |
    /// MethodFlags.UseReturn. A repeated attribute changes nothing, because the bits are ORed. An
    /// attribute missing from map, such as CreateTaintObject on a method, throws and fails the
    /// whole file.
    /// </summary>
    private T ToFlags<T>(Annotation annotation, Dictionary<AnnotationAttribute, T> map) where T : struct, Enum
    {
        long flags = 0;
        foreach (var attribute in annotation.Attributes ?? [])
        {
            if (!map.TryGetValue(attribute, out var flag))
                throw new UserAnnotationsException(string.Format(AnalyzerResources.ErrorConvertingUserAnnotations, _path,
                    $"'{attribute}' does not apply to {GetKind(annotation)} {annotation.TypeName}"));
            // Accumulating in a long lets one generic method combine the bits of any of the three
            // flag enums.
            flags |= Convert.ToInt64(flag);
        }

        // Enum.ToObject turns the combined bits back into the flag enum T.
        return (T)Enum.ToObject(typeof(T), flags);
    }

    /// <summary>
    /// Null, reported, when the entry puts a parameter after IgnoreCurrentAndNext (which accepts
    /// every parameter after it): that entry alone is left out.
    /// </summary>
    private CSharpMethodArgumentAnnotation[]? ToArguments(Annotation annotation)
    {
        // A missing "params" gives an empty array, so the annotation has no parameter entries.
        var parameters = annotation.Params ?? [];
        var result = new CSharpMethodArgumentAnnotation[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            // The attributes of one parameter are ORed into one mask; duplicates are harmless.
            var flags = ArgFlags.None;
            foreach (var attribute in parameters[i].Attributes ?? [])
                flags |= ParamFlags[attribute];

            // For example, with three parameters, IgnoreCurrentAndNext on index 1 fails because 1
            // != 2, while on index 2 it is accepted. For a constructor, MethodName is null, so the
            // message names the type.
            if ((flags & ArgFlags.IgnoreNext) != 0 && i != parameters.Length - 1)
            {
                Report(string.Format(AnalyzerResources.UserAnnotationsIgnoreNextError, _path,
                    annotation.MethodName ?? annotation.TypeName));
                // Returns without clearing the lists: other entries are still collected and the
                // call can still return true.
                return null;
            }

            // No group is passed, so MutualExcludeGroup is -1. ArgumentIndex also stays -1,
            // because this constructor does not place the argument.
            result[i] = new CSharpMethodArgumentAnnotation(flags, parameters[i].NamespaceName, parameters[i].ClassName);
        }

        return result;
    }

    /// <summary>
    /// Returns null when the entry has no "returns" object; otherwise the return attributes are
    /// ORed through ReturnsFlags.
    /// </summary>
    private static CSharpMethodReturnTypeAnnotation? ToReturnAnnotation(Returns? returns)
    {
        if (returns is null)
            return null;

        var flags = ReturnFlags.None;
        foreach (var attribute in returns.Attributes ?? [])
            flags |= ReturnsFlags[attribute];

        return new CSharpMethodReturnTypeAnnotation(flags, returns.NamespaceName, returns.ClassName, null);
    }

    /// <summary>
    /// For a property, "returns" describes the property's own type.
    /// </summary>
    private static CSharpPropertyTypeAnnotation? ToPropertyType(Returns? returns)
    {
        // A property without "returns" gets no type annotation.
        if (returns is null)
            return null;

        // Of all the return attributes, only NotApplyToChildClass has an effect for a property.
        // The == true turns the null that a missing Attributes list yields into false.
        var flags = returns.Attributes?.Contains(ReturnsAttribute.NotApplyToChildClass) == true
            ? PropertyTypeFlags.NotLookToSubclass
            : PropertyTypeFlags.None;
        return new CSharpPropertyTypeAnnotation(flags, returns.NamespaceName, returns.ClassName);
    }

    /// <summary>
    /// Only these attributes are accepted on a method; ToFlags rejects any other.
    /// </summary>
    private static readonly Dictionary<AnnotationAttribute, MethodFlags> MethodAttributes = new()
    {
        [AnnotationAttribute.CallerIsXmlParser] = MethodFlags.CallerIsXMLParser,
        [AnnotationAttribute.NotApplyToChildClass] = MethodFlags.NotLookToSubclass,
        [AnnotationAttribute.Disposing] = MethodFlags.Disposing,
        [AnnotationAttribute.UseReturn] = MethodFlags.UseReturn,
        [AnnotationAttribute.IsReturnsNewValue] = MethodFlags.IsReturnsNewValue,
        [AnnotationAttribute.IsExternalModification] = MethodFlags.IsExternalModification,
        [AnnotationAttribute.EmptyCollectionException] = MethodFlags.EmptyCollectionException,
    };

    /// <summary>
    /// Only these two attributes are accepted on a constructor.
    /// </summary>
    private static readonly Dictionary<AnnotationAttribute, ObjectCreationFlags> ConstructorAttributes = new()
    {
        [AnnotationAttribute.CreateTaintObject] = ObjectCreationFlags.TaintedDataSource,
        [AnnotationAttribute.NotApplyToChildClass] = ObjectCreationFlags.NotLookToSubclass,
    };

    /// <summary>
    /// Accepted property attributes. NotApplyToChildClass appears in all three entry maps, so it is
    /// valid on methods, constructors and properties alike.
    /// </summary>
    private static readonly Dictionary<AnnotationAttribute, PropertyFlags> PropertyAttributes = new()
    {
        [AnnotationAttribute.CommandInjectionTarget] = PropertyFlags.CommandInjectionTarget,
        [AnnotationAttribute.ConfigurationAttackTarget] = PropertyFlags.ConfigurationAttackTarget,
        [AnnotationAttribute.InsecureDeserializationTarget] = PropertyFlags.InsecureDeserializationTarget,
        [AnnotationAttribute.LdapiInjectionTarget] = PropertyFlags.LdapInjectionTarget,
        [AnnotationAttribute.LogInjectionTarget] = PropertyFlags.LogInjectionTarget,
        [AnnotationAttribute.NosqlInjectionTarget] = PropertyFlags.NoSqlInjectionTarget,
        [AnnotationAttribute.NotApplyToChildClass] = PropertyFlags.NotLookToSubclass,
        [AnnotationAttribute.OpenRedirectTarget] = PropertyFlags.OpenRedirectTarget,
        [AnnotationAttribute.PathTraversalTarget] = PropertyFlags.PathTraversalTarget,
        [AnnotationAttribute.RedosTarget] = PropertyFlags.ReDoSTarget,
        [AnnotationAttribute.ReturnTaint] = PropertyFlags.TaintedDataSource,
        [AnnotationAttribute.SqlInjectionTarget] = PropertyFlags.SqlInjectionTarget,
        [AnnotationAttribute.SsrfTarget] = PropertyFlags.SSRFTarget,
        [AnnotationAttribute.TransferAnnotationToCaller] = PropertyFlags.AnnotationsTransferToCallerAtAssigning,
        [AnnotationAttribute.TransferAnnotationToReturnValue] = PropertyFlags.TransferAnnotationsDependsOnCaller,
        [AnnotationAttribute.XpathInjectionTarget] = PropertyFlags.XPathInjectionTarget,
        [AnnotationAttribute.XssInjectionTarget] = PropertyFlags.XSSInjectionTarget,
        [AnnotationAttribute.ZipslipTarget] = PropertyFlags.ZipSlipTarget,
        [AnnotationAttribute.IsCrossThreadDependent] = PropertyFlags.IsCrossThreadDependent,
        [AnnotationAttribute.ReturnsPossibleSensitiveData] = PropertyFlags.ReturnsPossibleSensitiveData,
        [AnnotationAttribute.FilePath] = PropertyFlags.FilePath,
    };

    /// <summary>
    /// IgnoreCurrentAndNext maps to ArgFlags.IgnoreNext, the flag ToArguments checks for its
    /// position rule.
    /// </summary>
    private static readonly Dictionary<ParamAttribute, ArgFlags> ParamFlags = new()
    {
        [ParamAttribute.CommandInjectionTarget] = ArgFlags.CommandInjectionTarget,
        [ParamAttribute.CommandInjectionValidation] = ArgFlags.CommandInjectionValidation,
        [ParamAttribute.ConfigurationAttackTarget] = ArgFlags.ConfigurationAttackTarget,
        [ParamAttribute.Regex] = ArgFlags.Regex,
        [ParamAttribute.ConfigurationAttackValidation] = ArgFlags.ConfigurationAttackValidation,
        [ParamAttribute.IgnoreCurrentAndNext] = ArgFlags.IgnoreNext,
        [ParamAttribute.InsecureDeserializationTarget] = ArgFlags.InsecureDeserializationTarget,
        [ParamAttribute.InsecureDeserializationValidation] = ArgFlags.InsecureDeserializationValidation,
        [ParamAttribute.LdapiInjectionTarget] = ArgFlags.LDAPITarget,
        [ParamAttribute.LdapiInjectionValidation] = ArgFlags.LDAPIValidation,
        [ParamAttribute.LogInjectionTarget] = ArgFlags.LogInjectionTarget,
        [ParamAttribute.LogInjectionValidation] = ArgFlags.LogInjectionValidation,
        [ParamAttribute.NosqlInjectionTarget] = ArgFlags.NoSQLInjectionTarget,
        [ParamAttribute.NosqlInjectionValidation] = ArgFlags.NoSQLInjectionValidation,
        [ParamAttribute.ObjectCreationInfector] = ArgFlags.ObjectCreationInfector,
        [ParamAttribute.OpenRedirectTarget] = ArgFlags.OpenRedirectTarget,
        [ParamAttribute.OpenRedirectValidation] = ArgFlags.OpenRedirectValidation,
        [ParamAttribute.PathTraversalTarget] = ArgFlags.PathTraversalTarget,
        [ParamAttribute.PathTraversalValidation] = ArgFlags.PathTraversalValidation,
        [ParamAttribute.RedosTarget] = ArgFlags.ReDoSTarget,
        [ParamAttribute.RedosValidation] = ArgFlags.ReDosValidation,
        [ParamAttribute.SqlInjectionTarget] = ArgFlags.SqlInjectionTarget,
        [ParamAttribute.SqlInjectionValidation] = ArgFlags.SQLIValidation,
        [ParamAttribute.SsrfTarget] = ArgFlags.SSRFTarget,
        [ParamAttribute.SsrfValidation] = ArgFlags.SSRFValidation,
        [ParamAttribute.TransferAnnotationToReturnValue] = ArgFlags.AnnotationsTransferToReturnValue,
        [ParamAttribute.TransferXmlSettingsToReturn] = ArgFlags.TransferXmlSettingsToReturnValue,
        [ParamAttribute.XmlSourceToParse] = ArgFlags.XMLSourceToParse,
        [ParamAttribute.XpathInjectionTarget] = ArgFlags.XPathInjectionTarget,
        [ParamAttribute.XpathInjectionValidation] = ArgFlags.XPathInjectionValidation,
        [ParamAttribute.XssInjectionTarget] = ArgFlags.XSSInjectionTarget,
        [ParamAttribute.XssInjectionValidation] = ArgFlags.XSSIValidation,
        [ParamAttribute.ZipslipTarget] = ArgFlags.ZipSlipTarget,
        [ParamAttribute.ZipslipValidation] = ArgFlags.ZipSlipValidation,
        [ParamAttribute.Format] = ArgFlags.Format,
        [ParamAttribute.Params] = ArgFlags.Params,
        [ParamAttribute.RefOrOut] = ArgFlags.RefOrOut,
        [ParamAttribute.FilePath] = ArgFlags.FilePath,
        [ParamAttribute.Positive] = ArgFlags.Positive,
        [ParamAttribute.Index] = ArgFlags.Index,
        [ParamAttribute.NotNull] = ArgFlags.NotNull,
        [ParamAttribute.NotNullAfterMethodCall] = ArgFlags.NotNullAfterMethodCall,
        [ParamAttribute.SensitiveData] = ArgFlags.ExposesSensitiveData,
    };

    /// <summary>
    /// Used only by ToReturnAnnotation; ToPropertyType reads the returns attributes without this
    /// map.
    /// </summary>
    private static readonly Dictionary<ReturnsAttribute, ReturnFlags> ReturnsFlags = new()
    {
        [ReturnsAttribute.AlwaysTaint] = ReturnFlags.TaintedDataSource,
        [ReturnsAttribute.NotApplyToChildClass] = ReturnFlags.NotLookToSubclass,
        [ReturnsAttribute.TransferAnnotationsFromCaller] = ReturnFlags.AnnotationsTransferDependsOnCaller,
        [ReturnsAttribute.NotNull] = ReturnFlags.NotNull,
        [ReturnsAttribute.FilePath] = ReturnFlags.FilePath,
        [ReturnsAttribute.SensitiveData] = ReturnFlags.MayContainSensitiveData,
    };

    /// <summary>
    /// Being private, this exception can only come from ToFlags here, so the first catch handles
    /// just those failures.
    /// </summary>
    private class UserAnnotationsException(string message) : Exception(message);
}

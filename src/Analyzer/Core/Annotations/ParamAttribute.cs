/*
 * Named parameter annotations with plain sequential values rather than bits, so each value stands
 * for exactly one annotation. Many match ArgFlags bits by name, such as Format, Params, RefOrOut,
 * FilePath, Positive, Index and NotNull.
 */
namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    /// <summary>
    /// The values are implicit and positional, so inserting a member shifts every later number.
    /// This matters wherever values are stored or compared numerically.
    /// </summary>
    public enum ParamAttribute
    {
        CommandInjectionTarget,
        CommandInjectionValidation,
        ConfigurationAttackTarget,
        Regex,
        ConfigurationAttackValidation,
        IgnoreCurrentAndNext,
        InsecureDeserializationTarget,
        InsecureDeserializationValidation,
        LdapiInjectionTarget,
        LdapiInjectionValidation,
        LogInjectionTarget,
        LogInjectionValidation,
        NosqlInjectionTarget,
        NosqlInjectionValidation,
        ObjectCreationInfector,
        OpenRedirectTarget,
        OpenRedirectValidation,
        PathTraversalTarget,
        PathTraversalValidation,
        RedosTarget,
        RedosValidation,
        SqlInjectionTarget,
        SqlInjectionValidation,
        SsrfTarget,
        SsrfValidation,
        TransferAnnotationToReturnValue,
        TransferXmlSettingsToReturn,
        XmlSourceToParse,
        XpathInjectionTarget,
        XpathInjectionValidation,
        XssInjectionTarget,
        XssInjectionValidation,
        ZipslipTarget,
        ZipslipValidation,
        Format,
        Params,
        RefOrOut,
        FilePath,
        Positive,
        Index,
        NotNull,
        NotNullAfterMethodCall,
        SensitiveData
    }
}

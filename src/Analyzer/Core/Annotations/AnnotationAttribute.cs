namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    /// <summary>
    /// Annotation names used on methods. The values are implicit and follow declaration order, so
    /// inserting a member shifts every value after it.
    /// </summary>
    public enum AnnotationAttribute
    {
        /// <summary>
        /// caller transfer annotation CallerIsXmlParser
        /// </summary>
        CallerIsXmlParser,
        CommandInjectionTarget,
        ConfigurationAttackTarget,
        CreateTaintObject,
        InsecureDeserializationTarget,
        LdapiInjectionTarget,
        LogInjectionTarget,
        NosqlInjectionTarget,
        /// <summary>
        /// Does not distribute annotations to child classes
        /// </summary>
        NotApplyToChildClass,
        OpenRedirectTarget,
        PathTraversalTarget,
        RedosTarget,
        ReturnTaint,
        SqlInjectionTarget,
        SsrfTarget,
        TransferAnnotationToCaller,
        TransferAnnotationToReturnValue,
        XpathInjectionTarget,
        XssInjectionTarget,
        ZipslipTarget,
        /// <summary>
        /// Marks the method as disposing
        /// </summary>
        Disposing,
        UseReturn,
        IsReturnsNewValue,
        IsExternalModification,
        EmptyCollectionException,
        IsCrossThreadDependent,
        ReturnsPossibleSensitiveData,
        FilePath
    }
}

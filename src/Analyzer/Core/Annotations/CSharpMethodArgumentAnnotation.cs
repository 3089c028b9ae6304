/*
 * Holds the flags and the declared type of one method or constructor argument, and answers every
 * flag query with a single bitwise test on a private mask. An instance is first built from flags,
 * namespace and class. The copy constructor then places it at a position, and that is the only
 * place ArgumentIndex is set. GetArgumentAnnotation maps a call argument's position onto a list of
 * these, so a trailing params parameter also covers every extra argument of the call.
 */
using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    /// <summary>
    /// What the analyser knows of one argument of an annotated method or constructor: its flags, its
    /// declared type (namespace and simple class name, null for any) and, once placed in an
    /// annotation, its position.
    /// </summary>
    public class CSharpMethodArgumentAnnotation
    {
        /// <summary>
        /// The whole flag mask of the argument; it is never exposed, so callers read it only
        /// through AreEqualFlags and the named properties below. The copy constructor can read it
        /// from another instance because it is private to this class, not to the object.
        /// </summary>
        private ArgFlags Annotation { get; }
        public string? NamespaceName { get; }
        public string? ClassName { get; }
        /// <summary>
        /// Stays -1 until the copy constructor places the annotation, so -1 means the argument has
        /// no position yet.
        /// </summary>
        public int ArgumentIndex { get; } = -1;
        /// <summary>
        /// Defaults to -1 through the first constructor's optional parameter. The copy constructor
        /// passes it on unchanged.
        /// </summary>
        public int MutualExcludeGroup { get; }

        /// <summary>
        /// Every property below is AreEqualFlags with one ArgFlags member. If a member combined
        /// several bits, its property would be true only when all of them are set, not when any one
        /// is.
        /// </summary>
        public bool Skip => AreEqualFlags(ArgFlags.Skip);
        public bool Format => AreEqualFlags(ArgFlags.Format);
        public bool Params => AreEqualFlags(ArgFlags.Params);
        public bool RefOrOut => AreEqualFlags(ArgFlags.RefOrOut);
        public bool FilePath => AreEqualFlags(ArgFlags.FilePath);
        public bool Positive => AreEqualFlags(ArgFlags.Positive);
        public bool Index => AreEqualFlags(ArgFlags.Index);
        public bool NotNull => AreEqualFlags(ArgFlags.NotNull);
        public bool NotNullAfterMethodCall => AreEqualFlags(ArgFlags.NotNullAfterMethodCall);
        public bool Regex => AreEqualFlags(ArgFlags.Regex);
        public bool AnnotationsTransferToCaller => AreEqualFlags(ArgFlags.AnnotationsTransferToCaller);
        public bool AnnotationsTransferToReturnValue => AreEqualFlags(ArgFlags.AnnotationsTransferToReturnValue);
        /// <summary>
        /// This property tests ObjectCreationInfector, which the user annotation parser sets from
        /// the ObjectCreationInfector parameter attribute.
        /// </summary>
        public bool AnnotationTransferToCreatedObject => AreEqualFlags(ArgFlags.ObjectCreationInfector);
        public bool AnnotationsPresenceFromCaller => AreEqualFlags(ArgFlags.AnnotationsPresenceDependsOnCaller);
        public bool TransferTantToRefOrOut => AreEqualFlags(ArgFlags.TransferTaintToRefOrOut);
        public bool RefOrOutTaint => AreEqualFlags(ArgFlags.RefOrOutTaint);
        public bool XMLSourceToParse => AreEqualFlags(ArgFlags.XMLSourceToParse);
        public bool ExposesSensitiveData => AreEqualFlags(ArgFlags.ExposesSensitiveData);
        public bool UnspecifiedValidation => AreEqualFlags(ArgFlags.UnspecifiedValidation);

        public bool TargetCollection => AreEqualFlags(ArgFlags.TargetCollection);
        public bool ShouldBeLessThanCollectionCount => AreEqualFlags(ArgFlags.ShouldBeLessThanCollectionCount);
        public bool ShouldBeLessThanOrEqualCollectionCount => AreEqualFlags(ArgFlags.ShouldBeLessThanOrEqualCollectionCount);
        public bool WorkingSectionSize => AreEqualFlags(ArgFlags.WorkingSectionSize);

        /// <summary>
        /// This property tests ArgFlags.SqlInjectionTarget, the flag the parser maps from the
        /// SqlInjectionTarget parameter attribute.
        /// </summary>
        public bool SqlQuery => AreEqualFlags(ArgFlags.SqlInjectionTarget);
        public bool SQLITaintValidation => AreEqualFlags(ArgFlags.SQLIValidation);
        public bool PathTraversalTarget => AreEqualFlags(ArgFlags.PathTraversalTarget);
        public bool PathTraversalValidation => AreEqualFlags(ArgFlags.PathTraversalValidation);
        public bool XssInjectionTarget => AreEqualFlags(ArgFlags.XSSInjectionTarget);
        public bool XSSITaintValidation => AreEqualFlags(ArgFlags.XSSIValidation);
        public bool InsecureDeserializationTarget => AreEqualFlags(ArgFlags.InsecureDeserializationTarget);
        public bool InsecureDeserializationValidation => AreEqualFlags(ArgFlags.InsecureDeserializationValidation);
        public bool WeakTLSTarget => AreEqualFlags(ArgFlags.WeakTLSTarget);
        public bool CommandInjectionTarget => AreEqualFlags(ArgFlags.CommandInjectionTarget);
        public bool CommandInjectionValidation => AreEqualFlags(ArgFlags.CommandInjectionValidation);
        public bool SSRFTarget => AreEqualFlags(ArgFlags.SSRFTarget);
        public bool SSRFValidation => AreEqualFlags(ArgFlags.SSRFValidation);
        public bool LogInjectionTarget => AreEqualFlags(ArgFlags.LogInjectionTarget);
        public bool LogInjectionValidation => AreEqualFlags(ArgFlags.LogInjectionValidation);
        public bool LDAPITarget => AreEqualFlags(ArgFlags.LDAPITarget);
        public bool LDAPTaintValidation => AreEqualFlags(ArgFlags.LDAPIValidation);
        public bool XPathInjectionTarget => AreEqualFlags(ArgFlags.XPathInjectionTarget);
        public bool XPathInjectionValidation => AreEqualFlags(ArgFlags.XPathInjectionValidation);
        public bool OpenRedirectTarget => AreEqualFlags(ArgFlags.OpenRedirectTarget);
        public bool OpenRedirectValidation => AreEqualFlags(ArgFlags.OpenRedirectValidation);
        public bool ConfigurationAttackTarget => AreEqualFlags(ArgFlags.ConfigurationAttackTarget);
        public bool ConfigurationAttackValidation => AreEqualFlags(ArgFlags.ConfigurationAttackValidation);
        public bool NoSQLInjectionTarget => AreEqualFlags(ArgFlags.NoSQLInjectionTarget);
        public bool NoSQLInjectionValidation => AreEqualFlags(ArgFlags.NoSQLInjectionValidation);
        public bool ReDoSTarget => AreEqualFlags(ArgFlags.ReDoSTarget);
        public bool ReDosValidation => AreEqualFlags(ArgFlags.ReDosValidation);
        public bool RegexValidation => AreEqualFlags(ArgFlags.RegexValidation);
        public bool ZipSlipTarget => AreEqualFlags(ArgFlags.ZipSlipTarget);
        public bool ZipSlipValidation => AreEqualFlags(ArgFlags.ZipSlipValidation);
        public bool CookieInjectionTarget => AreEqualFlags(ArgFlags.CookieInjectionTarget);

        /// <summary>
        /// A null namespace or class name matches any type; ToString prints it as "*".
        /// ArgumentIndex keeps its -1 default here.
        /// </summary>
        public CSharpMethodArgumentAnnotation(ArgFlags annotation, string? namespaceName, string? className,
            int mutualExcludeGroup = -1)
        {
            Annotation = annotation;
            NamespaceName = namespaceName;
            ClassName = className;
            MutualExcludeGroup = mutualExcludeGroup;
        }

        /// <summary>
        /// Copy of an argument annotation placed at the given position of a method or constructor.
        /// </summary>
        public CSharpMethodArgumentAnnotation(int index, CSharpMethodArgumentAnnotation other)
            : this(other.Annotation, other.NamespaceName, other.ClassName, other.MutualExcludeGroup)
        {
            // The index is stored as given, with no range check.
            ArgumentIndex = index;
        }

        /// <summary>
        /// The annotation of the call argument at the given position: arguments past the last
        /// annotated parameter belong to it when it is a params parameter.
        /// </summary>
        public static CSharpMethodArgumentAnnotation? GetArgumentAnnotation(List<CSharpMethodArgumentAnnotation>? arguments,
            int index)
        {
            // A null list, an empty list or a negative index all give null, so callers need no
            // guard of their own.
            if (arguments is null || index < 0 || arguments.Count == 0)
                return null;
            if (index < arguments.Count)
                return arguments[index];

            // For example, with annotations [a, b] where b has Params, index 4 passes the Count
            // test (4 >= 2) and returns b. If b lacks Params the result is null, so an extra
            // argument gets no annotation.
            return arguments[^1].Params ? arguments[^1] : null;
        }

        /// <summary>
        /// True only when every bit of param is set.
        /// </summary>
        public bool AreEqualFlags(ArgFlags param) => (Annotation & param) == param;

        /// <summary>
        /// For example, an annotation placed at 0 with namespace "System" and a null class prints
        /// as "0: &lt;flags&gt;. System.*". An unplaced one starts with "-1".
        /// </summary>
        public override string ToString() => $"{ArgumentIndex}: {Annotation}. {NamespaceName ?? "*"}.{ClassName ?? "*"}";
    }
}

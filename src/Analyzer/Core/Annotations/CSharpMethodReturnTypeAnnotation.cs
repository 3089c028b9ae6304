/*
 * Describes what a method returns: a set of ReturnFlags, an optional owning namespace and class,
 * and an optional minimum value. Each boolean property reports whether one flag is set, by
 * delegating to AreEqualFlags against the stored flag set.
 */
using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    public class CSharpMethodReturnTypeAnnotation
    {
        private ReturnFlags Annotation { get; }
        public string NamespaceName { get; }
        public string ClassName { get; }
        // Minimum value's Int64 number and Is it mathematical set off or not
        public Tuple<Int64, bool> MinValue { get; }

        public bool IsNotNull => AreEqualFlags(ReturnFlags.NotNull);
        public bool CanReturnDefaultNullValue => AreEqualFlags(ReturnFlags.CanReturnDefaultNullValue);
        internal bool AnnotationsTransferFromCaller => AreEqualFlags(ReturnFlags.AnnotationsTransferDependsOnCaller);
        internal bool TaintedDataSource => AreEqualFlags(ReturnFlags.TaintedDataSource);
        internal bool AnnotationsTransferDependsOnAllArgs => AreEqualFlags(ReturnFlags.AnnotationsTransferDependsOnAllArgs);
        internal bool MayContainSensitiveData => AreEqualFlags(ReturnFlags.MayContainSensitiveData);
        internal bool FilePath => AreEqualFlags(ReturnFlags.FilePath);
        internal bool TaintAnnotationTransferDependsOnCaller => AreEqualFlags(ReturnFlags.TaintAnnotationTransferDependsOnCaller);
        
        public bool NewCollectionWithTheSameCount => AreEqualFlags(ReturnFlags.NewCollectionWithTheSameCount);

        public CSharpMethodReturnTypeAnnotation(
            ReturnFlags annotation,
            string namespaceName, string className,
            Tuple<Int64, bool> minValue)
        {
            Annotation = annotation;
            NamespaceName = namespaceName;
            ClassName = className;
            MinValue = minValue;
        }

        /// <summary>
        /// True only when every bit of param is also set in Annotation. For example, with
        /// Annotation = NotNull | FilePath, passing NotNull gives true, but passing NotNull |
        /// TaintedDataSource gives false because one bit is missing.
        /// </summary>
        public bool AreEqualFlags(ReturnFlags param) => (Annotation & param) == param;
    }
}

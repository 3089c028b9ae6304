/*
 * Flags the use of unrecommended System.Security.Cryptography algorithm types, through `new` or
 * through a static `Create` method declared on such a type. Code marked as unit tests is skipped.
 * Both visitors hand the type to IsUnrecommendedType. That method first requires the type's full
 * name to start with the cryptography namespace, then compares it with a static table by exact
 * full name or by subclass relation. The first matching entry supplies the report's message and
 * CWE number.
 */
using System;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Security.Cryptography;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V5613CSharpRule : ISingleErrorCodeRule,
                               IVisitObjectCreationExpressionRule,
                               IVisitInvocationExpressionRule
{
    public string ErrorCode => "V5613";
    public uint Level => 2;
    /// <summary>
    /// CWE-327 is the standard entry for a broken or risky cryptographic algorithm. Each report
    /// passes the matched entry's own CWE through `cweId`.
    /// </summary>
    public uint CWEId => CWEGeneralCryptographicWeakness;
    public AnalyzerType AnalyzerType => AnalyzerType.CSharpSecurity;

    public void VisitObjectCreationExpression(SemanticModelAdapter model,
                                              VisitInfo visitInfo,
                                              ObjectCreationExpressionSyntax node,
                                              AnalysisResults results)
    {
        if (node.IsInsideUnitTestMarked(model))
            return;

        // The type being constructed. If it cannot be resolved, nothing is reported.
        ITypeSymbol? typeSymbol = model.GetTypeSymbol(node);
        if (typeSymbol is null)
            return;

        if (IsUnrecommendedType(model, typeSymbol, out UnrecommendedTypeInfo badType))
            results.AppendError(this,
                                node,
                                badType.ErrorMessage,
                                securityTags: ["SEC-SECURITY"],
                                cweId: badType.CWE);
    }

    public void VisitInvocationExpression(SemanticModelAdapter model,
                                          VisitInfo visitInfo,
                                          InvocationExpressionSyntax node,
                                          AnalysisResults results)
    {
        if (node.IsInsideUnitTestMarked(model))
            return;

        if (!model.TryGetSymbol(node, out IMethodSymbol? symbol))
            return;

        // Only static methods named `Create` count, and the check uses the method's containing
        // type, not its return type. For `MD5.Create()`, the containing type
        // System.Security.Cryptography.MD5 matches its table entry, giving the hash-algorithm
        // message and CWE 328.
        if (symbol.IsStatic && symbol.Name == "Create"
                            && IsUnrecommendedType(model, symbol.ContainingType, out UnrecommendedTypeInfo badType))
        {
            results.AppendError(this,
                                node,
                                badType.ErrorMessage,
                                securityTags: ["SEC-SECURITY"],
                                cweId: badType.CWE);
        }
    }

    /// <summary>
    /// A type whose full name does not start with the cryptography namespace is rejected before the
    /// table is searched. So a class declared elsewhere is never reported, even if it derives from
    /// a listed type.
    /// </summary>
    private bool IsUnrecommendedType(SemanticModelAdapter model,
                                     ITypeSymbol constructedObjectType,
                                     out UnrecommendedTypeInfo unrecommendedTypeInfo)
    {
        string constructedTypeFullName = constructedObjectType.FullName();
        if (!constructedTypeFullName.StartsWith(SystemCryptographyNamespace))
        {
            unrecommendedTypeInfo = default;
            return false;
        }

        // Entries are tried in array order, and the first match by exact full name or by subclass
        // wins.
        foreach (UnrecommendedTypeInfo unrecommendedType in _unrecommendedTypes)
        {
            if (constructedTypeFullName == unrecommendedType.FullName
                || constructedObjectType.IsSubclassOf(model,
                                                      unrecommendedType.NamespaceName,
                                                      unrecommendedType.ClassName))
            {
                unrecommendedTypeInfo = unrecommendedType;
                return true;
            }
        }


        unrecommendedTypeInfo = default;
        return false;
    }

    /// <summary>
    /// One table entry: the type's location, the message already formatted, and the CWE number to
    /// report.
    /// </summary>
    private struct UnrecommendedTypeInfo
    {
        public string NamespaceName { get; }
        public string ClassName { get; }
        public string ErrorMessage { get; }
        public string FullName { get; }
        public uint CWE { get; }

        /// <summary>
        /// Takes the namespace and simple name from a Type. The `!` only silences the nullable
        /// warning on Type.Namespace.
        /// </summary>
        public UnrecommendedTypeInfo(Type type, string errorMessage, uint cwe) : this(type.Namespace!, type.Name, errorMessage, cwe)
        {
        }

        public UnrecommendedTypeInfo(string namespaceName, string className, string errorMessage, uint cwe)
        {
            NamespaceName = namespaceName;
            ClassName = className;
            ErrorMessage = errorMessage;
            // Built to compare with the symbol's FullName() string. For
            // ("System.Security.Cryptography", "RIPEMD160") it gives
            // "System.Security.Cryptography.RIPEMD160".
            FullName = namespaceName + "." + className;
            CWE = cwe;
        }
    }

    private const uint CWEGeneralCryptographicWeakness = 327;
    private const uint CWEHashAlgorithmWeakness = 328;
    /// <summary>
    /// The nameof parts make the constant "System.Security.Cryptography".
    /// </summary>
    private const string SystemCryptographyNamespace = $"{nameof(System)}.{nameof(System.Security)}.{nameof(System.Security.Cryptography)}";

    /// <summary>
    /// Messages are formatted once, when the class is initialized. The two RIPEMD160 entries are
    /// given by name rather than by typeof, so they need no compile-time reference to those types,
    /// and both show "RIPEMD160" in their message. TripleDES is labelled "3DES".
    /// </summary>
    private static UnrecommendedTypeInfo[] _unrecommendedTypes = [
        new UnrecommendedTypeInfo(typeof(DES), string.Format(AnalyzerResources.V5613Message, "DES"), CWEGeneralCryptographicWeakness),
        new UnrecommendedTypeInfo(typeof(RC2), string.Format(AnalyzerResources.V5613Message, "RC2"), CWEGeneralCryptographicWeakness),
        new UnrecommendedTypeInfo(typeof(Rijndael), string.Format(AnalyzerResources.V5613Message, "Rijndael"), CWEGeneralCryptographicWeakness),
        new UnrecommendedTypeInfo(typeof(TripleDES), string.Format(AnalyzerResources.V5613Message, "3DES"), CWEGeneralCryptographicWeakness),
        new UnrecommendedTypeInfo(typeof(DSA), string.Format(AnalyzerResources.V5613Message, "DSA"), CWEGeneralCryptographicWeakness),
        new UnrecommendedTypeInfo(SystemCryptographyNamespace, "RIPEMD160", string.Format(AnalyzerResources.V5613MessageHashAlgorithm, "RIPEMD160"), CWEHashAlgorithmWeakness),
        new UnrecommendedTypeInfo(SystemCryptographyNamespace, "HMACRIPEMD160", string.Format(AnalyzerResources.V5613MessageHashAlgorithm, "RIPEMD160"), CWEHashAlgorithmWeakness),
        new UnrecommendedTypeInfo(typeof(HMACMD5), string.Format(AnalyzerResources.V5613MessageHashAlgorithm, nameof(HMACMD5)), CWEHashAlgorithmWeakness),
        new UnrecommendedTypeInfo(typeof(HMACSHA1), string.Format(AnalyzerResources.V5613MessageHashAlgorithm, nameof(HMACSHA1)), CWEHashAlgorithmWeakness),
        new UnrecommendedTypeInfo(typeof(MD5), string.Format(AnalyzerResources.V5613MessageHashAlgorithm, nameof(MD5)), CWEHashAlgorithmWeakness),
        new UnrecommendedTypeInfo(typeof(SHA1), string.Format(AnalyzerResources.V5613MessageHashAlgorithm, nameof(SHA1)), CWEHashAlgorithmWeakness),
    ];
}

/*
 * Reports project-level findings when code uses a symbol from an external assembly whose exact
 * version has known vulnerabilities. The invocation, object-creation and property-access visitors
 * each resolve the used symbol, keep only symbols declared outside the source, and pass the
 * symbol's containing assembly into a recursive walk. The walk looks up the assembly and up to
 * three levels of its referenced assemblies in a vulnerability storage, which is loaded once per
 * process. Each level records the chain of assemblies already passed. Findings are matched back to
 * the project's direct assembly or package references, turned into a message, and merged so that
 * at most one error is kept per assembly name and version. A static set of name:version keys with
 * no findings is shared by all instances, so storage lookups for those versions are skipped later.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using LoggingSystem;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.SCA.Common;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Registered as a visitor for invocations, object creations and member accesses. All three
    /// entry points make sure the fallback framework is set before any lookup can read it.
    /// </summary>
    public class V5625CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule, IVisitObjectCreationExpressionRule, IVisitMemberAccessExpressionRule
    {
        private static HashSet<string> _assembliesWithoutVulnerabilities = new HashSet<string>();
        /// <summary>
        /// Compared against attribute classes to find the framework name an assembly records in its
        /// own metadata.
        /// </summary>
        private static readonly Type _targetFrameworkAttributeType = typeof(TargetFrameworkAttribute);

        /// <summary>
        /// Caps the length of the chain of parent assemblies. With a direct assembly A and a chain
        /// of references A→B→C→D, all four are looked up, but D's references are not walked because
        /// D's chain [A,B,C] already has length 3.
        /// </summary>
        private const int MaxTransitiveDepth = 3;

        /// <summary>
        /// Set once per instance from the first semantic model seen. It is used whenever a
        /// referenced assembly carries no TargetFrameworkAttribute.
        /// </summary>
        private string _fallbackAssembliesTargetFramework = null;

        public string ErrorCode => "V5625";

        public uint Level => 2;

        public uint CWEId => 1352;

        public AnalyzerType AnalyzerType => AnalyzerType.SourceCodeAnalyzer;

        private const string ReferencedItemType_Package = "package";
        private const string ReferencedItemType_Assembly = "assembly";

        private static readonly object _lock = new object();
        /// <summary>
        /// Volatile together with the lock in EnsureStorageLoaded, so other threads see a fully
        /// loaded storage after the unlocked null check.
        /// </summary>
        private static volatile VulnerabilitiesStorage _vulnerabilitiesStorage = null;

        /// <summary>
        /// Find vulnerabilities in the specified version of the assembly.
        /// </summary>
        private static IEnumerable<SpecificPackageVersionVulnerability> FindExactVulnerabilitiesInfo(
            string? targetFramework,
            string assemblyName,
            Version version
        )
        {
            // Storage loading is lazy, so the first lookup in the process pays the cost of reading
            // the resource.
            EnsureStorageLoaded();

            // With no framework, the lookup matches on name and version alone. Otherwise the
            // framework-aware overload is used.
            return (targetFramework == null)
                ? _vulnerabilitiesStorage.GetVulnerabilitiesForAssembly(assemblyName, version)
                : _vulnerabilitiesStorage.GetVulnerabilitiesForAssembly(targetFramework, assemblyName, version, false);
        }

        /// <summary>
        /// Double-checked loading: the unlocked check keeps the common path free of locking, and
        /// the second check inside the lock stops two threads from both deserializing the storage.
        /// </summary>
        private static void EnsureStorageLoaded()
        {
            if (_vulnerabilitiesStorage != null)
            {
                return;
            }

            lock (_lock)
            {
                if (_vulnerabilitiesStorage == null)
                {
                    _vulnerabilitiesStorage = VulnerabilitiesSerializer.LoadVulnerabilities(AnalyzerResources.ScaStorage);
                }
            }
        }

        public void VisitInvocationExpression(
           SemanticModelAdapter model,
           VisitInfo visitInfo,
           InvocationExpressionSyntax node,
           AnalysisResults results)
        {
            EnsureFallbackTargetFrameworkIsDefined(model);

            var methodSymbol = model.GetSymbol(node);
            ProcessSymbolUsage(methodSymbol, results);
        }

        public void VisitObjectCreationExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ObjectCreationExpressionSyntax node,
            AnalysisResults results)
        {
            EnsureFallbackTargetFrameworkIsDefined(model);

            var symbol = model.GetSymbol(node);
            ProcessSymbolUsage(symbol, results);
        }

        public void VisitMemberAccessExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            MemberAccessExpressionSyntax node,
            AnalysisResults results)
        {
            EnsureFallbackTargetFrameworkIsDefined(model);

            // Only member accesses that resolve to properties are checked. Method and constructor
            // uses arrive through the other two visitors.
            if (model.TryGetSymbol(node, out IPropertySymbol propertySymbol))
            {
                ProcessSymbolUsage(propertySymbol, results);
            }
        }

        /// <summary>
        /// Only the first call does any work. Later calls return at once, even if they pass a model
        /// for a different framework.
        /// </summary>
        private void EnsureFallbackTargetFrameworkIsDefined(SemanticModelAdapter model)
        {
            if (_fallbackAssembliesTargetFramework != null)
            {
                return;
            }

            // For the NET type the raw moniker is kept as is. Other types get a string in the
            // "<.Name>,Version=v<version>" shape that TargetFrameworkAttribute stores, so both
            // sources can be passed to the same lookup.
            if (model.TFInfo.Type == TargetFrameworkType.NET)
            {
                _fallbackAssembliesTargetFramework = model.TFInfo.Raw;
            }
            else
            {
                _fallbackAssembliesTargetFramework = $".{model.TFInfo.Type},Version=v{model.TFInfo.Version.GetFullVersionString()}";
            }
        }

        private void ProcessSymbolUsage(
           ISymbol? symbol,
           AnalysisResults results)
        {
            // Symbols the model cannot resolve are ignored, as are symbols declared in the
            // analyzed sources.
            if (symbol == null)
            {
                return;
            }

            if (!IsSymbolFromExternalDependency(symbol))
            {
                return;
            }

            var assembly = symbol.ContainingAssembly;
            if (assembly == null)
            {
                return;
            }

            // The walk starts with an empty chain, which marks this assembly as the one the code
            // uses directly.
            ProcessAssembly(assembly, results, ImmutableArray<(string, string)>.Empty);
        }

        /// <summary>
        /// Lookup and recursion are separate steps. A cached assembly with no findings is still
        /// walked for its references, because a vulnerable dependency can sit below a clean
        /// assembly.
        /// </summary>
        private void ProcessAssembly(
            IAssemblySymbol assembly,
            AnalysisResults results,
            ImmutableArray<(string, string)> transitiveChain)
        {
            var assemblyName = assembly.Name;
            // The cache key is the plain name joined with the full identity version, in the same
            // format that AddSafeAssembly stores.
            if (!IsAssemblyWithoutVulnerabilities($"{assemblyName}:{assembly.Identity.Version}"))
            {
                ProcessPotentiallyVulnerableAssembly(assembly, results, transitiveChain);
            }

            ProcessReferencedAssemblies(assembly, results, transitiveChain);
        }

        private void ProcessPotentiallyVulnerableAssembly(IAssemblySymbol assembly, AnalysisResults results, ImmutableArray<(string, string)> transitiveChain)
        {
            var assemblyIdentity = assembly.Identity;

            var vulnerabilities = FindExactVulnerabilitiesInfo(
                GetAssemblyTargetFramework(assembly) ?? _fallbackAssembliesTargetFramework,
                assemblyIdentity.Name,
                assemblyIdentity.Version);

            if (vulnerabilities.Any()) // we found vulnerabilities info
            {
                var groupedBySinglePackage = vulnerabilities.GroupBy(info => info.PackageName);

                // if multiple packages found, we cannot determine the right one
                if (groupedBySinglePackage.CountEqualTo(1))
                {
                    // Exactly one group exists here, so Single cannot throw.
                    var packageVulnerabilities = groupedBySinglePackage.Single();
                    var packageName = packageVulnerabilities.Key;

                    AppendSinglePackageVulnerabilityError(assemblyIdentity, packageName, packageVulnerabilities, transitiveChain, results);
                }
            }
            else
            {
                // Names are cached together with their version in a static set shared across
                // analyses. Once a version of a name has no findings, later lookups for that same
                // version are skipped.
                AddSafeAssembly($"{assemblyIdentity.Name}:{assemblyIdentity.Version}");
            }
        }

        private void AppendSinglePackageVulnerabilityError(
            AssemblyIdentity assemblyIdentity,
            string packageName,
            IEnumerable<SpecificPackageVersionVulnerability> singlePackageVulnerabilities,
            ImmutableArray<(string, string)> transitiveChain,
            AnalysisResults results)
        {
            string message;

            var assemblyReferences = results.AssemblyReferences;
            var packageReferences = results.PackageReferences;

            // A non-empty chain means the vulnerable assembly was reached through references. Its
            // first entry is the assembly the project code actually touched.
            if (transitiveChain.Length > 0)
            {
                var directlyReferencedItem = transitiveChain[0];

                string referencedName, referencedVersion, referencedItemType;
                // Take the card index value in the list of direct dependencies, since it will be the same for all transitive dependencies
                if (assemblyReferences.Any(reference => reference.asm_name == directlyReferencedItem.Item1))
                {
                    referencedName = directlyReferencedItem.Item1;
                    referencedVersion = directlyReferencedItem.Item2;
                    referencedItemType = ReferencedItemType_Assembly;
                }
                else if (TryFindTheMostAppropriatePackageReference(directlyReferencedItem.Item1, packageReferences, out var matchedPackageName, out var matchedPackageVersion))
                {
                    referencedName = matchedPackageName;
                    referencedVersion = matchedPackageVersion;
                    referencedItemType = ReferencedItemType_Package;
                }
                else
                {
                    return;
                }

                // Trimming here and in the direct branch keeps stray whitespace from reference
                // lists out of the message text.
                referencedName = referencedName.Trim();
                referencedVersion = referencedVersion.Trim();

                // Entries are grouped by their general vulnerability. More than one group selects
                // the message form that lists all identifiers and omits any single comment.
                var generalVulnerabilities = singlePackageVulnerabilities.GroupBy(vulnerability => vulnerability.GeneralVulnerability);

                message = BuildTransitiveUsageMessage(
                    assemblyIdentity,
                    packageName,
                    referencedName,
                    referencedVersion,
                    referencedItemType,
                    generalVulnerabilities.Count() > 1,
                    singlePackageVulnerabilities,
                    transitiveChain);

            }
            else
            {
                string directlyReferencedName, directlyReferencedVersion, referencedItemType;

                var vulnerabilitiesForReferencedPackage = singlePackageVulnerabilities;
                //  Also note that in the case of a direct dependency, the assembly can bring in its own
                //  additional nuget package dependencies, which complicates matching needed vulnerabilities.
                //  So for a directly referenced assembly we just display all vulnerabilities
                if (assemblyReferences.Any(assemblyReference => assemblyReference.asm_name == assemblyIdentity.Name))
                {
                    directlyReferencedName = assemblyIdentity.Name;
                    directlyReferencedVersion = assemblyIdentity.Version.ToString();
                    referencedItemType = ReferencedItemType_Assembly;
                }
                else if (packageReferences.FirstOrDefault(reference => reference.asm_name == packageName).asm_version is { } packageVersionInProject)
                {
                    // For a package reference, only entries recorded for the exact version string
                    // used by the project are kept. For example, a project on 2.1.0 ignores
                    // entries stored for 2.0.0.
                    vulnerabilitiesForReferencedPackage = singlePackageVulnerabilities.Where(vulnerability => vulnerability.PackageVersion == packageVersionInProject);
                    directlyReferencedName = packageName;
                    directlyReferencedVersion = packageVersionInProject;
                    referencedItemType = ReferencedItemType_Package;
                }
                else
                {
                    return;
                }

                // This also covers the filtered package case where the project's version has no
                // matching entries. In that case nothing is reported.
                if (!vulnerabilitiesForReferencedPackage.Any())
                {
                    return;
                }

                directlyReferencedName = directlyReferencedName.Trim();
                directlyReferencedVersion = directlyReferencedVersion.Trim();

                var generalVulnerabilities = vulnerabilitiesForReferencedPackage.GroupBy(vulnerability => vulnerability.GeneralVulnerability);

                message = referencedItemType == ReferencedItemType_Package
                    ? BuildPackageDirectUsageMessage(directlyReferencedName, directlyReferencedVersion, vulnerabilitiesForReferencedPackage, generalVulnerabilities.Count() > 1)
                    : BuildAssemblyDirectUsageMessage(directlyReferencedName, directlyReferencedVersion, packageName, vulnerabilitiesForReferencedPackage, generalVulnerabilities.Count() > 1);
            }

            // The key "V5625:Name:Version" merges findings for one assembly version into one
            // project-level error. The level is 1 for direct use and 2 for transitive use. The
            // priority is minus the chain length, so a direct report (0) outranks one reached
            // through one (-1) or two (-2) references.
            results.AddOrUpdateUniqueProjectLevelError(
                $"{ErrorCode}:{assemblyIdentity.Name}:{assemblyIdentity.Version}",
                ErrorCode,
                AnalyzerType,
                transitiveChain.Length > 0 ? 2u : 1u,
                message,
                UpdateErrorAction,
                priority: -transitiveChain.Length);
        }

        /// <summary>
        /// The assembly name and version are joined and then trimmed, so an empty version leaves no
        /// trailing space in the message.
        /// </summary>
        private string BuildAssemblyDirectUsageMessage(
            string assemblyName,
            string assemblyVersion,
            string packageName,
            IEnumerable<SpecificPackageVersionVulnerability> vulnerabilities,
            bool multipleGeneralVulnerabilities)
        {
            var assemblyNameVersion = (assemblyName + " " + assemblyVersion).Trim();

            if (multipleGeneralVulnerabilities)
            {
                return string.Format(
                    AnalyzerResources.V5625MessageAssemblyDirectUsage,
                    assemblyNameVersion,
                    packageName,
                    GetVulnerabilityIdentifiersString(vulnerabilities)
                );
            }

            // With a single general vulnerability, the first entry supplies both the identifiers
            // and the comment shown.
            var vulnerability = vulnerabilities.First();
            return string.Format(
                AnalyzerResources.V5625MessageAssemblyDirectUsageSingleCVE,
                assemblyNameVersion,
                packageName,
                GetVulnerabilityIdentifiersString(vulnerability),
                vulnerability.Comment
            );
        }

        private string BuildPackageDirectUsageMessage(
            string packageName,
            string packageVersion,
            IEnumerable<SpecificPackageVersionVulnerability> vulnerabilities,
            bool multipleGeneralVulnerabilities)
        {
            // Builds the same message forms as the assembly variant, but without a separate
            // package name, because the package itself is the reference.
            var packageNameVersion = (packageName + " " + packageVersion).Trim();

            if (multipleGeneralVulnerabilities)
            {
                return string.Format(
                    AnalyzerResources.V5625MessagePackageDirectUsage,
                    packageNameVersion,
                    GetVulnerabilityIdentifiersString(vulnerabilities)
                );
            }

            var vulnerability = vulnerabilities.First();
            return string.Format(
                AnalyzerResources.V5625MessagePackageDirectUsageSingleCVE,
                packageNameVersion,
                GetVulnerabilityIdentifiersString(vulnerability),
                vulnerability.Comment
            );
        }

        private string BuildTransitiveUsageMessage(
            AssemblyIdentity assemblyIdentity,
            string packageName,
            string referencedName,
            string referencedVersion,
            string referencedItemType,
            bool multipleGeneralVulnerabilities,
            IEnumerable<SpecificPackageVersionVulnerability> singlePackageVulnerabilities,
            ImmutableArray<(string, string)> transitiveChain)
        {
            // The word "indirectly" is added only when the vulnerable assembly is at least two
            // references below the assembly the code used, that is, when the chain length is
            // greater than 1.
            var indirectIndicator = transitiveChain.Length > 1 ? " indirectly" : string.Empty;

            string message;

            if (multipleGeneralVulnerabilities)
            {
                message = string.Format(
                    AnalyzerResources.V5625MessageTransitiveUsage,
                    referencedItemType,
                    (referencedName + " " + referencedVersion).Trim(),
                    indirectIndicator,
                    assemblyIdentity.Name,
                    assemblyIdentity.Version,
                    packageName,
                    GetVulnerabilityIdentifiersString(singlePackageVulnerabilities));
            }
            else
            {
                var vulnerability = singlePackageVulnerabilities.First();
                message = string.Format(
                    AnalyzerResources.V5625MessageTransitiveUsageSingleCVE,
                    referencedItemType,
                    (referencedName + " " + referencedVersion).Trim(),
                    indirectIndicator,
                    assemblyIdentity.Name,
                    assemblyIdentity.Version,
                    packageName,
                    GetVulnerabilityIdentifiersString(vulnerability),
                    vulnerability.Comment);
            }

            return message;
        }

        /// <summary>
        /// Picks the package reference whose name best matches the assembly name. It returns false
        /// when no reference scores above zero.
        /// </summary>
        private bool TryFindTheMostAppropriatePackageReference(
            string assemblyName,
            (string PackageName, string PackageVersion)[] projectPackageReferences,
            out string? packageName,
            out string? packageVersion)
        {
            // Starting at 0 means a score of -1 can never be picked, so only exact or prefix
            // matches count.
            int estimatedCorrespondence = 0;
            packageName = null;
            packageVersion = null;
            foreach (var projectPackageReference in projectPackageReferences)
            {
                var currentCorrespondence = EstimateCorrespondence(assemblyName, projectPackageReference.PackageName);
                // A strictly greater test means the earlier reference wins a tie. An exact match
                // scores 100 and replaces an earlier prefix match that scored 80.
                if (currentCorrespondence > estimatedCorrespondence)
                {
                    estimatedCorrespondence = currentCorrespondence;
                    (packageName, packageVersion) = projectPackageReference;
                }
            }

            return packageName != null;
        }

        /// <summary>
        /// Scores a match after normalization. For example, "Foo.Bar.Core" becomes "foobarcore":
        /// "foo-bar-core" scores 100, "Foo.Bar" (normalized to "foobar") scores 80 as a prefix, and
        /// "Baz" scores -1.
        /// </summary>
        private int EstimateCorrespondence(string assemblyName, string packageName)
        {
            var normalizedAssemblyName = NormalizeName(assemblyName);
            var normalizedPackageName = NormalizeName(packageName);
            if (normalizedAssemblyName == normalizedPackageName)
            {
                return 100;
            }
            else if (normalizedAssemblyName.StartsWith(normalizedPackageName))
            {
                return 80;
            }
            else
            {
                return -1;
            }
        }

        private static string NormalizeName(string name)
        {
            // The name is lowercased, then hyphens, dots, underscores and whitespace are removed,
            // so separator style does not affect matching.
            return Regex.Replace(name.ToLower(), @"[-._\s]", "");
        }

        /// <summary>
        /// Merge callback for the unique project error. It returns whichever error should remain
        /// and reports the priority that goes with it.
        /// </summary>
        private ErrorInfo UpdateErrorAction(
            ErrorInfo existingError,
            int existingPriority,
            ErrorInfo newError,
            int newPriority,
            out int updatedPriority)
        {
            if (NeedToReplace(existingError, existingPriority, newError, newPriority))
            {
                updatedPriority = newPriority;
                return newError;
            }

            updatedPriority = existingPriority;
            return existingError;

            bool NeedToReplace(ErrorInfo existingError, int existingPriority, ErrorInfo newError, int newPriority)
            {
                // Higher priority wins first, so a report with a shorter reference chain replaces
                // a deeper one.
                if (newPriority != existingPriority)
                {
                    return newPriority > existingPriority;
                }

                // At equal priority the lower level wins, which favors a direct-use report (level
                // 1) over a transitive one (level 2).
                if (existingError.Level != newError.Level)
                {
                    return existingError.Level > newError.Level;
                }

                // An identical message keeps the existing error and avoids needless replacement.
                if (existingError.Message == newError.Message)
                {
                    return false;
                }

                // A shorter message is preferred next.
                if (existingError.Message.Length > newError.Message.Length)
                {
                    return true;
                }

                if (existingError.Message.Length < newError.Message.Length)
                {
                    return false;
                }

                // At equal length the message that sorts first under string.CompareTo wins. This
                // makes the kept error the same whatever order the usages are visited in.
                return existingError.Message.CompareTo(newError.Message) > 0;
            }
        }

        /// <summary>
        /// Collects identifiers from each entry's general vulnerability and removes repeats. LINQ
        /// Distinct keeps the first-seen order, for example "A, B" from the lists [A,B] and [B].
        /// </summary>
        private string GetVulnerabilityIdentifiersString(IEnumerable<SpecificPackageVersionVulnerability> vulnerabilities)
        {
            var vulnerabilitiesList = vulnerabilities
                .SelectMany(vulnerability => vulnerability.GeneralVulnerability.VulnerabilitiesIds)
                .Distinct();
            return string.Join(", ", vulnerabilitiesList);
        }

        /// <summary>
        /// Uses the entry's own identifier list rather than the general vulnerability's list.
        /// </summary>
        private string GetVulnerabilityIdentifiersString(SpecificPackageVersionVulnerability vulnerability)
        {
            return string.Join(", ", vulnerability.VulnerabilityIdentifiers);
        }

        /// <summary>
        /// Returns the first constructor argument of the assembly's TargetFrameworkAttribute. It
        /// returns null when the attribute is absent or that argument is not a string, and the
        /// caller then uses the fallback.
        /// </summary>
        private string? GetAssemblyTargetFramework(IAssemblySymbol assembly)
        {
            var targetFrameworkAttribute = assembly
                .GetAttributes()
                .Where(attrInfo => TypeUtils.AreTypesEqual(attrInfo.AttributeClass, _targetFrameworkAttributeType))
                .FirstOrDefault();

            var frameworkName = targetFrameworkAttribute?.ConstructorArguments.FirstOrDefault().Value;
            return frameworkName as string;
        }

        private void ProcessReferencedAssemblies(IAssemblySymbol assembly, AnalysisResults results, ImmutableArray<(string, string)> transitiveChain)
        {
            // Stops descending once the chain already holds three parents. The current assembly
            // itself has still been looked up by the caller.
            if (transitiveChain.Length >= MaxTransitiveDepth)
            {
                return;
            }

            // Only the first module's references are walked.
            var module = assembly.Modules.First();

            // The current assembly is added before its references are visited, so each child
            // receives a chain that ends with its parent. The immutable array leaves sibling
            // branches unaffected.
            transitiveChain = transitiveChain.Add((assembly.Name, assembly.Identity.Version.ToString()));
            foreach (var referencedAssembly in module.ReferencedAssemblySymbols)
            {
                ProcessAssembly(referencedAssembly, results, transitiveChain);
            }
        }

        /// <summary>
        /// Treats a symbol as external when it has no declaring syntax, meaning it comes from
        /// metadata rather than the analyzed source.
        /// </summary>
        private bool IsSymbolFromExternalDependency(ISymbol symbol)
        {
            // Implicitly declared methods, such as a default constructor, have no syntax even in
            // source types. Checking the containing symbol avoids classing them as external.
            if (symbol.Kind is SymbolKind.Method && symbol.IsImplicitlyDeclared)
            {
                symbol = symbol.ContainingSymbol;
            }

            return symbol.DeclaringSyntaxReferences.Length == 0;
        }

        /// <summary>
        /// Locking on the shared set keeps concurrent analyses from reading it while another one
        /// adds to it.
        /// </summary>
        private static bool IsAssemblyWithoutVulnerabilities(string assemblyName)
        {
            lock (_assembliesWithoutVulnerabilities)
            {
                return _assembliesWithoutVulnerabilities.Contains(assemblyName);
            }
        }

        /// <summary>
        /// Records a name:version key that had no findings, so later ProcessAssembly calls skip the
        /// storage lookup for it.
        /// </summary>
        private static void AddSafeAssembly(string assemblyName)
        {
            lock (_assembliesWithoutVulnerabilities)
            {
                _assembliesWithoutVulnerabilities.Add(assemblyName);
            }
        }
    }
}

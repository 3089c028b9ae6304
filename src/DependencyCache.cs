/*
 * Keeps, per project, a record for each source file listing the files it depends on, with an
 * optional SHA-256 hash for each dependency, and stores these records as JSON.
 * AddDependenciesForFile fills the shared _records set. Save writes it, first rewriting paths
 * under the sources root into a form marked with RelativePathMarker. TryLoad reads the file back
 * through TryGetRecords and turns marked paths into rooted ones. TryGetModifiedFiles builds on
 * TryLoad and rehashes every dependency to find the changed ones. Failures that the code catches
 * while saving, loading or hashing are reported through static events shared by all instances.
 */
using Newtonsoft.Json;
using BelraVex.ObmeRix.Analyzer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace BelraVex.ObmeRix
{
    public class DependencyCache
    {
        private const string DependencyCacheExtension = ".deps.json";
        private const string DependencyCacheSubdir = ".obmerix";

        public readonly string DependencyCacheFilePath;
        public readonly string ProjectFileName;
        /// <summary>
        /// Prefix for a stored path relative to the sources root. Save adds it, and TryLoad and
        /// ValidateFilePath strip it and join the rest to the root.
        /// </summary>
        public const string RelativePathMarker = @"|?|";
        /// <summary>
        /// Set only by the constructor that takes a source list; otherwise null, and TryLoad then
        /// keeps every loaded record.
        /// </summary>
        private readonly List<string> SourceFiles;

        /// <summary>
        /// When not null it ends with a directory separator, which the constructor adds.
        /// </summary>
        private readonly string _dependencyCacheSourcesRoot;
        private readonly string _dependencyCacheDir;
        /// <summary>
        /// Returned by ValidateFilePath and ValidateAbsoluteFilePath; a missing or empty cache
        /// counts as Success.
        /// </summary>
        public enum ValidationResult
        {
            Success,
            AbsFilesFromDepCacheNotFound,
            DepCacheSourceRootNotSpecified,
            DepCacheSourceRootNotCorrect
        }
        /// <summary>
        /// When false, MakeHash returns empty strings, so every hash made in this mode compares
        /// equal on each check.
        /// </summary>
        private readonly bool useHash;
        /// <summary>
        /// When true, TryGetModifiedFiles also reports translation units whose records carry the
        /// warning flag.
        /// </summary>
        private readonly bool addFileWithWarnings;
        /// <summary>
        /// When true, TryLoad keeps records whose files are absent from SourceFiles.
        /// </summary>
        private readonly bool notUpdateTargets;

        public DependencyCache(
            string projectFileName,
            string projectRootDir,
            string? dependencyCacheRoot = null,
            string? dependencyCacheSourcesRoot = null,
            bool useHash = false,
            bool addFileWithWarnings = false,
            bool notUpdateTargets = false)
        {
            ProjectFileName = projectFileName;
            _dependencyCacheSourcesRoot = PathUtils.NormalizePath(dependencyCacheSourcesRoot);
            // Appending the separator makes the root read the same whether or not the caller gave
            // one, e.g. a normalized "/src" becomes "/src/".
            if (_dependencyCacheSourcesRoot != null
                && !_dependencyCacheSourcesRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                _dependencyCacheSourcesRoot += Path.DirectorySeparatorChar;
            }
            // Without an explicit cache root the file goes into a subdirectory next to the
            // project, e.g. "Foo.csproj" gives "<projectDir>/.obmerix/Foo.csproj.deps.json".
            if (string.IsNullOrWhiteSpace(dependencyCacheRoot))
            {
                _dependencyCacheDir = Path.Combine(projectRootDir, DependencyCacheSubdir);
            }
            else
            {
                _dependencyCacheDir = dependencyCacheRoot;
            }
            var dependencyCacheFileName = ProjectFileName + DependencyCacheExtension;
            DependencyCacheFilePath = Path.Combine(_dependencyCacheDir, dependencyCacheFileName);
            this.useHash = useHash;
            this.addFileWithWarnings = addFileWithWarnings;
            this.notUpdateTargets = notUpdateTargets;
        }

        /// <summary>
        /// Splits a project file path into its file name and directory for the main constructor;
        /// SourceFiles stays null.
        /// </summary>
        public DependencyCache(
            string projectFilePath,
            string? dependencyCacheRoot = null,
            string? dependencyCacheSourcesRoot = null,
            bool useHash = false, bool addFileWithWarnings = false, bool notUpdateTargets = false)
            : this(
                Path.GetFileName(projectFilePath),
                Path.GetDirectoryName(projectFilePath),
                dependencyCacheRoot,
                dependencyCacheSourcesRoot,
                useHash,
                addFileWithWarnings,
                notUpdateTargets
                )
        {
        }

        /// <summary>
        /// Same as the constructor above, plus the list TryLoad uses to drop records for files no
        /// longer in the project; the list reference is stored, not copied.
        /// </summary>
        public DependencyCache(
            string projectFilePath,
            List<string> sourceFiles,
            string? dependencyCacheRoot = null,
            string? dependencyCacheSourcesRoot = null,
            bool useHash = false,
            bool addFileWithWarnings = false,
            bool notUpdateTargets = false)
            : this(
                Path.GetFileName(projectFilePath),
                Path.GetDirectoryName(projectFilePath),
                dependencyCacheRoot,
                dependencyCacheSourcesRoot,
                useHash,
                addFileWithWarnings,
                notUpdateTargets
                )
        {
            SourceFiles = sourceFiles;
        }

        /// <summary>
        /// Values are always null, so the dictionary acts as a concurrent set of DependencyUnit
        /// keys. Save, TryGetRecords and TryLoad replace it with a new set.
        /// </summary>
        private ConcurrentDictionary<DependencyUnit, object> _records = new ConcurrentDictionary<DependencyUnit, object>();

        /// <summary>
        /// Builds a map from each dependency to its hash, which is empty unless useHash is set. If
        /// a record for the same translation unit exists (compared with ==), its dependencies and
        /// warning flag are overwritten in place. The new unit is then assigned, and whether it
        /// replaces a key or adds one depends on DependencyUnit's equality.
        /// </summary>
        public void AddDependenciesForFile(string normalizedSourceFilePath, IEnumerable<string> normalizedDependencies, bool hasWarnings = false)
        {
            // Dependency paths that are duplicates under DependencyUnit.comparer collapse into one
            // entry.
            var dependencies = new ConcurrentDictionary<string, string>(DependencyUnit.comparer);
            foreach(var dependency in normalizedDependencies)
            {
                dependencies[dependency] = MakeHash(dependency);
            }
            var records = _records
                ?.Where(x => x.Key.TranslationUnit == normalizedSourceFilePath)
                ?.FirstOrDefault();

            // With no match, FirstOrDefault yields a default pair whose Key is null, so this Key
            // check is what skips the update.
            if (records is not null && records.Value.Key is not null)
            {
                records.Value.Key.Dependencies = dependencies;
                records.Value.Key.ContainsWarnings = hasWarnings;
            }
            _records[new DependencyUnit(normalizedSourceFilePath, dependencies, hasWarnings)] = null;
        }

        /// <summary>
        /// Same test, with the list of matched dependencies discarded.
        /// </summary>
        public bool FileDependsOnAny(string sourceFilePath, params string[] dependencyCandidates)
        {
            return FileDependsOnAny(sourceFilePath, out _, dependencyCandidates);
        }

        /// <summary>
        /// Uses the first record whose translation unit equals the path exactly; First throws
        /// InvalidOperationException when there is none. HasRecordForFile can check beforehand, but
        /// it compares with DependencyUnit.comparer rather than ==.
        /// </summary>
        public bool FileDependsOnAny(string sourceFilePath, out List<string> dependencies, params string[] dependencyCandidates)
        {
            dependencies = new List<string>();
            return _records.First(dep => dep.Key.TranslationUnit == sourceFilePath).Key.DependsOnAny(out dependencies, dependencyCandidates);
        }

        /// <summary>
        /// Writes the records as indented JSON. When a sources root is set, _records is first
        /// replaced by copies whose paths under that root are relative and marked, with each
        /// dependency rehashed, so the records in memory stay in relative form after saving. Any
        /// exception goes to SaveError.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(_dependencyCacheDir);
                if (!string.IsNullOrWhiteSpace(_dependencyCacheSourcesRoot))
                {
                    var records = new ConcurrentDictionary<DependencyUnit, object>();
                    foreach (var record in _records)
                    {
                        var newTranslationUnitPath = record.Key.TranslationUnit;
                        // A path that is already marked is kept as it is; otherwise it is marked
                        // only when ConstructRelativePath succeeds, and stays absolute when that
                        // returns false.
                        if (!newTranslationUnitPath.StartsWith(RelativePathMarker)
                            && PathUtils.ConstructRelativePath(
                                _dependencyCacheSourcesRoot,
                                record.Key.TranslationUnit,
                                out var relativePath))
                        {
                            newTranslationUnitPath = RelativePathMarker + relativePath;
                        }
                        var newDependencies = new ConcurrentDictionary<string, string>(DependencyUnit.comparer);
                        foreach (var dependency in record.Key.Dependencies)
                        {
                            var newDependencyPath = dependency.Key;
                            if (!newDependencyPath.StartsWith(RelativePathMarker)
                                && PathUtils.ConstructRelativePath(
                                    _dependencyCacheSourcesRoot,
                                    dependency.Key, out var relativeDependencyPath))
                            {
                                newDependencyPath = RelativePathMarker + relativeDependencyPath;
                            }
                            // The hash needs a real path. For a key that was absolute, Replace
                            // does nothing, and Path.Combine returns the key unchanged because a
                            // rooted second argument wins. For a key that was already marked, the
                            // marker is stripped and the rest is joined to the root.
                            var rootedDependency = newDependencyPath;
                            if (newDependencyPath.StartsWith(RelativePathMarker))
                            {
                                rootedDependency = Path.Combine(_dependencyCacheSourcesRoot, dependency.Key.Replace(RelativePathMarker, string.Empty));
                            }
                            newDependencies[newDependencyPath] = MakeHash(rootedDependency);
                        }
                        records[new DependencyUnit(newTranslationUnitPath, newDependencies, record.Key.ContainsWarnings)] = null;
                    }
                    _records = records;
                }
                // With no records nothing is written, so an existing file stays as it was.
                if (_records.Any())
                {
                    File.WriteAllText(DependencyCacheFilePath, JsonConvert.SerializeObject(_records.ToArray(), Formatting.Indented, new DependencyUnitDictionaryConverter()));
                }
            }
            catch (Exception e)
            {
                OnSaveError(e.Message);
            }
        }

        /// <summary>
        /// Copies the records with every dependency rehashed from disk, keeping paths and warning
        /// flags. It fails without hashing if any path still carries the marker, since MakeHash
        /// would not find such files.
        /// </summary>
        private bool TryMakeHashForRecords(out ConcurrentDictionary<DependencyUnit, object> absoluteRecords)
        {
            absoluteRecords = new ConcurrentDictionary<DependencyUnit, object>();
            if (_records.Any(record => record.Key.TranslationUnit.StartsWith(RelativePathMarker) || record.Key.Dependencies.Any(dep => dep.Key.StartsWith(RelativePathMarker))))
            {
                return false;
            }
            foreach (var record in _records)
            {
                var newDependencies = new ConcurrentDictionary<string, string>(DependencyUnit.comparer);
                foreach (var dependency in record.Key.Dependencies)
                {
                    newDependencies[dependency.Key] = MakeHash(dependency.Key);
                }
                var newRecord = new DependencyUnit(record.Key.TranslationUnit, null, record.Key.ContainsWarnings);
                newRecord.Dependencies = newDependencies;
                absoluteRecords[newRecord] = null;
            }
            return true;
        }

        /// <summary>
        /// Reads the cache file into _records as a side effect, adding to what is there. A missing,
        /// blank or empty cache, or one with no marked paths, counts as Success. Marked paths need
        /// a sources root. At least one translation unit, joined to that root, must also exist on
        /// disk; a single match is enough.
        /// </summary>
        public ValidationResult ValidateFilePath()
        {
            if (!TryGetRecords())
            {
                return ValidationResult.Success;
            }

            if (!_records.Any(record => record.Key.TranslationUnit.StartsWith(DependencyCache.RelativePathMarker) || record.Key.Dependencies.Any(x => x.Key.StartsWith(DependencyCache.RelativePathMarker))))
            {
                return ValidationResult.Success;
            }

            if (string.IsNullOrWhiteSpace(_dependencyCacheSourcesRoot))
            {
                return ValidationResult.DepCacheSourceRootNotSpecified;
            }

            // E.g. root "/src/" and "|?|a.cpp" check "/src/a.cpp"; an unmarked absolute path is
            // checked as it is, because Path.Combine keeps a rooted second part.
            if (!_records.Any(record => File.Exists(Path.Combine(_dependencyCacheSourcesRoot, record.Key.TranslationUnit.Replace(DependencyCache.RelativePathMarker, string.Empty)))))
            {
                return ValidationResult.DepCacheSourceRootNotCorrect;
            }
            return ValidationResult.Success;
        }

        /// <summary>
        /// Checks the records already in memory without reading the file. The disk is checked only
        /// when no path is marked, and AbsFilesFromDepCacheNotFound is returned when none of the
        /// translation units exists. Records with any marked path pass without a check.
        /// </summary>
        public ValidationResult ValidateAbsoluteFilePath()
        {
            if (_records == null || _records.Any() == false)
            {
                return ValidationResult.Success;
            }
            if (!_records.Any(record => record.Key.TranslationUnit.StartsWith(DependencyCache.RelativePathMarker) || record.Key.Dependencies.Any(x => x.Key.StartsWith(DependencyCache.RelativePathMarker))))
            {
                if (!_records.Any(record => File.Exists(record.Key.TranslationUnit)))
                {
                    return ValidationResult.AbsFilesFromDepCacheNotFound;
                }
            }
            return ValidationResult.Success;
        }

        public class DependencyCacheEventArgs : EventArgs
        {
            public string Message;
            public DependencyCacheEventArgs(string message = "")
            {
                Message = message;
            }
        }

        public class RootPathUnresolvedEventArgs : DependencyCacheEventArgs
        {
            public RootPathUnresolvedEventArgs() : base("")
            {
            }
        }
        public class LoadErrorEventArgs : DependencyCacheEventArgs
        {
            public LoadErrorEventArgs(string message) : base(message)
            {
            }
        }
        public class SaveErrorEventArgs : DependencyCacheEventArgs
        {
            public SaveErrorEventArgs(string message) : base(message)
            {
            }
        }
        public class MakeHashErrorEventArgs : DependencyCacheEventArgs
        {
            public MakeHashErrorEventArgs(string message) : base(message)
            {
            }
        }
        public delegate void RootPathUnresolvedHandler(object sender, RootPathUnresolvedEventArgs e);
        /// <summary>
        /// The events are static, so a handler receives errors from every DependencyCache instance,
        /// with the instance passed as sender.
        /// </summary>
        public static event RootPathUnresolvedHandler RootPathUnresolved;
        public delegate void LoadErrorHandler(object sender, LoadErrorEventArgs e);
        public static event LoadErrorHandler LoadError;
        public delegate void SaveErrorHandler(object sender, DependencyCache.SaveErrorEventArgs e);
        public static event SaveErrorHandler SaveError;

        public delegate void MakeHashErrorHandler(object sender, MakeHashErrorEventArgs e);
        public static event MakeHashErrorHandler MakeHashError;

        private void OnRootPathUnresolved()
        {
            RootPathUnresolved?.Invoke(this, new RootPathUnresolvedEventArgs());
        }
        private void OnLoadError(string message)
        {
            LoadError?.Invoke(this, new LoadErrorEventArgs(message));
        }
        private void OnSaveError(string message)
        {
            SaveError?.Invoke(this, new SaveErrorEventArgs(message));
        }
        private void OnMakeHashError(string message)
        {
            MakeHashError?.Invoke(this, new MakeHashErrorEventArgs(message));
        }

        /// <summary>
        /// Adds the file's records to _records. It first tries an array of path-to-DependencyData
        /// pairs and ignores any failure. Only if that added nothing does it parse again with
        /// DependencyUnitDictionaryConverter, the format Save writes. Returns false for a missing
        /// or blank file, a failure of the second parse, or no records.
        /// </summary>
        private bool TryGetRecords()
        {
            if (!File.Exists(DependencyCacheFilePath))
            {
                return false;
            }
            // A read failure here is not caught in this method; TryLoad's catch reports it, while
            // ValidateFilePath lets it propagate.
            var dependencyCacheText = File.ReadAllText(DependencyCacheFilePath);
            if (string.IsNullOrWhiteSpace(dependencyCacheText))
            {
                return false;
            }

            try
            {
                var data = JsonConvert.DeserializeObject<KeyValuePair<string, DependencyData>[]>(dependencyCacheText);
                // A null result or duplicate paths make this constructor throw before the loop
                // adds anything, and the empty catch leaves the second parse to try.
                foreach (var record in new ConcurrentDictionary<string, DependencyData>(data))
                {
                    // Records read this way use the two-argument constructor, so no warning flag
                    // is passed.
                    DependencyUnit key = new DependencyUnit(record.Key, record.Value.Dependencies);
                    _records[key] = null;
                }
            }
            catch { }

            try
            {
                if (!_records.Any())
                {
                    _records = new ConcurrentDictionary<DependencyUnit, object>(JsonConvert.DeserializeObject<KeyValuePair<DependencyUnit, object>[]>(
                        dependencyCacheText,
                        new DependencyUnitDictionaryConverter()));
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                OnLoadError(ex.Message);
                return false;
            }

            if (!_records.Any())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the file and turns marked paths into paths under the sources root. Records are
        /// rebuilt into a new set, and translation units not in SourceFiles are dropped unless no
        /// list was given or notUpdateTargets is set. Stored hashes are kept as loaded, so
        /// TryGetModifiedFiles can compare them with fresh ones.
        /// </summary>
        public bool TryLoad()
        {
            try
            {
                if (!TryGetRecords())
                {
                    return false;
                }
                // Marked paths without a root are reported and the load fails, because they
                // cannot be joined to a root.
                if (string.IsNullOrWhiteSpace(_dependencyCacheSourcesRoot) &&
                    _records.Any(record => record.Key.TranslationUnit.StartsWith(RelativePathMarker) || record.Key.Dependencies.Any(dep => dep.Key.StartsWith(RelativePathMarker))))
                {
                    OnRootPathUnresolved();
                    return false;
                }
                var records = new ConcurrentDictionary<DependencyUnit, object>();
                foreach (var record in _records)
                {

                    var newTranslationUnitPath = record.Key.TranslationUnit;
                    if (newTranslationUnitPath.StartsWith(RelativePathMarker))
                    {
                        newTranslationUnitPath = Path.Combine(_dependencyCacheSourcesRoot, record.Key.TranslationUnit.Replace(RelativePathMarker, string.Empty));
                        // Only the translation-unit path is normalized; dependency paths below are
                        // combined but not normalized.
                        newTranslationUnitPath = PathUtils.NormalizePath(newTranslationUnitPath);
                    }

                    // Contains uses default string equality, so the path must match exactly; a
                    // path that differs only in case is dropped.
                    if (SourceFiles != null
                        && SourceFiles.Count > 0
                        && !SourceFiles.Contains(newTranslationUnitPath)
                        && !notUpdateTargets)
                    {
                        EVBENORLogger.LogInfo($"File {newTranslationUnitPath} is not found in the project, but is found in the dependency cache. It will be removed from the dependency cache.");
                        continue;
                    }

                    var newDependencies = new ConcurrentDictionary<string, string>(DependencyUnit.comparer);
                    foreach (var dependency in record.Key.Dependencies)
                    {
                        var newDependencyPath = dependency.Key;
                        if (newDependencyPath.StartsWith(RelativePathMarker))
                        {
                            newDependencyPath = Path.Combine(_dependencyCacheSourcesRoot, dependency.Key.Replace(RelativePathMarker, string.Empty));
                        }

                        newDependencies[newDependencyPath] = dependency.Value;
                    }
                    // The keys are changed in place, and the old set is replaced right after, so
                    // lookups happen only in the new set.
                    record.Key.Dependencies = newDependencies;
                    record.Key.TranslationUnit = newTranslationUnitPath;
                    records[record.Key] = null;
                }
                _records = records;
                return true;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                OnLoadError(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads the cache, then compares each dependency's stored hash with a fresh hash of the
        /// file on disk. A dependency is reported when its path and hash pair is not among the
        /// stored pairs: e.g. "a.h" stored as "x1" that now hashes to "y2" is added. Returns false
        /// when loading or rehashing fails.
        /// </summary>
        public bool TryGetModifiedFiles(out ConcurrentBag<string> modifiedFiles, out ConcurrentBag<string> filesWithWarnings)
        {
            modifiedFiles = new ConcurrentBag<string>();
            filesWithWarnings = new ConcurrentBag<string>();
            if (!TryLoad())
            {
                return false;
            }
            // A dependency shared by several units is taken once, keeping the first value seen for
            // each path under DependencyUnit.comparer.
            var dependencies = _records
                .SelectMany(dep => dep.Key.Dependencies)
                .DistinctBy(x => x.Key, DependencyUnit.comparer)
                .ToDictionary(x => x.Key, x => x.Value, DependencyUnit.comparer);
            if (!TryMakeHashForRecords(out ConcurrentDictionary<DependencyUnit, object> absoluteRecords))
            {
                return false;
            }

            // Except compares whole key-value pairs, and both maps hold the same paths, so only a
            // differing hash makes a pair count.
            absoluteRecords
                .SelectMany(dep => dep.Key.Dependencies)
                .DistinctBy(x => x.Key, DependencyUnit.comparer)
                .ToDictionary(x => x.Key, x => x.Value, DependencyUnit.comparer)
                .Except(dependencies)
                .Select(x => x.Key)
                .AsParallel()
                .ForAll(
                    modifiedFiles.Add
                );
            if (addFileWithWarnings)
            {
                _records
                    .Where(x => x.Key.ContainsWarnings)
                    .Select(x => x.Key.TranslationUnit)
                    .AsParallel()
                    .ForAll(filesWithWarnings.Add);
            }
            // The bags are rebuilt to drop duplicates under DependencyUnit.comparer.
            modifiedFiles = new ConcurrentBag<string>(modifiedFiles.Distinct(DependencyUnit.comparer));
            filesWithWarnings = new ConcurrentBag<string>(filesWithWarnings.Distinct(DependencyUnit.comparer));
            return true;
        }

        /// <summary>
        /// Compares with DependencyUnit.comparer, unlike the exact == used by FileDependsOnAny.
        /// </summary>
        public bool HasRecordForFile(string dependency)
        {
            return
                _records
                    .Select(dep => dep.Key.TranslationUnit)
                    .Contains(dependency, DependencyUnit.comparer);
        }

        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters. It returns an empty string
        /// when hashing is off, the file is missing, or reading fails, which is reported through
        /// MakeHashError; empty strings always compare equal to each other.
        /// </summary>
        private string MakeHash(string filePaths)
        {
            if (!useHash || !File.Exists(filePaths))
            {
                return String.Empty;
            }

            string hashRecord = string.Empty;

            try
            {
                using (var sha256 = SHA256.Create())
                {
                    using (var fileStream = File.OpenRead(filePaths))
                    {
                        fileStream.Position = 0;

                        var hash = sha256.ComputeHash(fileStream);
                        // BitConverter gives "AB-CD-…"; dropping the dashes and lowercasing gives
                        // "abcd…".
                        hashRecord = BitConverter.ToString(hash).Replace("-", "").ToLower();
                    }

                }
            }
            catch (Exception ex)
            {
                OnMakeHashError(ex.Message);
            }

            return hashRecord;
        }
    }
}

/*
 * Parses .NET SDK version text into a three-part number and a pre-release label, and compares
 * versions by value. Create splits the text at its first hyphen, parses the numbers with
 * Version.TryParse and keeps only major, minor and build.
 */
using System;

namespace BelraVex.ObmeRix.Analyzer;

/// <summary>
/// A .NET SDK or pack version such as "10.0.12" or "9.0.0-rc.2.24473.5". Versions are equal when
/// their numbers and pre-release labels are equal. A text that does not parse gives Default.
/// </summary>
public sealed class NETCoreSDKVersion : IEquatable<NETCoreSDKVersion>
{
    public static NETCoreSDKVersion Default { get; } = new NETCoreSDKVersion(new Version(0, 0, 0), string.Empty);

    public int Major => Version.Major;
    public int Minor => Version.Minor;
    public int Patch => Version.Build;
    public Version Version { get; }
    public string PreRelease { get; }

    private NETCoreSDKVersion(Version version, string preRelease)
    {
        Version = version;
        PreRelease = preRelease;
    }

    public static NETCoreSDKVersion Create(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return Default;

        version = version.Trim();
        // Only the first hyphen splits: "9.0.0-rc.2.24473.5" gives the numbers "9.0.0" and the
        // label "rc.2.24473.5".
        int labelStart = version.IndexOf('-');
        string numbers = labelStart < 0 ? version : version.Substring(0, labelStart);
        string label = labelStart < 0 ? string.Empty : version.Substring(labelStart + 1);

        // Version.TryParse needs at least two parts, so "10" or "abc" gives Default.
        if (!Version.TryParse(numbers, out Version parsed))
            return Default;

        return new NETCoreSDKVersion(new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0)), label);
    }

    public bool Equals(NETCoreSDKVersion other) =>
        other is not null && Version.Equals(other.Version) && string.Equals(PreRelease, other.PreRelease, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object obj) => Equals(obj as NETCoreSDKVersion);

    /// <summary>
    /// Lowercasing the label keeps equal versions at one hash, since Equals ignores the label's
    /// case.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Version, PreRelease.ToLowerInvariant());

    public static bool operator ==(NETCoreSDKVersion left, NETCoreSDKVersion right) =>
        left is null ? right is null : left.Equals(right);

    public static bool operator !=(NETCoreSDKVersion left, NETCoreSDKVersion right) => !(left == right);

    public override string ToString() => PreRelease.Length == 0 ? Version.ToString() : $"{Version}-{PreRelease}";
}

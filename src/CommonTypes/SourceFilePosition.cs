/*
 * Represents one line in one source file with value equality: two positions are equal when their
 * line numbers match and their paths match under the OS-dependent path comparison, and the hash
 * code uses that same comparison so both agree.
 */
using System;
using System.IO;

namespace BelraVex.ObmeRix.CommonTypes
{
	public sealed class SourceFilePosition
	{
		public string FilePath { get; }
		public int LineNumber { get; }

		public bool HasIncorrectMappedLineNumber { get; }

		public SourceFilePosition(string filePath, int lineNumber)
		{
			this.FilePath = filePath;
			this.LineNumber = lineNumber;
			// Any negative line number, such as -1, marks the position as having an incorrectly
			// mapped line.
			this.HasIncorrectMappedLineNumber = lineNumber <= -1;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}

			SourceFilePosition other = obj as SourceFilePosition;
			if (other == null)
			{
				return false;
			}

			return this.LineNumber == other.LineNumber && string.Equals(
				this.FilePath, other.FilePath, EnvironmentUtils.OSDependentPathComparisonOption);
		}

		public override int GetHashCode()
		{
			return StringComparer.FromComparison(EnvironmentUtils.OSDependentPathComparisonOption).GetHashCode(this.FilePath)
				^ this.LineNumber.GetHashCode();
		}

		public override string ToString()
		{
			const string macros = "|?|";
			// Each "|?|" marker is removed first, so a valid path shows only its file name, as in
			// "a.cs(12)", and anything else is printed whole.
			string overrideFilePath = this.FilePath.Replace(macros, string.Empty);

			return $"{(PathUtils.IsPathValid(overrideFilePath) ? Path.GetFileName(overrideFilePath) : overrideFilePath)}({LineNumber})";
		}

		/// <summary>
		/// Two null references compare equal, and a single null never equals a non-null position.
		/// </summary>
		public static bool operator ==(SourceFilePosition a, SourceFilePosition b)
		{
			return object.ReferenceEquals(a, b)
				|| (a is not null && b is not null && a.Equals(b));
		}

		public static bool operator !=(SourceFilePosition a, SourceFilePosition b)
		{
			return !(a == b);
		}
	}
}

using System;

namespace BelraVex.ObmeRix.Suppression
{
	/// <summary>
	/// The type and default of a suppress-file column (ProjectDataColumnNames); an optional
	/// column may be missing from a file that is read.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class ProjectMetaDataAttribute : Attribute
	{
		public Type DataColumnType { get; set; }
		public object DefaultValue { get; set; }
		public bool OptionalColumn { get; set; }
	}
}

/*
 * Bit flags for where an analyzed value comes from, so several kinds can be combined and tested
 * together with bitwise masks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
	[Flags]
	public enum ValueKind
	{
		None = 0,
		Unknown = 1,
		Error = 2,
		This = 4,
		Local = 8,
		Global = Field | Parameter | FunctionReturnValue | FieldMember | ParameterMember | FunctionReturnValueMember,
		Field = 16,
		Parameter = 32,
		FunctionReturnValue = 64,
		/// <summary>
		/// Field belongs to both Member and Global.
		/// </summary>
		Member = Field | LocalMember | FieldMember | ParameterMember | FunctionReturnValueMember,
		LocalMember = 128,
		FieldMember = 256,
		ParameterMember = 512,
		FunctionReturnValueMember = 1024,
	}
}

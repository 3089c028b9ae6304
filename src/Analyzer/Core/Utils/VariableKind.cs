using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
    /// <summary>
    /// Kinds of variable. Global and Member are masks made of several bits, not single bits.
    /// </summary>
    [Flags]
    public enum VariableKind
    {
        None = 0,
        Unknown = 0x1,
        Error = 0x2,
        This    = 0x4,
        Local = 0x8, // localvariable
        /// <summary>
        /// 0x770 = Field 0x10 | Parameter 0x20 | FunctionReturnValue 0x40 | FieldMember 0x100 |
        /// ParameterMember 0x200 | FunctionReturnValueMember 0x400.
        /// </summary>
        Global = 0x770, // class.name or global.class.name, or fully-qualified name
        Field = 0x10,
        Parameter = 0x20,
        FunctionReturnValue = 0x40,

        /// <summary>
        /// 0x790 = Field 0x10 | LocalMember 0x80 | FieldMember 0x100 | ParameterMember 0x200 |
        /// FunctionReturnValueMember 0x400.
        /// </summary>
        Member = 0x790, // instance.name
        LocalMember = 0x80, //instance =localvariable, member = name
        FieldMember = 0x100, //instance = field, member = name
        ParameterMember = 0x200, // instance = function parameter, member = name
        FunctionReturnValueMember = 0x400, // instance = function return value, member = name
        ThisMember = 0x800 // instance = this, member = name

    }
}

/*
 * Declares an exception that carries a caller-chosen enum value as its exit code alongside the
 * message.
 */
using System;

namespace BelraVex.ObmeRix.Analyzer
{
    #region [Exceptions]

    [Serializable]
    internal class CommandlineArgumentException<TRunState> : Exception where TRunState : struct, Enum, IConvertible
    {
        public TRunState ExitCode { get; }
        public CommandlineArgumentException(string message, TRunState exitCodes) : base(message)
        {
            ExitCode = exitCodes;
        }
    }

    #endregion
}

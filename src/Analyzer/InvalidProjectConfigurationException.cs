/*
 * Declares an exception carrying only a message, with no extra state.
 */
using System;

namespace BelraVex.ObmeRix.Analyzer
{
    public class InvalidProjectConfigurationException : Exception
    {
        public InvalidProjectConfigurationException(string message) : base(message)
        {
        }
    }
}

/*
 * Immutable value bundling three message strings, which the constructor assigns once and read-only
 * properties expose.
 */
namespace BelraVex.ObmeRix.Rules.Base
{
    internal readonly struct MessageInfo
    {
        public string Message { get; }
        public string VerboseMessage { get; }
        public string VerboseMessageFormat { get; }

        /// <summary>
        /// Values are stored exactly as passed, with no null checks or formatting applied here.
        /// </summary>
        public MessageInfo(string message, string verboseMessage, string verboseMessageFormat)
        {
            Message = message;
            VerboseMessage = verboseMessage;
            VerboseMessageFormat = verboseMessageFormat;
        }
    }
}

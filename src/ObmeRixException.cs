using System;

namespace BelraVex.ObmeRix
{
    /// <summary>
    /// An error of the analyser's own making (a state or input it cannot go on with).
    /// </summary>
    [Serializable]
    public class ObmeRixException : Exception
    {
        public ObmeRixException(string message) : base(message)
        {
        }
    }
}

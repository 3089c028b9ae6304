/*
 * Declares three serializable exception types, each taking only a message and passing it to
 * Exception.
 */
using System;

namespace BelraVex.ObmeRix.CommonTypes
{
    [Serializable]
    public class ObmeRixInstallDirectoryNotFoundException : Exception
    {
        public ObmeRixInstallDirectoryNotFoundException(string message) : base(message)
        {
        }
    }

    [Serializable]
    public class ObmeRixCsNotFoundException : Exception
    {
        public ObmeRixCsNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// This type carries no data beyond the message, so catch blocks tell it apart from the other
    /// two only by its type.
    /// </summary>
    [Serializable]
    public class EVBENOR_VERSIONIsLessThanMinimumSupportedVersionException : Exception
    {
        public EVBENOR_VERSIONIsLessThanMinimumSupportedVersionException(string message) : base(message)
        {
        }
    }
}

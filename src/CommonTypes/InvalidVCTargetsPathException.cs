using System;

namespace BelraVex.ObmeRix.CommonTypes;

/// <summary>
/// Thrown when a project is evaluated with a VCTargetsPath that does not hold the C++ build targets.
/// </summary>
public class InvalidVCTargetsPathException : Exception
{
    public InvalidVCTargetsPathException()
    {
    }
}

/*
 * Plain mutable struct holding a project path and four strings for precompiled-header settings.
 * All five strings are null by default.
 */
namespace BelraVex.ObmeRix.CommonTypes;

public struct PCHInfo {
    public string projectPath;
    public string pchCpp;
    public string pchUsage;
    public string pchHeader;
    public string pchOutput;
}

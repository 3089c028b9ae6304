/*
 * Project kinds for evaluation: vcxproj, csproj, and Unsupported for anything else. Vcxproj is 0,
 * so it is the default value.
 */
namespace BelraVex.ObmeRix.CommonTypes;

public enum EvaluationProjectType {
    Vcxproj,
    Csproj,
    Unsupported
}

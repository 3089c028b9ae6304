/*
 * String constants naming C and C++ language standards, for use as the value of a standard
 * setting.
 */
namespace BelraVex.ObmeRix;

internal static class LanguageStandardsParamCfg
{
    public const string STD_C_90 = "c90";
    public const string STD_C_99 = "c99";
    public const string STD_C_11 = "c11";
    public const string STD_C_17 = "c17";
    public const string STD_C_23 = "c23";

    /// <summary>
    /// The C++ values carry a c++ prefix, so c11 and c++11 name different standards.
    /// </summary>
    public const string STD_CPP_98 = "c++98";
    public const string STD_CPP_03 = "c++03";
    public const string STD_CPP_11 = "c++11";
    public const string STD_CPP_14 = "c++14";
    public const string STD_CPP_17 = "c++17";
    public const string STD_CPP_20 = "c++20";
    public const string STD_CPP_23 = "c++23";
    public const string STD_CPP_26 = "c++26";
}

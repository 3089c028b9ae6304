/*
 * Maps a diagnostic code such as "V3001" to an analyzer category and, through an out parameter, a
 * source language. The code is checked against inclusive numeric ranges in order. Codes below 100
 * and the literal "External" are handled separately, and anything else yields Unknown. The integer
 * overloads format the number as a string and take the same string path, so both kinds of input
 * give the same result.
 */
using System.Diagnostics.CodeAnalysis;
using EvbenorReportsLibrary.AnalyzerReport.Enums;


namespace BelraVex.ObmeRix.CommonTypes
{
  public static class AnalyzerTypeUtils
  {
    /// <summary>
    /// Each Begin/End pair is an inclusive range, and no two ranges overlap, so the order of the
    /// checks below does not change results. Codes in gaps, such as 4200–4999 or anything above
    /// 6499, end up Unknown with language Unknown.
    /// </summary>
    public const int Viva64_CCpp_ErrorCode_Begin = 100;
    public const int Viva64_CCpp_ErrorCode_End = 499;
    public const int General_CCpp_Low_ErrorCode_Begin = 500;
    public const int General_CCpp_Low_ErrorCode_End = 799;
    public const int Optimization_CCpp_ErrorCode_Begin = 800;
    public const int Optimization_CCpp_ErrorCode_End = 999;
    public const int General_CCpp_High_ErrorCode_Begin = 1000;
    public const int General_CCpp_High_ErrorCode_End = 1999;
    public const int CustomerSpecific_CCpp_ErrorCode_Begin = 2000;
    public const int CustomerSpecific_CCpp_ErrorCode_End = 2499;
    public const int MISRA_CCpp_ErrorCode_Begin = 2500;
    public const int MISRA_CCpp_ErrorCode_End = 2999;
    public const int General_Cs_ErrorCode_Begin = 3000;
    public const int General_Cs_ErrorCode_End = 3499;
    public const int AUTOSAR_CCpp_ErrorCode_Begin = 3500;
    public const int AUTOSAR_CCpp_ErrorCode_End = 3999;
    public const int Optimization_Cs_ErrorCode_Begin = 4000;
    public const int Optimization_Cs_ErrorCode_End = 4199;
    public const int OWASP_CCpp_ErrorCode_Begin = 5000;
    public const int OWASP_CCpp_ErrorCode_End = 5299;
    public const int OWASP_Java_ErrorCode_Begin = 5300;
    public const int OWASP_Java_ErrorCode_End = 5599;
    public const int OWASP_Cs_ErrorCode_Begin = 5600;
    public const int OWASP_Cs_ErrorCode_End = 5999;
    public const int General_Java_ErrorCode_Begin = 6000;
    public const int General_Java_ErrorCode_End = 6499;

    /// <summary>
    /// The out language is assigned on every path and stays Unknown only when no rule matches; a
    /// null vivaCode throws from TrimStart.
    /// </summary>
    public static AnalyzerType GetAnalyzerType(
      string vivaCode,
      out AnalyzerLanguage language
    ) {
      language = AnalyzerLanguage.Unknown;

      // Removes every leading 'V', so both "V501" and "VV501" become "501"; a code without the
      // prefix passes through unchanged.
      string codeString = vivaCode.TrimStart(new char[] { 'V' });

      int code = -1;
      if (!int.TryParse(codeString, out code))
      {
        // A non-numeric remainder is recognized only when it is exactly "External"; any other text
        // falls through to Unknown with language Unknown.
        if (codeString == "External")
        {
          language = AnalyzerLanguage.AnyEVBENORLanguage;
          return AnalyzerType.General;
        }
      }
      else
      {
        if (code >= Viva64_CCpp_ErrorCode_Begin && code <= Viva64_CCpp_ErrorCode_End)
        {
          language = AnalyzerLanguage.CCpp;
          return AnalyzerType.Viva64;
        }
        if (code >= General_CCpp_Low_ErrorCode_Begin && code <= General_CCpp_Low_ErrorCode_End)
        {
          language = AnalyzerLanguage.CCpp;
          return AnalyzerType.General;
        }
        if (code >= Optimization_CCpp_ErrorCode_Begin && code <= Optimization_CCpp_ErrorCode_End)
        {
          language = AnalyzerLanguage.CCpp;
          return AnalyzerType.Optimization;
        }
        if (code >= General_CCpp_High_ErrorCode_Begin && code <= General_CCpp_High_ErrorCode_End)
        {
          language = AnalyzerLanguage.CCpp;
          return AnalyzerType.General;
        }
        if (code >= CustomerSpecific_CCpp_ErrorCode_Begin && code <= CustomerSpecific_CCpp_ErrorCode_End)
        {
          language = AnalyzerLanguage.CCpp;
          return AnalyzerType.CustomerSpecific;
        }
        if (code >= MISRA_CCpp_ErrorCode_Begin && code <= MISRA_CCpp_ErrorCode_End)
        {
          language = AnalyzerLanguage.CCpp;
          return AnalyzerType.MISRA;
        }
        if (code >= General_Cs_ErrorCode_Begin && code <= General_Cs_ErrorCode_End)
        {
          language = AnalyzerLanguage.Cs;
          return AnalyzerType.General;
        }
        if (code >= AUTOSAR_CCpp_ErrorCode_Begin && code <= AUTOSAR_CCpp_ErrorCode_End)
        {
          language = AnalyzerLanguage.CCpp;
          return AnalyzerType.AUTOSAR;
        }
        if (code >= Optimization_Cs_ErrorCode_Begin && code <= Optimization_Cs_ErrorCode_End)
        {
          language = AnalyzerLanguage.Cs;
          return AnalyzerType.Optimization;
        }
        if (code >= OWASP_CCpp_ErrorCode_Begin && code <= OWASP_CCpp_ErrorCode_End)
        {
          language = AnalyzerLanguage.CCpp;
          return AnalyzerType.OWASP;
        }
        if (code >= OWASP_Java_ErrorCode_Begin && code <= OWASP_Java_ErrorCode_End)
        {
          language = AnalyzerLanguage.Java;
          return AnalyzerType.OWASP;
        }
        if (code >= OWASP_Cs_ErrorCode_Begin && code <= OWASP_Cs_ErrorCode_End)
        {
          language = AnalyzerLanguage.Cs;
          return AnalyzerType.OWASP;
        }
        if (code >= General_Java_ErrorCode_Begin && code <= General_Java_ErrorCode_End)
        {
          language = AnalyzerLanguage.Java;
          return AnalyzerType.General;
        }
        // Codes below 100 are handled only after the main ranges. 9 is tested before the 1–50
        // range, so it gets AnyEVBENORLanguage rather than CCpp.
        if (code == 9)
        {
          language = AnalyzerLanguage.AnyEVBENORLanguage;
          return AnalyzerType.Unknown;
        }
        if (code >= 1 && code <= 50)
        {
          language = AnalyzerLanguage.CCpp;
          // Example: "V4" gives CCpp and Viva64, while "V7" gives CCpp and Unknown.
          return code == 4 ? AnalyzerType.Viva64 : AnalyzerType.Unknown;
        }
        if (code == 51 || code == 52)
        {
          language = AnalyzerLanguage.Cs;
          return AnalyzerType.Unknown;
        }
        if (code >= 61 && code <= 63)
        {
          language = AnalyzerLanguage.Java;
          return AnalyzerType.Unknown;
        }
        // Catches the remaining 0–99 values, for example 0, 55 or 99. Negative input such as "-5"
        // parses but skips this and every other check, returning Unknown with language Unknown.
        if (code >= 0 && code < Viva64_CCpp_ErrorCode_Begin)
        {
          language = AnalyzerLanguage.AnyEVBENORLanguage;
          return AnalyzerType.Unknown;
        }
      }
      return AnalyzerType.Unknown;
    }

    /// <summary>
    /// Overload for callers that need only the category; the language result is discarded.
    /// </summary>
    public static AnalyzerType GetAnalyzerType(string vivaCode) {
      AnalyzerLanguage Lang;
      return GetAnalyzerType(vivaCode, out Lang);
    }

    /// <summary>
    /// Example: 3001 becomes "3001", parses back to 3001 and yields General with language Cs.
    /// </summary>
    public static AnalyzerType GetAnalyzerType(int code, out AnalyzerLanguage language) {
      return GetAnalyzerType(code.ToString(), out language);
    }

    public static AnalyzerType GetAnalyzerType(int code) {
      AnalyzerLanguage Lang;
      return GetAnalyzerType(code.ToString(), out Lang);
    }
  }
}

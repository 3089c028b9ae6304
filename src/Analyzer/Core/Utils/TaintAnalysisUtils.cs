/*
 * Turns the validation flags of a method argument annotation into one combined sanitization mask
 * and applies it to the taint information of the argument's reference variables. The return value
 * reports whether any sanitizing happened. This lets callers tell an annotated argument that
 * validates nothing from one that validates something.
 */
using System;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

public static class TaintAnalysisUtils
{
    /// <summary>
    /// This function try to mark refVariable as sanitized if argument on this place
    /// </summary>
    public static bool SanitizeArgumentIfNecessary(CSharpMethodArgumentAnnotation argumentAnnotation, IEnumerable<ReferenceVariable> argRefVariables)
    {
        // A null annotation or an empty variable sequence returns false without touching anything.
        // argRefVariables is enumerated here and again in the loop below, so a lazy sequence is
        // evaluated twice.
        if (argumentAnnotation != null && argRefVariables.Any())
        {
            // Each set flag adds its bit on its own: an annotation with SQLITaintValidation and
            // PathTraversalValidation both true yields SQLI | PathTraversal, and the order of
            // these checks does not change the result.
            var sanitizationsType = SanitizationType.None;

            if (argumentAnnotation.SQLITaintValidation)
            {
                sanitizationsType |= SanitizationType.SQLI;
            }

            if (argumentAnnotation.XSSITaintValidation)
            {
                sanitizationsType |= SanitizationType.XSS;
            }

            if (argumentAnnotation.PathTraversalValidation)
            {
                sanitizationsType |= SanitizationType.PathTraversal;
            }

            if (argumentAnnotation.SSRFValidation)
            {
                sanitizationsType |= SanitizationType.SSRF;
            }
                
            if (argumentAnnotation.LDAPTaintValidation)
            {
                sanitizationsType |= SanitizationType.LDAPI;
            }
            
            if (argumentAnnotation.OpenRedirectValidation)
            {
                sanitizationsType |= SanitizationType.OpenRedirect;
            }
                
            if (argumentAnnotation.ConfigurationAttackValidation)
            {
                sanitizationsType |= SanitizationType.ConfigurationAttack;
            }
            
            if (argumentAnnotation.UnspecifiedValidation)
            {
                sanitizationsType |= SanitizationType.Unspecified;
            }

            if (argumentAnnotation.InsecureDeserializationValidation)
            {
                sanitizationsType |= SanitizationType.InsecureDeserialization;
            }

            if (argumentAnnotation.CommandInjectionValidation)
            {
                sanitizationsType |= SanitizationType.CommandInjection;
            }

            if (argumentAnnotation.LogInjectionValidation)
            {
                sanitizationsType |= SanitizationType.LogInjection;
            }

            if (argumentAnnotation.XPathInjectionValidation)
            {
                sanitizationsType |= SanitizationType.XPathInjection;
            }

            if (argumentAnnotation.NoSQLInjectionValidation)
            {
                sanitizationsType |= SanitizationType.NoSQLInjection;
            }

            if (argumentAnnotation.ReDosValidation)
            {
                sanitizationsType |= SanitizationType.ReDos;
            }

            if (argumentAnnotation.ZipSlipValidation)
            {
                sanitizationsType |= SanitizationType.ZipSlip;
            }

            // An annotation with none of these flags set leaves the variables unchanged and falls
            // through to return false.
            if (sanitizationsType != SanitizationType.None)
            {
                foreach (var refVariable in argRefVariables)
                {
                    // Every variable receives the same combined mask in one call, rather than one
                    // call per sanitization kind.
                    refVariable.Value.SanitizeTaintInfo(sanitizationsType);
                }
                
                return true;
            }
        }

        return false;
    }
}

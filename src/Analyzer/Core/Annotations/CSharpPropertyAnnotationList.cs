/*
 * Holds the built-in table of property annotations and finds the one that applies to a Roslyn
 * property symbol. The static constructor fills the shared Properties list once through
 * Initialize. Each Add call there wraps flags, optional owner namespace, class and property names,
 * an optional type annotation and optional lower and upper bounds into a CSharpPropertyAnnotation
 * and appends it. Find walks the whole list in insertion order and keeps only entries that pass
 * the project, owner and property checks. It returns the one the fullness comparer ranks highest,
 * so the order of Add calls can decide between equally ranked matches.
 */
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations;

internal static class CSharpPropertyAnnotationList
{
    /// <summary>
    /// The property is getter-only, so the list reference cannot be replaced, but the list itself
    /// is mutable and entries appended to it later are seen by Find.
    /// </summary>
    public static List<CSharpPropertyAnnotation> Properties { get; }

    /// <summary>
    /// Runs once, before the class is first used. The list must exist before Initialize runs,
    /// because every Add appends to Properties; swapping these two lines would throw
    /// NullReferenceException on the first Add.
    /// </summary>
    static CSharpPropertyAnnotationList()
    {
        Properties = [];
        Initialize();
    }

    /// <summary>
    /// The most specific annotation that matches the property (by the number of names it sets; the
    /// first of equally specific ones). A user annotation loaded for another project is skipped.
    /// </summary>
    public static CSharpPropertyAnnotation? Find(SemanticModelAdapter model, IPropertySymbol? propertySymbol)
    {
        // A null symbol short-circuits to null before the table is scanned.
        if (propertySymbol is null)
            return null;

        CSharpPropertyAnnotation? result = null;
        foreach (var annotation in Properties)
        {
            // The three checks short-circuit in order: an entry for another project is dropped
            // before its owner and property are compared, and an entry counts only when all three
            // pass.
            if (!CSharpMethodAnnotationList.IsForCurrentProject(model, annotation) ||
                !annotation.EqualsOwnerProperty(model, propertySymbol) ||
                !annotation.EqualsAnnotationProperty(model, propertySymbol))
                continue;

            // Using > rather than >= is what keeps the earlier of two entries the comparer ranks
            // equal; with >= the last such entry would win instead.
            if (result is null || CSharpPropertyAnnotation.InfoFullnessComparer.Compare(annotation, result) > 0)
                result = annotation;
        }

        // Null when no entry passed all three checks, which includes the case of an empty list.
        return result;
    }

    /// <summary>
    /// Plain entry with no type annotation and no bounds; any name left out stays null in the
    /// annotation.
    /// </summary>
    private static void Add(
        PropertyFlags propertyFlags,
        string? ownerNamespaceName = null,
        string? ownerClassName = null,
        string? propertyName = null
        )
    {
        var annotation = new CSharpPropertyAnnotation(
            typeProperty: null,
            propertyFlags,
            ownerNamespaceName,
            ownerClassName,
            propertyName,
            minValue: null,
            maxValue: null);

        Properties.Add(annotation);
    }

    /// <summary>
    /// Entry with a lower bound only, stored as a tuple of the value and its precision flag, with
    /// maxValue null. A call such as Add(PropertyFlags.None, 0, "System", "String", "Length") binds
    /// here because the int literal 0 converts to long but not to the string owner namespace of the
    /// plain overload.
    /// </summary>
    private static void Add(
        PropertyFlags propertyFlags,
        long minValue,
        string? ownerNamespaceName = null,
        string? ownerClassName = null,
        string? propertyName = null,
        bool minValuePrecision = false
        )
    {
        var annotation = new CSharpPropertyAnnotation(
            typeProperty: null,
            propertyFlags,
            ownerNamespaceName,
            ownerClassName,
            propertyName,
            new Tuple<long, bool>(minValue, minValuePrecision),
            maxValue: null);

        Properties.Add(annotation);
    }

    /// <summary>
    /// Same as the lower-bound overload but with a type annotation in front; passing null for
    /// typeProperty gives the same annotation as that overload.
    /// </summary>
    private static void Add(
        CSharpPropertyTypeAnnotation? typeProperty,
        PropertyFlags propertyFlags,
        long minValue,
        string? ownerNamespaceName = null,
        string? ownerClassName = null,
        string? propertyName = null,
        bool minValuePrecision = false
        )
    {
        var annotation = new CSharpPropertyAnnotation(
            typeProperty,
            propertyFlags,
            ownerNamespaceName,
            ownerClassName,
            propertyName,
            new Tuple<long, bool>(minValue, minValuePrecision),
            maxValue: null);

        Properties.Add(annotation);
    }

    /// <summary>
    /// Entry with both bounds, each its own (value, precision) tuple. Add(PropertyFlags.None, -59,
    /// 59, "System", "TimeSpan", "Seconds") binds here because 59 cannot convert to the string
    /// owner namespace expected by the lower-bound-only overload.
    /// </summary>
    private static void Add(
        PropertyFlags propertyFlags,
        long minValue,
        long maxValue,
        string? ownerNamespaceName = null,
        string? ownerClassName = null,
        string? propertyName = null,
        bool minValuePrecision = false,
        bool maxValuePrecision = false
        )
    {
        var annotation = new CSharpPropertyAnnotation(
            typeProperty: null,
            propertyFlags,
            ownerNamespaceName,
            ownerClassName,
            propertyName,
            new Tuple<long, bool>(minValue, minValuePrecision),
            new Tuple<long, bool>(maxValue, maxValuePrecision));

        Properties.Add(annotation);
    }

    /// <summary>
    /// Both bounds plus a type annotation; both precision flags default to false when omitted.
    /// </summary>
    private static void Add(
        CSharpPropertyTypeAnnotation? typeProperty,
        PropertyFlags propertyFlags,
        long minValue,
        long maxValue,
        string? ownerNamespaceName = null,
        string? ownerClassName = null,
        string? propertyName = null,
        bool minValuePrecision = false,
        bool maxValuePrecision = false
        )
    {
        var annotation = new CSharpPropertyAnnotation(
            typeProperty,
            propertyFlags,
            ownerNamespaceName,
            ownerClassName,
            propertyName,
            new Tuple<long, bool>(minValue, minValuePrecision),
            new Tuple<long, bool>(maxValue, maxValuePrecision));

        Properties.Add(annotation);
    }

    /// <summary>
    /// Type annotation without bounds. Calls of the form Add(AddPropertyType(...), flags) bind here
    /// with all three names null, so the entry is described only by its flags and its type
    /// annotation.
    /// </summary>
    private static void Add(
        CSharpPropertyTypeAnnotation? typeProperty,
        PropertyFlags propertyFlags,
        string? ownerNamespaceName = null,
        string? ownerClassName = null,
        string? propertyName = null
        )
    {
        var annotation = new CSharpPropertyAnnotation(
            typeProperty,
            propertyFlags,
            ownerNamespaceName,
            ownerClassName,
            propertyName,
            minValue: null,
            maxValue: null);

        Properties.Add(annotation);
    }

    /// <summary>
    /// Builds a type annotation with null namespace and class; despite the nullable return type,
    /// each AddPropertyType overload always returns a new instance.
    /// </summary>
    private static CSharpPropertyTypeAnnotation? AddPropertyType(PropertyTypeFlags annotation) =>
         new(annotation, namespaceName: null, className: null);

    /// <summary>
    /// Takes the names from a System.Type. For a generic type, Name carries the arity suffix
    /// (List&lt;int&gt; gives List`1), and Namespace can be null for a type outside any namespace.
    /// </summary>
    private static CSharpPropertyTypeAnnotation? AddPropertyType(PropertyTypeFlags annotation, System.Type type) =>
         new(annotation, type.Namespace, type.Name);

    /// <summary>
    /// Takes the names as strings. className is non-nullable here, unlike namespaceName and the
    /// names in the Add overloads.
    /// </summary>
    private static CSharpPropertyTypeAnnotation? AddPropertyType(
        PropertyTypeFlags annotation,
        string? namespaceName,
        string className
        ) =>
        new(annotation, namespaceName, className);

    /// <summary>
    /// Entries are appended in this order, and Find scans them in the same order. Each row gives
    /// the flags, then the owner namespace, owner class and property name; a row that stops early,
    /// such as ("System", "Lazy") or ("System.Threading"), leaves the remaining names null.
    /// Indexers are named "this[]", which is the name Roslyn gives indexer property symbols.
    /// </summary>
    private static void Initialize()
    {
        // Lower bound 0 with no upper bound, since a string's Length cannot be negative; the
        // precision flag stays false.
        Add(PropertyFlags.None, 0, "System", "String", "Length");
        // Both the generic and the non-generic IEnumerator are listed, because their Current
        // properties belong to different types in different namespaces.
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller, "System.Collections.Generic", "IEnumerator", "Current");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller, "System.Collections", "IEnumerator", "Current");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller, "System.Collections.ObjectModel", "ReadOnlyCollection", "this[]");
        // List Count and Capacity and Dictionary Count get a lower bound of 0 and no upper bound.
        Add(PropertyFlags.None, 0, "System.Collections.Generic", "List", "Count");
        Add(PropertyFlags.None, 0, "System.Collections.Generic", "List", "Capacity");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller, "System.Collections.Generic", "List", "this[]");
        Add(PropertyFlags.None, 0, "System.Collections.Generic", "Dictionary", "Count");
        Add(PropertyFlags.None, 0, "System", "Array", "Length");

        // Array.Rank is at least 1. This is the only row in the table that sets a precision flag
        // to true, which it does through the named argument.
        Add(PropertyFlags.None, 1, "System", "Array", "Rank", minValuePrecision: true);

        Add(PropertyFlags.None, 0, "System.Collections", "Stack", "Count");
        Add(PropertyFlags.None, 0, "System.Collections.Generic", "Stack", "Count");
        Add(PropertyFlags.None, 0, "System.Collections.Immutable", "ImmutableArray", "Length");
        Add(PropertyFlags.None, 0, "System.Text", "StringBuilder", "Capacity");
        Add(PropertyFlags.None, 0, "System.Text", "StringBuilder", "Length");
        Add(PropertyFlags.None, 0, "System.Text", "StringBuilder", "MaxCapacity");

        // No property name is given, so propertyName stays null and the row names only the owner
        // class.
        Add(PropertyFlags.IsGetterNonImmutableState, "System", "Lazy");

        // FrameworkElement, both Cursor classes and Control are class-only rows with no property
        // name, while the NotifyIcon, Timer and ToolStripMenuItem rows below name single
        // properties with the same two flags.
        Add(PropertyFlags.AllowReassignment | PropertyFlags.IsNotTrivial, "System.Windows", "FrameworkElement");
        Add(PropertyFlags.AllowReassignment | PropertyFlags.IsNotTrivial, "System.Windows.Forms", "Cursor");
        // Binds to the type-annotation overload without bounds, so the owner and property names
        // stay null. The row carries only the flags and a type annotation for the Windows Forms
        // Cursor with NotLookToSubclass; the WPF Cursor pair below is built the same way.
        Add(
            AddPropertyType(PropertyTypeFlags.NotLookToSubclass, "System.Windows.Forms", "Cursor"),
            PropertyFlags.AllowReassignment | PropertyFlags.IsNotTrivial);
        Add(PropertyFlags.AllowReassignment | PropertyFlags.IsNotTrivial, "System.Windows.Input", "Cursor");
        Add(
            AddPropertyType(PropertyTypeFlags.NotLookToSubclass, "System.Windows.Input", "Cursor"),
            PropertyFlags.AllowReassignment | PropertyFlags.IsNotTrivial);
        Add(PropertyFlags.AllowReassignment | PropertyFlags.IsNotTrivial, "System.Windows.Forms", "NotifyIcon", "Visible");
        Add(PropertyFlags.AllowReassignment | PropertyFlags.IsNotTrivial, "System.Windows.Forms",  "NotifyIcon", "Icon");
        Add(PropertyFlags.AllowReassignment | PropertyFlags.IsNotTrivial, "System.Windows.Forms",  "NotifyIcon", "Text");
        Add(PropertyFlags.AllowReassignment | PropertyFlags.IsNotTrivial, "System.Windows.Forms",  "Timer", "Enabled");
        Add(PropertyFlags.AllowReassignment | PropertyFlags.IsNotTrivial, "System.Windows.Forms",  "Timer", "Interval");
        Add(PropertyFlags.AllowReassignment | PropertyFlags.IsNotTrivial, "System.Windows.Forms",  "ToolStripMenuItem", "Enabled");
        Add(PropertyFlags.AllowReassignment | PropertyFlags.IsNotTrivial, "System.Windows.Forms", "Control");

        // This is one of three rows that combine IsNotTrivial with IsCrossThreadDependent; the
        // Process.HasExited row further down is another.
        Add(PropertyFlags.IsNotTrivial | PropertyFlags.IsCrossThreadDependent, "System.Threading", "CancellationToken", "IsCancellationRequested");

        // The bounds are symmetric because TimeSpan components take the sign of the whole span.
        // For example, a span of -90 seconds has Minutes -1 and Seconds -30, both inside these
        // ranges.
        Add(PropertyFlags.None, -999, 999, "System", "TimeSpan", "Milliseconds");
        Add(PropertyFlags.None, -59, 59, "System", "TimeSpan", "Seconds");
        Add(PropertyFlags.None, -59, 59, "System", "TimeSpan", "Minutes");
        Add(PropertyFlags.None, -23, 23, "System", "TimeSpan", "Hours");

        Add(PropertyFlags.TransferAnnotationsDependsOnCaller, "System.Threading.Tasks", "Task", "Result");

        // Clock-reading rows carry only IsNotTrivial and no bounds, unlike the component rows that
        // follow.
        Add(PropertyFlags.IsNotTrivial, "System", "DateTime", "Now");
        Add(PropertyFlags.IsNotTrivial, "System", "DateTime", "UtcNow");
        Add(PropertyFlags.IsNotTrivial, "System", "DateTime", "Today");

        // These DateTime components have calendar lower bounds only. Day, DayOfYear, Month and
        // Year start at 1, while Hour, Millisecond, Minute, Second and Ticks start at 0; no upper
        // bound is recorded.
        Add(PropertyFlags.None, 1, "System", "DateTime", "Day");
        Add(PropertyFlags.None, 1, "System", "DateTime", "DayOfYear");
        Add(PropertyFlags.None, 0, "System", "DateTime", "Hour");
        Add(PropertyFlags.None, 0, "System", "DateTime", "Millisecond");
        Add(PropertyFlags.None, 0, "System", "DateTime", "Minute");
        Add(PropertyFlags.None, 1, "System", "DateTime", "Month");
        Add(PropertyFlags.None, 0, "System", "DateTime", "Second");
        Add(PropertyFlags.None, 0, "System", "DateTime", "Ticks");
        Add(PropertyFlags.None, 1, "System", "DateTime", "Year");

        // Namespace-only rows leave both the owner class and the property name null.
        Add(PropertyFlags.IsCrossThreadDependent, "System.Threading");
        Add(PropertyFlags.IsCrossThreadDependent, "System.Threading.Tasks");
        Add(PropertyFlags.IsCrossThreadDependent, "System.Collections.Concurrent");
        Add(PropertyFlags.IsNotTrivial | PropertyFlags.IsCrossThreadDependent, "System.Diagnostics", "Process", "HasExited");
        // StartInfo combines a command-injection flag with CanBeUsedAfterDispose, while
        // EnableRaisingEvents and SynchronizingObject carry only the latter.
        Add(PropertyFlags.CommandInjectionTarget | PropertyFlags.CanBeUsedAfterDispose, "System.Diagnostics", "Process", "StartInfo");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.Diagnostics", "Process", "EnableRaisingEvents");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.Diagnostics", "Process", "SynchronizingObject");

        // Command injection:
        Add(PropertyFlags.PathTraversalTarget, "System.Diagnostics", "ProcessStartInfo", "WorkingDirectory");
        // FileName and Arguments on ProcessStartInfo are marked to transfer annotations to the
        // caller on assignment, while the command-injection flag sits on Process.StartInfo above.
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "System.Diagnostics", "ProcessStartInfo", "FileName");
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "System.Diagnostics", "ProcessStartInfo", "Arguments");

        // SQL properties
        Add(
            PropertyFlags.AllowReassignment | PropertyFlags.IsCrossThreadDependent | PropertyFlags.SqlInjectionTarget,
            "System.Data.SqlClient", "SqlCommand", "CommandText");

        // The SqlDataReader indexer is marked as a source of tainted data rather than as a target.
        Add(PropertyFlags.TaintedDataSource, "System.Data.SqlClient", "SqlDataReader", "this[]");

        // Every CommandText row in this table, across all providers, carries the same three flags,
        // AllowReassignment, IsCrossThreadDependent and SqlInjectionTarget; DbCommand is the
        // System.Data.Common base.
        Add(
            PropertyFlags.AllowReassignment | PropertyFlags.IsCrossThreadDependent | PropertyFlags.SqlInjectionTarget,
            "System.Data.Common", "DbCommand", "CommandText");

        Add(
            PropertyFlags.AllowReassignment | PropertyFlags.IsCrossThreadDependent | PropertyFlags.SqlInjectionTarget,
            "MySql.Data.MySqlClient", "MySqlCommand", "CommandText");

        Add(
            PropertyFlags.AllowReassignment | PropertyFlags.IsCrossThreadDependent | PropertyFlags.SqlInjectionTarget,
            "Npgsql", "NpgsqlCommand", "CommandText");

        Add(
            PropertyFlags.AllowReassignment | PropertyFlags.IsCrossThreadDependent | PropertyFlags.SqlInjectionTarget,
            "Oracle.ManagedDataAccess.Client", "OracleCommand", "CommandText");

        // XSS injection.
        Add(PropertyFlags.TaintedDataSource, "System.Web", "HttpRequest", "QueryString");
        // The System.Web HttpRequest rows mark the query string, form, params, indexer, input
        // stream and cookies as tainted data sources.
        Add(PropertyFlags.TaintedDataSource, "System.Web", "HttpRequest", "Form");
        Add(PropertyFlags.TaintedDataSource, "System.Web", "HttpRequest", "Params");
        Add(PropertyFlags.TaintedDataSource, "System.Web", "HttpRequest", "this[]");
        Add(PropertyFlags.TaintedDataSource, "System.Web", "HttpRequest", "InputStream");
        Add(PropertyFlags.TaintedDataSource, "System.Web", "HttpRequest", "Cookies");

        // Cookies
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller | PropertyFlags.CookieInjectionTarget,
            "System.Web", "HttpCookie", "Name");
        // Name, Value, Path and Domain carry the cookie-injection flag, while Values and the
        // indexer below only transfer annotations.
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller | PropertyFlags.CookieInjectionTarget,
            "System.Web", "HttpCookie", "Value");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller | PropertyFlags.CookieInjectionTarget,
            "System.Web", "HttpCookie", "Path");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller | PropertyFlags.CookieInjectionTarget,
            "System.Web", "HttpCookie", "Domain");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller,
            "System.Web", "HttpCookie", "Values");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller,
            "System.Web", "HttpCookie", "this[]");

        // System.Net.Cookie mirrors the four HttpCookie rows, with the same two flags on Name,
        // Value, Path and Domain.
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller | PropertyFlags.CookieInjectionTarget,
            "System.Net", "Cookie", "Name");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller | PropertyFlags.CookieInjectionTarget,
            "System.Net", "Cookie", "Value");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller | PropertyFlags.CookieInjectionTarget,
            "System.Net", "Cookie", "Path");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller | PropertyFlags.CookieInjectionTarget,
            "System.Net", "Cookie", "Domain");

        Add(PropertyFlags.TransferAnnotationsDependsOnCaller,
            "System.Web", "HttpCookieCollection", "this[]");

        // Literal.Text is an XSS target, while TextBox.Text is a tainted source.
        Add(PropertyFlags.XSSInjectionTarget, "System.Web.UI.WebControls", "Literal", "Text");
        Add(PropertyFlags.TaintedDataSource, "System.Web.UI.WebControls", "TextBox", "Text");

        // HTTP Requests and responses.
        Add(PropertyFlags.TaintedDataSource, "Microsoft.AspNetCore.Http", "HttpRequest", "Query");
        // The ASP.NET Core HttpRequest rows mark Query, Body and Cookies as sources.
        Add(PropertyFlags.TaintedDataSource, "Microsoft.AspNetCore.Http", "HttpRequest", "Body");
        Add(PropertyFlags.TaintedDataSource, "Microsoft.AspNetCore.Http", "HttpRequest", "Cookies");

        // These rows use TaintAnnotationTransferDependsOnCaller, which is a different enum member
        // from the TransferAnnotationsDependsOnCaller flag used on the indexers.
        Add(PropertyFlags.TaintAnnotationTransferDependsOnCaller, "Microsoft.AspNetCore.Http", "HttpContext", "Response");
        Add(PropertyFlags.TaintAnnotationTransferDependsOnCaller, "Microsoft.AspNetCore.Http", "HttpResponse", "Body");
        Add(PropertyFlags.TaintAnnotationTransferDependsOnCaller, "Microsoft.AspNetCore.Http", "HttpResponse", "BodyWriter");

        Add(PropertyFlags.TransferAnnotationsDependsOnCaller, "Microsoft.AspNetCore.Http", "IRequestCookieCollection", "this[]");

        Add(PropertyFlags.TaintedDataSource, "Microsoft.AspNetCore.Mvc", "ControllerBase", "Request");
        // The Value and Content of MVC results are marked as exposing sensitive data, while
        // ControllerBase.Request above is a tainted source.
        Add(PropertyFlags.ExposesSensitiveData, "Microsoft.AspNetCore.Mvc", "JsonResult", "Value");
        Add(PropertyFlags.ExposesSensitiveData, "Microsoft.AspNetCore.Mvc", "ObjectResult", "Value");
        Add(PropertyFlags.ExposesSensitiveData, "Microsoft.AspNetCore.Mvc", "ContentResult", "Content");

        Add(PropertyFlags.TransferAnnotationsDependsOnCaller, "System.Collections.Specialized", "NameValueCollection", "this[]");

        // SQL commands
        Add(PropertyFlags.AllowReassignment
            | PropertyFlags.IsCrossThreadDependent | PropertyFlags.SqlInjectionTarget,
            "Microsoft.Data.SqlClient", "SqlCommand", "CommandText");
        // The Microsoft.Data.SqlClient and Odbc command rows repeat the same three CommandText
        // flags.
        Add(
            PropertyFlags.AllowReassignment
            | PropertyFlags.IsCrossThreadDependent | PropertyFlags.SqlInjectionTarget,
            "System.Data.Odbc", "OdbcCommand", "CommandText");

        // Database connections with secret credentials

        // OdbcConnection
        Add(PropertyFlags.ConfigurationAttackTarget, "System.Data.Odbc", "OdbcConnection", "ConnectionString");

        // DbConnectionStringBuilder
        Add(PropertyFlags.ConfigurationAttackTarget, "System.Data.Common", "DbConnectionStringBuilder", "ConnectionString");
        // For DbConnectionStringBuilder, both the whole ConnectionString and the indexer over its
        // keys are configuration-attack targets.
        Add(PropertyFlags.ConfigurationAttackTarget, "System.Data.Common", "DbConnectionStringBuilder", "this[]");

        // OleDbCommand
        Add(PropertyFlags.AllowReassignment
            | PropertyFlags.IsCrossThreadDependent | PropertyFlags.SqlInjectionTarget,
            "System.Data.OleDb", "OleDbCommand", "CommandText");
        // OleDb follows the same pattern, with ConnectionString on the connection class and the
        // indexer on the builder.
        Add(PropertyFlags.ConfigurationAttackTarget, "System.Data.OleDb", "OleDbConnection", "ConnectionString");
        Add(PropertyFlags.ConfigurationAttackTarget, "System.Data.OleDb", "OleDbConnectionStringBuilder", "this[]");

        // SqlConnection
        Add(PropertyFlags.ConfigurationAttackTarget, "System.Data.SqlClient", "SqlConnection", "ConnectionString");
        // For SqlClient, both the builder's indexer and its ConnectionString are listed, along
        // with SqlConnection.ConnectionString above.
        Add(PropertyFlags.ConfigurationAttackTarget, "System.Data.SqlClient", "SqlConnectionStringBuilder", "this[]");
        Add(PropertyFlags.ConfigurationAttackTarget, "System.Data.SqlClient", "SqlConnectionStringBuilder", "ConnectionString");

        // User input controls
        Add(PropertyFlags.AllowReassignment | PropertyFlags.TaintedDataSource, "System.Web.UI.WebControls", "TextBox", "Text");
        // FileUpload exposes the uploaded bytes, stream and file name, and each of them is marked
        // as a tainted source.
        Add(PropertyFlags.TaintedDataSource, "System.Web.UI.WebControls", "FileUpload", "FileBytes");
        Add(PropertyFlags.TaintedDataSource, "System.Web.UI.WebControls", "FileUpload", "FileContent");
        Add(PropertyFlags.TaintedDataSource, "System.Web.UI.WebControls", "FileUpload", "FileName");
        Add(PropertyFlags.AllowReassignment | PropertyFlags.TaintedDataSource, "System.Web.UI.HtmlControls", "HtmlInputText", "Value");
        // The Windows Forms TextBoxBase and the WPF TextBox rows mark Text and SelectedText as
        // both reassignable and tainted.
        Add(PropertyFlags.AllowReassignment | PropertyFlags.TaintedDataSource, "System.Windows.Forms", "TextBoxBase", "Text");
        Add(PropertyFlags.AllowReassignment | PropertyFlags.TaintedDataSource, "System.Windows.Forms", "TextBoxBase", "SelectedText");
        Add(PropertyFlags.AllowReassignment | PropertyFlags.TaintedDataSource, "System.Windows.Controls", "TextBox", "Text");
        Add(PropertyFlags.AllowReassignment | PropertyFlags.TaintedDataSource, "System.Windows.Controls", "TextBox", "SelectedText");

        // Hard-coded Connection string
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller | PropertyFlags.ConfigurationAttackTarget,
            "System.Configuration", "ConnectionStringSettings", "ConnectionString");

        // Open Redirect

        Add(PropertyFlags.TransferAnnotationsDependsOnCaller, "System", "UriBuilder", "Uri");
        // UriBuilder.Query is the only row in this group that combines reassignment,
        // caller-dependent transfer and transfer at assignment.
        Add(PropertyFlags.AllowReassignment | PropertyFlags.TransferAnnotationsDependsOnCaller
                | PropertyFlags.AnnotationsTransferToCallerAtAssigning, "System", "UriBuilder", "Query");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller, "System", "Uri", "OriginalString");

        // Open Readers

        Add(PropertyFlags.TransferAnnotationsDependsOnCaller, "System.IO", "BinaryReader", "BaseStream");
        // Reaching a reader's BaseStream transfers annotations from the reader to the stream.
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller, "System.IO", "StreamReader", "BaseStream");

        // Weak TLS

        Add(PropertyFlags.WeakTLSTarget, "System.Net", "ServicePointManager", "SecurityProtocol");
        // The Timeout rows on WebRequest and HttpWebRequest carry UsedAsSessionExpirationTime, the
        // same flag as HttpSessionState.Timeout further down.
        Add(PropertyFlags.UsedAsSessionExpirationTime, "System.Net", "WebRequest", "Timeout");
        Add(PropertyFlags.UsedAsSessionExpirationTime, "System.Net", "HttpWebRequest", "Timeout");

        // CanRead | CanWrite | CanSeek

        Add(PropertyFlags.TrueIfCallerDisposed, "System.IO", "MemoryStream", "CanRead");
        // MemoryStream and FileStream mark CanRead, CanSeek and CanWrite with
        // TrueIfCallerDisposed, while the Stream timeout rows are marked usable after dispose.
        Add(PropertyFlags.TrueIfCallerDisposed, "System.IO", "MemoryStream", "CanSeek");
        Add(PropertyFlags.TrueIfCallerDisposed, "System.IO", "MemoryStream", "CanWrite");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.IO", "Stream", "CanTimeout");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.IO", "Stream", "ReadTimeout");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.IO", "Stream", "WriteTimeout");

        // File paths

        Add(PropertyFlags.TrueIfCallerDisposed, "System.IO", "FileStream", "CanRead");
        // The FileStream rows mirror the MemoryStream ones, and IsAsync and Name are additionally
        // usable after dispose.
        Add(PropertyFlags.TrueIfCallerDisposed, "System.IO", "FileStream", "CanSeek");
        Add(PropertyFlags.TrueIfCallerDisposed, "System.IO", "FileStream", "CanWrite");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.IO", "FileStream", "IsAsync");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.IO", "FileStream", "Name");

        // FullName and DirectoryName carry only FilePath; the archive-entry rows below combine
        // FilePath with caller-dependent transfer.
        Add(PropertyFlags.FilePath, "System.IO", "FileSystemInfo", "FullName");
        Add(PropertyFlags.FilePath, "System.IO", "FileInfo", "DirectoryName");
        Add(PropertyFlags.FilePath, "System.IO", "DirectoryInfo", "FullName");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller | PropertyFlags.FilePath,
            "System.IO.Compression", "ZipArchiveEntry", "FullName");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller,
            "System.IO.Compression", "ZipArchive", "Entries");
        // The SharpCompress rows follow the System.IO.Compression pattern: the entry key is a path
        // whose annotations come from the caller, and the archive and reader entries only transfer
        // annotations.
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller | PropertyFlags.FilePath,
            "SharpCompress.Common", "IEntry", "Key");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller,
            "SharpCompress.Archives", "IArchive", "Entries");
        Add(PropertyFlags.TransferAnnotationsDependsOnCaller,
            "SharpCompress.Readers", "IReader", "Entry");

        // Sockets

        Add(PropertyFlags.CanBeUsedAfterDispose, "System.Net.Sockets", "Socket", "AddressFamily");
        // Each listed Socket property is marked as usable after dispose.
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.Net.Sockets", "Socket", "Connected");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.Net.Sockets", "Socket", "Blocking");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.Net.Sockets", "Socket", "DualMode");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.Net.Sockets", "Socket", "Handle");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.Net.Sockets", "Socket", "IsBound");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.Net.Sockets", "Socket", "ProtocolType");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.Net.Sockets", "Socket", "SocketType");
        Add(PropertyFlags.CanBeUsedAfterDispose, "System.Net.Sockets", "Socket", "UseOnlyOverlappedIO");

        // UdpClient
        Add(PropertyFlags.TaintAnnotationTransferDependsOnCaller, "System.Net.Sockets", "UdpReceiveResult", "Buffer");

        // LDAP Injection

        Add(PropertyFlags.LdapInjectionTarget, "System.DirectoryServices", "DirectorySearcher", "Filter");
        // The filter properties of both the DirectoryServices searcher and the Protocols search
        // request are LDAP-injection targets.
        Add(PropertyFlags.LdapInjectionTarget, "System.DirectoryServices.Protocols", "SearchRequest", "Filter");

        // Session expiration time

        Add(PropertyFlags.UsedAsSessionExpirationTime, "System.Web.SessionState", "HttpSessionState", "Timeout");

        // LostSensitiveInformation

        string exceptionClassName = nameof(Exception);

        // nameof(Exception) above evaluates to the string "Exception" at compile time, so these
        // three rows name Message, StackTrace and Data on System.Exception.
        Add(PropertyFlags.ReturnsPossibleSensitiveData, "System", exceptionClassName, "Message");
        Add(PropertyFlags.ReturnsPossibleSensitiveData, "System", exceptionClassName, "StackTrace");
        Add(PropertyFlags.ReturnsPossibleSensitiveData, "System", exceptionClassName, "Data");

        // NoSql
        
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "Amazon.DynamoDBv2.DocumentModel", "Expression", "ExpressionStatement");
        // The DynamoDB DocumentModel configuration rows mark filter and conditional expressions to
        // transfer annotations to the caller when assigned.
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "Amazon.DynamoDBv2.DocumentModel", "ScanOperationConfig", "FilterExpression");
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "Amazon.DynamoDBv2.DocumentModel", "QueryOperationConfig", "FilterExpression");
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "Amazon.DynamoDBv2.DocumentModel", "PutItemOperationConfig", "ConditionalExpression");
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "Amazon.DynamoDBv2.DocumentModel", "UpdateItemOperationConfig", "ConditionalExpression");
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "Amazon.DynamoDBv2.DocumentModel", "DeleteItemOperationConfig", "ConditionalExpression");
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "Amazon.DynamoDBv2.DocumentModel", "DeleteItemOperationConfig", "ConditionalExpression");

        // The low-level DynamoDB request classes get the same flag on their filter, condition and
        // update expressions.
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "Amazon.DynamoDBv2.Model", "ScanRequest", "FilterExpression");
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "Amazon.DynamoDBv2.Model", "QueryRequest", "FilterExpression");
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "Amazon.DynamoDBv2.Model", "UpdateItemRequest", "ConditionExpression");
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "Amazon.DynamoDBv2.Model", "UpdateItemRequest", "UpdateExpression");
        Add(PropertyFlags.AnnotationsTransferToCallerAtAssigning, "Amazon.DynamoDBv2.Model", "DeleteItemRequest", "ConditionExpression");

        // SSRF

        Add(PropertyFlags.TaintAnnotationTransferDependsOnCaller, "System.Net.Http", "HttpResponseMessage", "Content");
    }
}

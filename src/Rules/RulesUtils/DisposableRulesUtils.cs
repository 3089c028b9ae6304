using System.Collections.Generic;

namespace BelraVex.ObmeRix.Rules.RulesUtils
{
    public static class DisposableRulesUtils
    {
        /// <summary>
        /// Library types that implement the disposal interface but hold no resource that their
        /// Dispose frees, so leaving them undisposed loses nothing.
        /// </summary>
        private static readonly HashSet<string> _fictionalDisposeClasses = new HashSet<string>
        {
            "System.IO.MemoryStream",
            "System.IO.StringReader",
            "System.IO.StringWriter",
            "System.Threading.Tasks.Task",
            "System.Threading.Tasks.ValueTask",
            "System.Data.DataSet",
            "System.Data.DataTable",
        };

        /// <summary>
        /// Takes the full name of a type as FullName() gives it; the type arguments of a generic
        /// type are not compared.
        /// </summary>
        public static bool IsFictionalDisposeClass(this string typeFullName)
        {
            if (string.IsNullOrEmpty(typeFullName))
                return false;

            int genericStart = typeFullName.IndexOf('<');
            var name = genericStart < 0 ? typeFullName : typeFullName.Substring(0, genericStart);
            return _fictionalDisposeClasses.Contains(name);
        }
    }
}

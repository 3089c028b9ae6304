namespace BelraVex.ObmeRix.CommonTypes
{
    public static class UtilityExtension
    {
        /// <summary>
        /// The message of [Obsolete] on a method that reads files or changes state while it looks
        /// like a plain query, so that each new caller is warned.
        /// </summary>
        public const string AnnotationHasSideEffect = "This method has side effects: it reads files from disk.";
    }
}

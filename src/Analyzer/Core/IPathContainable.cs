/*
 * Contract for processing results that hold paths which can be resolved against a given root
 * directory.
 */
using BelraVex.ObmeRix.Analyzer;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    interface IPathContainable : IProcessingResult
    {
        void ResolvePath(string rootDir);
    }
}

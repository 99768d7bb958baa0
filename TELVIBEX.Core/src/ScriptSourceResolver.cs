using System.Collections.Immutable;
using System.IO;
using Microsoft.CodeAnalysis;

namespace TELVIBEX.Core
{
    public sealed class ScriptSourceResolver : SourceFileResolver
    {
        private System.Func<string, System.IO.Stream> _ReadFunc;

        public ScriptSourceResolver(string baseDirectory, System.Func<string, System.IO.Stream> readFunc) :
            base(ImmutableArray<string>.Empty, baseDirectory)
        {
            _ReadFunc = readFunc;
        }

        /// <summary>
        /// Relative paths are made absolute before the delegate sees them, so each file reaches it
        /// in one form.
        /// </summary>
        public override System.IO.Stream OpenRead(string resolvedPath)
        {
            // No checks - we don't really have to bother as we use a custom Read and Display path convention
            return _ReadFunc(Path.GetFullPath(resolvedPath));
        }
    }
}

using System;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core
{
    /// <summary>
    /// A single history entry whose restore phase can fail without entering
    /// UndoHandler's ordinary compensation path.
    /// </summary>
    internal abstract class AtomicDocumentUndoAction : UndoAction
    {
        /// <summary>
        /// Validates and stages one complete restore. Nothing it throws may
        /// mutate the document.
        /// </summary>
        internal abstract PreparedAtomicDocumentRestore PrepareRestore(UndoHandler owner);
    }

    /// <summary>
    /// Produced by PrepareRestore. Install receives the history commit as a callback, so the
    /// mutation and the history step happen inside one call.
    /// </summary>
    internal abstract class PreparedAtomicDocumentRestore
    {
        /// <summary>
        /// Restores the opposite direction, including its companion snapshots.
        /// It is deliberately never installed until the selected restore has
        /// committed successfully.
        /// </summary>
        internal abstract UndoAction Inverse { get; }

        /// <summary>Performs the final local, already-validated mutation.</summary>
        internal abstract void Install(Action commitHistory);

        /// <summary>Raises document-wide notifications after installation.</summary>
        internal abstract void Publish();
    }
}

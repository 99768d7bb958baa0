using System;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Topology
{
    /// <summary>
    /// Whole serialized data an owner hands to the undo history and takes back.
    /// </summary>
    public interface IUndoableDataBlob
    {
        Guid Guid { get; }

        SerializedText GetUndoDataBlob();

        void SetUndoDataBlob(SerializedText dataBlob);
    }
}

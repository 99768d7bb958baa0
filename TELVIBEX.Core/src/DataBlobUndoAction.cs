/*
 * Keeps the serialized undo text of a data-owning entity and writes it back into that entity on
 * restore.
 */
using System;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core
{
    public class DataBlobUndoAction : UndoAction
    {
        private SerializedText _StoredData;

        public DataBlobUndoAction(Guid instanceGuid)
        {
            InstanceGuid = instanceGuid; // ID of the object owning the data
        }

        /// <summary>
        /// Set also adopts the owner's Guid; when the owner yields null it returns false and leaves
        /// any earlier stored text in place, so callers can skip recording.
        /// </summary>
        public bool Set(IUndoableDataBlob dataBlobOwner)
        {
            InstanceGuid = dataBlobOwner.Guid;
            SerializedText data = dataBlobOwner.GetUndoDataBlob();

            if (data != null)
            {
                _StoredData = data;
                return true;
            }
            return false;
        }

        public override void Restore(Entity instance, UndoHandler undoHandler)
        {
            (instance as IUndoableDataBlob).SetUndoDataBlob(_StoredData);
        }
    }
}

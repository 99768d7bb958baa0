using System;
using System.Collections.Generic;
using System.Linq;

namespace TELVIBEX.Core.Shapes
{
    public partial class EngravingConfig
    {
        /// <summary>
        /// QR module engraving belongs to QR codes: an edit that changes a QR-module field (the
        /// Qr-named fields and the module engraving switch; the shared fill fields of the page
        /// aside) is refused unless every source is a QR code.
        /// </summary>
        internal void ValidateQrModuleEdit(IEnumerable<Shape> sources, IReadOnlyDictionary<ObjectEditField, object> writes)
        {
            bool touchesModule = writes.Keys.Any(field => QrModuleEditFields.Contains(field) &&
                (field == ObjectEditField.UseQrModuleEngraving || field.ToString().StartsWith("Qr", StringComparison.Ordinal)));
            if (touchesModule && sources.Any(source => source is not Primitives.QrCode))
                throw new InvalidOperationException("QR module settings apply only to QR codes.");
        }
    }
}

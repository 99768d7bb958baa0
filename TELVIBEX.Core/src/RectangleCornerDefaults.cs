/*
 * Holds the corner-radius preferences that are applied to newly created rectangles, and checks
 * them whenever they are saved, loaded or applied. While deserializing, each property setter sets
 * one bit in _ReadFields, so a field that appears twice fails at once and a missing field fails in
 * OnDeserialized. Radii must be finite percentages from 0 to 100. CreateRectangle builds a preview
 * rectangle, applies the values through ApplyToNewRectangle, and then ends the preview.
 */
using TELVIBEX.Common;
using System;
using System.IO;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core
{
    /// <summary>
    /// The application-settings value used to prepare a new rectangle.
    /// </summary>
    /// <remarks>
    /// This is intentionally not Entity or Shape state: no undo stack, document revision,
    /// body, Geometry, selection, or snap identity is involved.
    /// </remarks>
    [SerializeType]
    public sealed class RectangleCornerDefaults : BaseObject
    {
        /// <summary>
        /// Library-local application-settings key. The owner UI scopes this under the editor identity.
        /// </summary>
        public const string SettingsKey = "SOLROVIA.RectangleCornerDefaults";

        /// <summary>
        /// Bitmask of the fields seen during the current load: 1 for the unified flag, then 2, 4, 8
        /// and 16 for the four radii. It is ignored outside deserialization.
        /// </summary>
        private int _ReadFields;
        private bool _UnifiedCornerRadius = true;

        [SerializeMember(ReaderFunc = nameof(_ReadUnifiedCornerRadius))]
        public bool UnifiedCornerRadius
        {
            get => _UnifiedCornerRadius;
            set
            {
                _RecordReadField(1);
                _UnifiedCornerRadius = value;
            }
        }

        [SerializeMember]
        public double CornerRadius0 { get => _CornerRadius0; set { _RecordReadField(2); _CornerRadius0 = value; } }
        [SerializeMember]
        public double CornerRadius1 { get => _CornerRadius1; set { _RecordReadField(4); _CornerRadius1 = value; } }
        [SerializeMember]
        public double CornerRadius2 { get => _CornerRadius2; set { _RecordReadField(8); _CornerRadius2 = value; } }
        [SerializeMember]
        public double CornerRadius3 { get => _CornerRadius3; set { _RecordReadField(16); _CornerRadius3 = value; } }

        private double _CornerRadius0;
        private double _CornerRadius1;
        private double _CornerRadius2;
        private double _CornerRadius3;

        /// <summary>
        /// Creates an independent editor/preference snapshot.
        /// </summary>
        public RectangleCornerDefaults Copy() => (RectangleCornerDefaults)MemberwiseClone();

        /// <summary>Validates the public domain values.</summary>
        public void Validate()
        {
            // NaN and infinities fail the IsFinite check. The bounds 0 and 100 themselves are
            // accepted.
            foreach (double radius in new double[]
                     {
                         CornerRadius0,
                         CornerRadius1,
                         CornerRadius2,
                         CornerRadius3
                     })
            {
                if (!double.IsFinite(radius) || radius < 0d || radius > 100d)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(radius),
                        "Corner percentages must be finite values from 0 to 100.");
                }
            }
        }

        /// <summary>
        /// Publishes the preferences to a rectangle that has not entered document geometry.
        /// </summary>
        public void ApplyToNewRectangle(Rectangle rectangle)
        {
            ArgumentNullException.ThrowIfNull(rectangle);
            Validate();
            // Any rectangle already attached to a body or a document is rejected, so this method
            // never alters a shape that is already part of a document.
            if (rectangle.Body is not null || rectangle.OwnerDocument is not null)
            {
                throw new InvalidOperationException(
                    "Rectangle defaults apply only before a new shape is attached to a body.");
            }

            rectangle.ApplyCornerDefaultsExact(
                UnifiedCornerRadius,
                CornerRadius0,
                CornerRadius1,
                CornerRadius2,
                CornerRadius3);
        }

        /// <summary>
        /// Produces a fresh configured shape without committing geometry or creating views.
        /// </summary>
        public Rectangle CreateRectangle(double width, double height)
        {
            // Validating before CreatePreview means invalid preferences throw before any preview
            // rectangle exists.
            Validate();
            Rectangle rectangle = Rectangle.CreatePreview(width, height);
            try
            {
                ApplyToNewRectangle(rectangle);
                return rectangle;
            }
            finally
            {
                // EndPreview runs whether ApplyToNewRectangle succeeds or throws, so the returned
                // rectangle has already left the preview state.
                rectangle.EndPreview();
            }
        }

        private void _RecordReadField(int field)
        {
            if (!IsDeserializing) return;
            // For example, reading CornerRadius1 twice sets bit 4 the first time and throws on the
            // second.
            if ((_ReadFields & field) != 0)
            {
                throw new InvalidDataException("The rectangle-default settings contain a duplicate field.");
            }

            _ReadFields |= field;
        }

        private bool _ReadUnifiedCornerRadius(Reader reader, SerializationContext context)
        {
            string raw = reader.ReadValueString();
            // Only the exact, case-sensitive strings "True" and "False" are accepted. Assigning
            // through the property, not the field, records bit 1.
            UnifiedCornerRadius = raw switch
            {
                "True" => true,
                "False" => false,
                _ => throw new InvalidDataException("The rectangle-default unified flag is invalid.")
            };
            return true;
        }

        public override void OnBeginSerializing(SerializationContext context)
        {
            // Saving validates first, so out-of-range radii are never written.
            Validate();
            base.OnBeginSerializing(context);
        }

        public override void OnBeginDeserializing(SerializationContext context)
        {
            base.OnBeginDeserializing(context);
            // The mask is reset after the base call so that every load starts with no fields
            // recorded.
            _ReadFields = 0;
        }

        public override void OnDeserialized(SerializationContext context)
        {
            // All five bits together equal 31. Any missing field leaves a lower value and throws.
            // After that, the values are range-checked before the base completes.
            const int requiredFields = 1 | 2 | 4 | 8 | 16;
            if (_ReadFields != requiredFields)
            {
                throw new InvalidDataException(
                    "The rectangle-default settings must contain the unified flag and all four percentages.");
            }

            Validate();
            base.OnDeserialized(context);
        }
    }
}

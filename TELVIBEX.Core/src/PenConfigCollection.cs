/*
 * Builds and owns a list of 256 pen configurations, each with a default color, and tracks the
 * index of the current pen. Default colors come from a fixed table for the first entries and from
 * an even HSV spread, converted to ARGB, for the rest. Replacing the list moves document ownership
 * from the old pens to the new ones, records undo, and may mark the owning model unsaved.
 * AssignToDocument pushes an owner onto both the collection and every pen.
 */
using TELVIBEX.Common;
using System;
using System.Collections.Generic;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core
{
    [SerializeType]
    public class PenConfigCollection : Entity
    {
        public const int PenCount = 256;
        private static readonly uint[] _FixedColors = new[]
        {
            0xFF000000u, // 0
            0xFF0000FFu, // 1
            0xFF00FF00u, // 2
            0xFFFF00FFu, // 3
            0xFFFF0000u, // 4
            0xFFFFFF00u, // 5 (Yellow)
            0xFF00FFFFu, // 6 (Cyan)
            0xFFFFA0A0u, // 7
            0xFF800000u, // 8
            0xFF800080u, // 9
            0xFF20A0A0u, // 10
            0xFFE040A0u,//11
            0xFFC040C0u,//12
            0xFFA0C040u,//13
            0xFF808040u,//14
            0xFFC0A0E0u,//15
            0xFFA04030u,//16
            0xFF206060u,//17
            0xFF203060u,//18
        };

        /// <summary>
        /// Indices below the table length take the table entry. Every later index is spread evenly
        /// around the hue circle over 237 custom slots (256 minus the 19 table entries).
        /// </summary>
        private static uint _GetDefaultColor(int index)
        {
            if (index < _FixedColors.Length)
            {
                return _FixedColors[index];
            }

            int customIndex = index - _FixedColors.Length;
            int customCount = PenCount - _FixedColors.Length;
            double hue = (customIndex * 360.0 / customCount) % 360.0;
            // Saturation switches between 0.60 and 0.95 every four custom slots, and value
            // switches between 0.55 and 0.95 every slot. For example, index 19 gives customIndex
            // 0, hue 0, saturation 0.60 and value 0.55, while index 23 gives customIndex 4, hue
            // about 6.08, saturation 0.95 and value 0.55.
            double saturation = 0.60 + 0.35 * ((customIndex / 4) % 2);
            double value = 0.55 + 0.40 * (customIndex % 2);
            return _HsvToArgb(hue, saturation, value);
        }

        /// <summary>
        /// Standard HSV to RGB conversion: c is the chroma, the hue sector decides which channels
        /// receive c and x, and m lifts all three channels up to the value. The caller keeps h in
        /// [0, 360), so the final else branch covers only the 300 to 360 sector. Alpha is always
        /// opaque.
        /// </summary>
        private static uint _HsvToArgb(double h, double s, double v)
        {
            double c = v * s;
            double hue = h / 60.0;
            double x = c * (1.0 - Math.Abs(hue % 2.0 - 1.0));
            double r1 = 0;
            double g1 = 0;
            double b1 = 0;
            if (hue < 1) { r1 = c; g1 = x; }
            else if (hue < 2) { r1 = x; g1 = c; }
            else if (hue < 3) { g1 = c; b1 = x; }
            else if (hue < 4) { g1 = x; b1 = c; }
            else if (hue < 5) { r1 = x; b1 = c; }
            else { r1 = c; b1 = x; }
            double m = v - c;
            byte r = (byte)Math.Round((r1 + m) * 255);
            byte g = (byte)Math.Round((g1 + m) * 255);
            byte b = (byte)Math.Round((b1 + m) * 255);
            return 0xFF000000u | ((uint)r << 16) | ((uint)g << 8) | b;
        }

        private List<PenConfig> _Pens;
        [SerializeMember]
        public List<PenConfig> Pens
        {
            get => _Pens;
            set
            {
                if (ReferenceEquals(_Pens, value)) return;
                SaveUndo(nameof(Pens), null);
                // The old pens are detached before the swap so they stop pointing at this
                // document. The new pens then take the collection's current Document.
                _AssignPensToDocument(null);
                _Pens = value;
                _AssignPensToDocument(Document);
                // The model is marked unsaved only when no load is in progress and this object is
                // the model's active pen collection.
                if (!IsDeserializing
                    && Document is Model model
                    && ReferenceEquals(model.Pens, this))
                {
                    model.MarkAsUnsaved();
                }

                RaisePropertyChanged(nameof(Pens));
            }
        }

        private int _CurrentIndex;
        [SerializeMember]
        public int CurrentIndex
        {
            get => _CurrentIndex;
            set
            {
                if (_CurrentIndex != value)
                {
                    SaveUndo(nameof(CurrentIndex), null);
                    _CurrentIndex = value;
                    RaisePropertyChanged(nameof(CurrentIndex));
                }
            }
        }

        /// <summary>
        /// Sets the index without recording undo or raising change notification.
        /// PublishPreparedCurrentIndex raises that notification separately.
        /// </summary>
        internal void InstallPreparedCurrentIndex(int value)
        {
            _CurrentIndex = value;
        }

        internal void PublishPreparedCurrentIndex()
        {
            RaisePropertyChanged(nameof(CurrentIndex));
        }

        public PenConfigCollection()
        {
            _Pens = new List<PenConfig>();
            for (int i = 0; i < PenCount; i++)
            {
                _Pens.Add(new PenConfig { Index = i, Name = "Default", ColorArgb = _GetDefaultColor(i), IsEnabled = true });
            }
        }

        internal void AssignToDocument(IDocument owner)
        {
            if (!ReferenceEquals(Document, owner)) Document = owner;
            _AssignPensToDocument(owner);
        }

        private void _AssignPensToDocument(IDocument owner)
        {
            if (_Pens == null)
            {
                return;
            }

            foreach (PenConfig pen in _Pens)
            {
                if (pen is not null && !ReferenceEquals(pen.OwnerDocument, owner))
                {
                    pen.Document = owner;
                }
            }
        }

        public PenConfig GetPen(int index)
        {
            // A null list or an out-of-range index returns null instead of throwing.
            if (_Pens == null || index < 0 || index >= _Pens.Count) return null;
            return _Pens[index];
        }
    }
}

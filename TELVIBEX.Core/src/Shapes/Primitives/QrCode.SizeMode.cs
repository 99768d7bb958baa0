/*
 * Lets 2D codes be sized by a fixed width and height per module instead of by an overall frame
 * size. When SizeMode is FixedCell and the format is 2D, the frame size becomes the module count
 * times CellWidth and CellHeight. Resizing the frame works backwards to new cell sizes. Module
 * counts come from encoding the current content, and they are cached against every input that
 * affects the encoded matrix. Setters share one pattern: skip unchanged values, record undo, then
 * invalidate the geometry and notify.
 */
using System;
using CoelWu.Zint.Net;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes.Primitives
{
    public partial class QrCode
    {
        #region SizeMode
        private QrSizeMode _SizeMode;
        /// <summary>
        /// 码尺寸模式
        /// </summary>
        [SerializeMember]
        public QrSizeMode SizeMode
        {
            get => _SizeMode;
            set
            {
                if (_SizeMode != value)
                {
                    SaveUndo();
                    _SizeMode = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }
        #endregion

        #region CellSize
        private double _CellWidth = 0.1;
        /// <summary>
        /// FixedCell 尺寸模式下，单个码元长宽
        /// </summary>
        [SerializeMember]
        public double CellWidth
        {
            get => _CellWidth;
            set
            {
                // double.Equals treats NaN as equal to NaN, so assigning NaN over NaN does nothing
                // here, unlike the != checks used by the other setters.
                if (_CellWidth.Equals(value)) { return; }

                SaveUndo();
                _CellWidth = value;
                Invalidate();
                RaisePropertyChanged();
            }
        }

        private double _CellHeight = 0.1;
        /// <summary>
        /// FixedCell 尺寸模式下，单个码元长高
        /// </summary>
        [SerializeMember]
        public double CellHeight
        {
            get => _CellHeight;
            set
            {
                if (_CellHeight.Equals(value)) { return; }

                SaveUndo();
                _CellHeight = value;
                Invalidate();
                RaisePropertyChanged();
            }
        }
        #endregion

        /// <summary>
        /// Cache for TryGetMatrixDimensions: the key stays null until the first successful encode,
        /// and _MatrixSize is valid only for the stored key.
        /// </summary>
        private MatrixSizeKey? _MatrixSizeKey;
        private (int Columns, int Rows) _MatrixSize;

        /// <summary>
        /// FixedCell is ignored for 1D formats, which keep the base sizing.
        /// </summary>
        internal bool UsesFixedCellSize => SizeMode == QrSizeMode.FixedCell && Is2DFormat(Format);

        /// <summary>
        /// Record struct equality compares every field, so a change to any one encoding input
        /// forces a fresh encode.
        /// </summary>
        private readonly record struct MatrixSizeKey(
            string Content,
            BarcodeFormat Format,
            int Ecc,
            DataMatrixSize? SymbolSize,
            int Encoding,
            string MatrixContent,
            int Rows,
            int Columns,
            int DataMode);

        /// <summary>
        /// For example, a 21×21 matrix with 0.1 cells gives a 2.1 × 2.1 frame.
        /// </summary>
        protected override (double Width, double Height) GetCodeFrameDimensions(CodeMatrix matrix)
        {
            return UsesFixedCellSize
                ? (matrix.Width * CellWidth, matrix.Height * CellHeight)
                : base.GetCodeFrameDimensions(matrix);
        }

        internal bool TryGetMatrixDimensions(out int columns, out int rows)
        {
            columns = rows = 0;
            string content = GetEffectiveCodeContent();
            var key = new MatrixSizeKey(
                content,
                Format,
                DataMatrixErrorCorrectionLevel,
                DataMatrixSymbolSize,
                DataMatrixEncoding,
                UserDefineMatrixContent,
                UserDefineRows,
                UserDefineColumns,
                UserDefineDataMode);

            // On failure the key is left unchanged, so the next call retries. Only argument and
            // invalid-operation exceptions are caught; others propagate.
            if (_MatrixSizeKey != key)
            {
                try
                {
                    var matrix = _CreateDocumentMatrix(content);
                    _MatrixSize = (matrix.Width, matrix.Height);
                    _MatrixSizeKey = key;
                }
                catch (ArgumentException)
                {
                    return false;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }

            (columns, rows) = _MatrixSize;
            return columns > 0 && rows > 0;
        }

        /// <summary>
        /// Yields (0, 0) when the matrix cannot be encoded.
        /// </summary>
        protected override (double Width, double Height) GetCurrentCodeFrameDimensions()
        {
            return UsesFixedCellSize
                ? TryGetMatrixDimensions(out int columns, out int rows)
                    ? (columns * CellWidth, rows * CellHeight)
                    : (0, 0)
                : base.GetCurrentCodeFrameDimensions();
        }

        protected override (double Width, double Height) GetRectangleModulePitch(
            CodeMatrix matrix,
            double ratio)
        {
            // The ratio argument is unused in FixedCell mode.
            return UsesFixedCellSize
                ? (CellWidth, CellHeight)
                : base.GetRectangleModulePitch(matrix, ratio);
        }

        /// <summary>
        /// Returns false outside FixedCell, so the frame is not resized here. Otherwise each cell
        /// size is the target size over the module count; for example, width 4.2 over 21 columns
        /// gives 0.2. Both cells change under one undo step, which is why the fields are set
        /// directly and both property names are raised.
        /// </summary>
        protected override bool ResizeCodeFrame(double width, double height)
        {
            if (!UsesFixedCellSize)
            {
                return false;
            }

            if (!TryGetMatrixDimensions(out int columns, out int rows))
            {
                throw new InvalidOperationException("The code matrix is unavailable.");
            }

            double cellWidth = width / columns;
            double cellHeight = height / rows;
            if (_CellWidth.Equals(cellWidth) && _CellHeight.Equals(cellHeight))
            {
                return true;
            }

            SaveUndo();
            _CellWidth = cellWidth;
            _CellHeight = cellHeight;
            Invalidate();
            RaisePropertyChanged(nameof(CellWidth));
            RaisePropertyChanged(nameof(CellHeight));
            return true;
        }
    }
}

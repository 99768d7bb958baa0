/*
 * Wraps a native STEP reader plus a separate transfer-preparation object, and adds static helpers
 * that check, create and repair display triangulation on shapes. The constructor creates the
 * preparation first, then builds the reader in co-task memory; ApplyPreparedDisplay later hands
 * that preparation to native code together with a shape. The count and repair helpers throw on a
 * null or null-valued shape, while HasCompleteDisplayMesh and ApplyPreparedDisplay return false.
 * Dispose releases native state through _OnDispose and suppresses finalization.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt.Helper
{
    public unsafe partial class StepReader : IDisposable
    {
        /// <summary>
        /// Constructed in place in co-task memory by the constructor.
        /// </summary>
        private global::STEPControl_Reader* _Reader;
        /// <summary>
        /// Created before the reader and passed to native code by ApplyPreparedDisplay.
        /// </summary>
        private global::StepTransferPreparation* _Preparation;
        private bool _Ready;
        private string _LastError;
        private string _TransferStatistics;
        
        public string LastError => _LastError;
        
        /// <summary>Preserves the exact STEP geometry while taking a complete display carrier.</summary>
        public static bool ApplyDisplayCarrier(TopoDS_Shape exact, TopoDS_Shape carrier) => ApplyDisplayCarrier(exact, carrier, 0);

        /// <summary>Counts the faces of the shape that are missing display data.</summary>
        public static int MissingDisplayFaceCount(TopoDS_Shape shape)
        {
            // A wrapper holding a null shape throws just as a null reference does.
            if (null == shape || shape.IsNull()) throw new ArgumentNullException(nameof(shape));
            return CountStepMissingDisplayFaces((global::TopoDS_Shape*)shape.NativeInstance);
        }

        /// <summary>Repairs STEP faces whose display data failed using the supplied chord-error and angle precision.</summary>
        public static int RepairFailedDisplayFaces(TopoDS_Shape shape, double chordError, double angle)
        {
            // Both precisions must be finite and strictly positive; NaN, infinity, zero or a
            // negative value throws ArgumentException, as does a null shape.
            if (null == shape || shape.IsNull() || !double.IsFinite(chordError) || chordError <= 0.0 ||
                !double.IsFinite(angle) || angle <= 0.0)
                throw new ArgumentException("Invalid display repair request.");
            return RepairStepFailedDisplayFacesWithPrecision((global::TopoDS_Shape*)shape.NativeInstance, chordError, angle);
        }

        /// <summary>Repairs STEP faces whose display data failed.</summary>
        public static int RepairFailedDisplayFaces(TopoDS_Shape shape)
        {
            if (null == shape || shape.IsNull()) throw new ArgumentNullException(nameof(shape));
            return RepairStepFailedDisplayFaces((global::TopoDS_Shape*)shape.NativeInstance);
        }

        /// <summary>True when the shape is not null and has a complete triangulation.</summary>
        public static bool HasCompleteDisplayMesh(TopoDS_Shape shape)
        {
            // Short-circuits, so the native triangulation check runs only for a non-null shape.
            return null != shape && !ShapeIsNull((global::TopoDS_Shape*)shape.NativeInstance) &&
                HasCompleteTriangulation((global::TopoDS_Shape*)shape.NativeInstance);
        }

        /// <summary>Creates display triangulation for a STEP shape.</summary>
        public static string PrepareDisplayMesh(TopoDS_Shape shape, double deflection, double angle, bool parallel)
        {
            // Forwards with false for the final flag of the five-argument overload.
            return PrepareDisplayMesh(shape, deflection, angle, parallel, false);
        }

        public static string PrepareDisplayMesh(TopoDS_Shape shape, double deflection, double angle)
        {
            // Parallel defaults to true here.
            return PrepareDisplayMesh(shape, deflection, angle, true, false);
        }
        /// <summary>
        /// Creates a reader.
        /// </summary>
        public StepReader()
        {
            _Preparation = CreateStepTransferPreparation();
            // Native object will be created at _Reader
            var reader = (global::STEPControl_Reader*)Marshal.AllocCoTaskMem(sizeof(global::STEPControl_Reader));
            // If the native constructor throws, the raw block is freed and the exception rethrown,
            // so _Reader never points at unconstructed memory.
            try
            {
                *reader = new global::STEPControl_Reader();
            }
            catch
            {
                Marshal.FreeCoTaskMem((IntPtr)reader);
                throw;
            }
            _Reader = reader;
            GC.KeepAlive(this);
        }

        #region Destructor

        private void _Destructor()
        {
            
            _OnDispose();
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag is ignored; explicit and finalizer disposal release the same native state.
            _OnDispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        #endregion
        #region Methods

        public string TransferStatistics => _TransferStatistics;
        /// <summary>
        /// Passes 0.0 for both extra parameters; the overload below also fixes the thread count at
        /// 1.
        /// </summary>
        public TopoDS_Shape GetRootShape(int conversionThreads) => GetRootShape(conversionThreads, 0.0, 0.0);
        public TopoDS_Shape GetRootShape() => GetRootShape(1, 0.0, 0.0);
        public bool ApplyPreparedDisplay(TopoDS_Shape shape)
        {
            // An empty shape returns false without any native call.
            if (null == shape || shape.IsNull()) { GC.KeepAlive(this); return false; }
            // Uses the preparation built in the constructor.
            bool result = ApplyIndependentStepDisplay((global::TopoDS_Shape*)shape.NativeInstance, _Preparation);
            GC.KeepAlive(this);
            return result;
        }
        #endregion
    }
}

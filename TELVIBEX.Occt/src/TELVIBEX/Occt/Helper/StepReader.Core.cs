using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TELVIBEX.Occt.Helper
{
    public unsafe partial class StepReader
    {
        /// <summary>
        /// Reads a STEP file; false, with LastError set, when it cannot be read.
        /// </summary>
        public bool ReadFromFile(string path)
        {
            _Ready = false;
            _LastError = null;
            sbyte* nativePath = (sbyte*)Marshal.StringToCoTaskMemUTF8(path).ToPointer();
            try
            {
                _Ready = StepReader_ReadFile(_Reader, nativePath);
            }
            finally
            {
                Marshal.FreeCoTaskMem((IntPtr)nativePath);
            }
            if (!_Ready) _LastError = "The STEP file could not be read: " + path;
            GC.KeepAlive(this);
            return _Ready;
        }

        /// <summary>
        /// Transfers the roots read by ReadFromFile into one shape; null before a successful read.
        /// </summary>
        public TopoDS_Shape GetRootShape(int conversionThreads, double linearTolerance, double angularTolerance)
        {
            if (!_Ready) { GC.KeepAlive(this); return null; }
            global::TopoDS_Shape* shape = StepReader_TransferRoots(_Reader, _Preparation, Math.Max(1, conversionThreads), linearTolerance, angularTolerance);
            var counts = StepReader_DisplayCounts(shape);
            _TransferStatistics = $"faces={counts.Faces}; meshedFaces={counts.Meshed}; triangles={counts.Triangles}";
            GC.KeepAlive(this);
            return null == shape ? null : new TopoDS_Shape(shape);
        }

        /// <summary>
        /// Gives the exact shape the display triangulation of the carrier, face by face; the carrier
        /// may lack display data on at most missingFaces faces.
        /// </summary>
        public static bool ApplyDisplayCarrier(TopoDS_Shape exact, TopoDS_Shape carrier, int missingFaces)
        {
            if (null == exact || exact.IsNull() || null == carrier || carrier.IsNull()) return false;
            return StepReader_TransferDisplay((global::TopoDS_Shape*)exact.NativeInstance, (global::TopoDS_Shape*)carrier.NativeInstance, missingFaces);
        }

        /// <summary>
        /// Applies display data written by BRepExchange (a carrier with every face meshed).
        /// </summary>
        public static bool ApplyDisplayData(TopoDS_Shape exact, byte[] displayData)
        {
            using var carrier = BRepExchange.ReadBinary(displayData);
            return null != carrier && ApplyDisplayCarrier(exact, carrier, 0);
        }

        /// <summary>
        /// A shape that carries the display data of the shape, for storing apart from it.
        /// </summary>
        public static TopoDS_Shape CreateDisplayCarrier(TopoDS_Shape shape)
        {
            if (null == shape || shape.IsNull()) throw new ArgumentNullException(nameof(shape));
            return new TopoDS_Shape(StepReader_CreateDisplayCarrier((global::TopoDS_Shape*)shape.NativeInstance));
        }

        /// <summary>
        /// Triangulates the faces for display; the result is the native status text, or null.
        /// </summary>
        public static string PrepareDisplayMesh(TopoDS_Shape shape, double deflection, double angle, bool parallel, bool repair)
        {
            if (null == shape || shape.IsNull()) throw new ArgumentNullException(nameof(shape));
            sbyte* status = StepReader_PrepareDisplayMesh((global::TopoDS_Shape*)shape.NativeInstance, deflection, angle, parallel, repair);
            GC.KeepAlive(shape);
            return null == status ? null : new string(status);
        }

        /// <summary>
        /// Faces, meshed faces, triangles and nodes of the shape's display data, as one line.
        /// </summary>
        public static string DisplayMeshStatistics(TopoDS_Shape shape)
        {
            if (null == shape || shape.IsNull()) return "faces=0; meshedFaces=0; triangles=0; nodes=0";
            var counts = StepReader_DisplayCounts((global::TopoDS_Shape*)shape.NativeInstance);
            return $"faces={counts.Faces}; meshedFaces={counts.Meshed}; triangles={counts.Triangles}; nodes={counts.Nodes}";
        }

        /// <summary>
        /// True when the shape already has complete display data, so meshing it again at this
        /// deflection and angle would give nothing new.
        /// </summary>
        public static bool IsDisplayMeshReusable(TopoDS_Shape shape, double deflection, double angle)
        {
            if (!(deflection > 0.0) || !(angle > 0.0)) return false;
            if (null == shape || shape.IsNull()) return false;
            var counts = StepReader_DisplayCounts((global::TopoDS_Shape*)shape.NativeInstance);
            return 0 < counts.Faces && counts.Meshed == counts.Faces;
        }

        /// <summary>
        /// This process's memory and processor use, as one line for the timing logs.
        /// </summary>
        public static string ProcessResourceUsage()
        {
            using var process = Process.GetCurrentProcess();
            return $"workingSetMB={process.WorkingSet64 / (1024 * 1024)}; privateMB={process.PrivateMemorySize64 / (1024 * 1024)}; " +
                $"peakWorkingSetMB={process.PeakWorkingSet64 / (1024 * 1024)}; cpuMs={(long)process.TotalProcessorTime.TotalMilliseconds}";
        }

        /// <summary>
        /// The worker side of an isolated import: converts the file named in source.txt of the job
        /// directory. A STEP file gives model.brep (the exact shape, marked complete by
        /// exact-ready.txt), display.global.brep (the meshed shape) and display.brep (its display
        /// carrier); a file in BRepExchange form comes back unchanged as model.brep and is meshed
        /// again. result.json reports the outcome. Returns 0 on success and 1 on failure.
        /// </summary>
        public static int RunIsolatedImportWorker(string jobDirectory)
        {
            string resultFile = Path.Combine(jobDirectory, "result.json");
            try
            {
                string source = File.ReadAllText(Path.Combine(jobDirectory, "source.txt")).Trim();
                File.AppendAllText(Path.Combine(jobDirectory, "timing.log"), "worker: " + ProcessResourceUsage());
                byte[] sourceData = File.ReadAllBytes(source);
                TopoDS_Shape shape = BRepExchange.ReadBinary(sourceData);
                bool exactGiven = null != shape;
                if (!exactGiven)
                {
                    using var reader = new StepReader();
                    if (!reader.ReadFromFile(source)) return _WorkerResult(resultFile, false, reader.LastError, 0);
                    shape = reader.GetRootShape();
                }
                using (shape)
                {
                    if (null == shape || shape.IsNull()) return _WorkerResult(resultFile, false, "The file holds no shape.", 0);
                    // The exact file is complete before exact-ready.txt marks it, so the parent can
                    // decode it while the display is still meshed; exact data given comes back as is.
                    File.WriteAllBytes(Path.Combine(jobDirectory, "model.brep"), exactGiven ? sourceData : BRepExchange.WriteBinary(shape, false));
                    File.WriteAllText(Path.Combine(jobDirectory, "exact-ready.txt"), "ready");
                    PrepareDisplayMesh(shape, 0.1, 0.5, true, true);
                    int missing = MissingDisplayFaceCount(shape);
                    File.WriteAllBytes(Path.Combine(jobDirectory, "display.global.brep"), BRepExchange.WriteBinary(shape, true));
                    using var carrier = CreateDisplayCarrier(shape);
                    File.WriteAllBytes(Path.Combine(jobDirectory, "display.brep"), BRepExchange.WriteBinary(carrier, true));
                    return _WorkerResult(resultFile, true, null, missing);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return _WorkerResult(resultFile, false, e.Message, 0);
            }
        }

        private static int _WorkerResult(string resultFile, bool success, string error, int missingFaces)
        {
            File.WriteAllText(resultFile, JsonSerializer.Serialize(new { Success = success, Error = error, DisplayMissingFaces = missingFaces }));
            return success ? 0 : 1;
        }

        /// <summary>
        /// Destroys the native reader and frees its memory, then the preparation; repeated calls do
        /// nothing.
        /// </summary>
        private void _OnDispose()
        {
            if (null != _Reader)
            {
                STEPControl_Reader_Destructor(_Reader);
                Marshal.FreeCoTaskMem((IntPtr)_Reader);
                _Reader = null;
            }
            if (null != _Preparation)
            {
                DeleteStepTransferPreparation(_Preparation);
                _Preparation = null;
            }
        }
    }
}

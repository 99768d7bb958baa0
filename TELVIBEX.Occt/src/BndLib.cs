using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary />
    public abstract unsafe class BndLibBase : System.IDisposable
    {
        /// <summary>
        /// Pointer to the native C++ instance.
        /// </summary>
        protected global::BndLib* _NativeInstance;

        /// <summary />
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// For derivatives to contsruct a not fully initialized instance.
        /// </summary>
        public enum InitMode { Uninitialized }

        /// <summary />
        protected virtual void DeleteInstance()
        {
            // Copy before deleting so the field can be nulled afterwards. A repeated release then
            // deletes nothing.
            global::BndLib* instanceToDelete = _NativeInstance;
            if (instanceToDelete != null)
            {
                Module1.aiop(instanceToDelete);
                _NativeInstance = null;
            }
        }

        /// <summary />
        /// <param name="instance">The native instance pointer.</param>
        /// <param name="deleteOnFinalize">True to delete the native instance when this instance is destroyed or disposed.</param>
        public BndLibBase(global::BndLib* instance, bool deleteOnFinalize)
        {
            // The true default is always replaced by deleteOnFinalize, which decides whether
            // release deletes the native object.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary />
        /// <param name="init">Marker to create an unitialized instance.</param>
        public BndLibBase(InitMode init)
        {
            // No native object and ownership preset to true. The wrapper reports itself as
            // disposed until a derived class stores a pointer.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary />
        ~BndLibBase()
        {
            // Runs only when Dispose was not called, and follows the same release path.
            Destruct();
        }

        private void Destruct()
        {
            ReleaseNative();
        }

        private void ReleaseNative()
        {
            // Owners delete. Non-owners only forget the pointer, leaving the native object alive.
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Determines whether the underlying native instance has been deleted or is dangling.
        /// </summary>
        /// <returns>True if the underlying native instance has been deleted or is dangling.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            // True for any wrapper after release, whether or not it owned the native object.
            return (this == null || _NativeInstance == null);
        }

        /// <summary>
        /// Evaluates the equality of the instance and another object.
        /// </summary>
        /// <param name="obj">Object to compare.</param>
        /// <returns>True when the objects represent that same native instance.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // obj must be of this runtime type or derived from it. Null gives false.
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                // Equality of native addresses, so wrappers created separately around one object
                // compare equal.
                return (_NativeInstance == ((BndLibBase)obj)._NativeInstance);
            }
            return false;
        }

        /// <summary />
        /// <returns />
        public override int GetHashCode()
        {
            // The low 32 bits of the native address on 64-bit, e.g. 0x100000010 hashes to 16. It
            // changes to 0 once disposed.
            return unchecked((int)(_NativeInstance));
        }

        /// <summary />
        /// <param name="disposing" />
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // disposing is ignored. Dispose and the finalizer behave the same.
            ReleaseNative();
        }

        /// <summary>
        /// Explicitly disposes the managed instance and deletes the underlying native instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Suppressed after release because nothing remains for the finalizer. A second Dispose
            // is a no-op.
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    } // class BndLibBase

    /// <summary>
    ///***********************************<br></br>
    /// Description<br></br>
    /// This library implements functions for long<br></br>
    /// computation of box;<br></br>
    /// - Builds the box of Lines, Circles, Ellipses<br></br>
    /// Hyperboles and Parabolas<br></br>
    /// - Builds the box of Surfaces<br></br>
    ///***********************************<br></br>
    /// </summary>
    public sealed unsafe class BndLib : BndLibBase
    {
        /// <summary />
        /// <param name="nativeInstance">The native <c>Standard::Handle</c> handle.</param>
        public BndLib(global::BndLib* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary />
        /// <param name="nativeInstance">The native <c>Standard::Handle</c> handle.</param>
        public BndLib(void* nativeInstance) : base((global::BndLib *)nativeInstance, true)
        {
        }

        /// <summary>
        /// Obtains the native <c>Standard::Handle</c> pointer.
        /// </summary>
        public global::BndLib* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Add the bounding box of <paramref name="P"/> to the
        /// box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// </summary>
        /// <param name="P">torus.</param>
        /// <param name="UMin">parameter in the u direction.</param>
        /// <param name="UMax">parameter in the u direction.</param>
        /// <param name="VMin">parameter in the v direction.</param>
        /// <param name="VMax">parameter in the v direction.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the torus and the box.</param>
        /// <param name="B">updated bounding box.</param>
        public static void Add(gp_Torus P, double UMin, double UMax, double VMin, double VMax, double Tol, Bnd_Box B)
        {
            // Nothing is returned. The box is accumulated into B, and neither P nor B may be null
            // because their NativeInstance is read unchecked. For example, with Xmin 0, Xmax 10
            // and Tol 0.01 the allowed difference from the summary is 0.01*0.5*10 = 0.05.
            Module1.akjn(P.NativeInstance, UMin, UMax, VMin, VMax, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="P"/> to the
        /// box B.
        /// </summary>
        /// <param name="P">torus.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the torus and the box.</param>
        /// <param name="B">updated bounding box.</param>
        public static void Add(gp_Torus P, double Tol, Bnd_Box B)
        {
            Module1.akjn(P.NativeInstance, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="S"/> to the
        /// box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5</summary>
        /// <param name="S">sphere.</param>
        /// <param name="UMin">parameter in the u direction.</param>
        /// <param name="UMax">parameter in the u direction.</param>
        /// <param name="VMin">parameter in the v direction.</param>
        /// <param name="VMax">parameter in the v direction.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the sphere and the box.</param>
        /// <param name="B">updated bounding box.</param>
        public static void Add(gp_Sphere S, double UMin, double UMax, double VMin, double VMax, double Tol, Bnd_Box B)
        {
            Module1.akjn(S.NativeInstance, UMin, UMax, VMin, VMax, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="S"/> to the box B.
        /// </summary>
        /// <param name="S">sphere.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the sphere and the box.</param>
        /// <param name="B">updated bounding box.</param>
        public static void Add(gp_Sphere S, double Tol, Bnd_Box B)
        {
            Module1.akjn(S.NativeInstance, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="S"/> to the
        /// box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5</summary>
        /// <param name="S">cone.</param>
        /// <param name="VMin">parameter in the v direction.</param>
        /// <param name="VMax">parameter in the v direction.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the cone and the box.</param>
        /// <param name="B">updated bounding box.</param>
        public static void Add(gp_Cone S, double VMin, double VMax, double Tol, Bnd_Box B)
        {
            // Differs from the cone overload below only by having no U bounds, so the argument
            // count selects the variant.
            Module1.akjn(S.NativeInstance, VMin, VMax, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="S"/> to the
        /// box B.
        /// </summary>
        /// <param name="S">cone.</param>
        /// <param name="UMin">parameter in the u direction.</param>
        /// <param name="UMax">parameter in the u direction.</param>
        /// <param name="VMin">parameter in the v direction.</param>
        /// <param name="VMax">parameter in the v direction.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the cone and the box.</param>
        /// <param name="B">updated bounding box.</param>
        public static void Add(gp_Cone S, double UMin, double UMax, double VMin, double VMax, double Tol, Bnd_Box B)
        {
            Module1.akjn(S.NativeInstance, UMin, UMax, VMin, VMax, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="S"/> to the
        /// box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5</summary>
        /// <param name="S">cylinder.</param>
        /// <param name="VMin">parameter in the v direction.</param>
        /// <param name="VMax">parameter in the v direction.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the cylinder and the box.</param>
        /// <param name="B">updated bounding box.</param>
        public static void Add(gp_Cylinder S, double VMin, double VMax, double Tol, Bnd_Box B)
        {
            Module1.akjn(S.NativeInstance, VMin, VMax, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="S"/> to the
        /// box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5</summary>
        /// <param name="S">cylinder.</param>
        /// <param name="UMin">parameter in the u direction.</param>
        /// <param name="UMax">parameter in the u direction.</param>
        /// <param name="VMin">parameter in the v direction.</param>
        /// <param name="VMax">parameter in the v direction.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the cylinder and the box.</param>
        /// <param name="B">updated bounding box.</param>
        public static void Add(gp_Cylinder S, double UMin, double UMax, double VMin, double VMax, double Tol, Bnd_Box B)
        {
            Module1.akjn(S.NativeInstance, UMin, UMax, VMin, VMax, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="H"/> to the box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// if Tol is greater than 0.25, the box is infinite.<br></br>
        /// </summary>
        /// <param name="H">hyperbola.</param>
        /// <param name="P1">parameter of the the first point of the trimmed curve.</param>
        /// <param name="P2">parameter of the last point of the last point of the trimmed curve.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Hypr2d H, double P1, double P2, double Tol, Bnd_Box2d B)
        {
            // 2d curves take a Bnd_Box2d, and 3d curves take a Bnd_Box. Passing the wrong box kind
            // does not compile.
            Module1.akjn(H.NativeInstance, P1, P2, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="H"/> to the box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// if Tol is greater than 0.25, the box is infinite.<br></br>
        /// </summary>
        /// <param name="H">hyperbola.</param>
        /// <param name="P1">parameter of the the first point of the trimmed curve.</param>
        /// <param name="P2">parameter of the last point of the last point of the trimmed curve.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Hypr H, double P1, double P2, double Tol, Bnd_Box B)
        {
            Module1.akjn(H.NativeInstance, P1, P2, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="P"/> to the box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// </summary>
        /// <param name="P">parabola.</param>
        /// <param name="P1">parameter of the the first point of the trimmed curve.</param>
        /// <param name="P2">parameter of the last point of the last point of the trimmed curve.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Parab2d P, double P1, double P2, double Tol, Bnd_Box2d B)
        {
            Module1.akjn(P.NativeInstance, P1, P2, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="P"/> to the box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// </summary>
        /// <param name="P">parabola.</param>
        /// <param name="P1">parameter of the the first point of the trimmed curve.</param>
        /// <param name="P2">parameter of the last point of the last point of the trimmed curve.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Parab P, double P1, double P2, double Tol, Bnd_Box B)
        {
            Module1.akjn(P.NativeInstance, P1, P2, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="C"/> to the box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// </summary>
        /// <param name="C">ellipse.</param>
        /// <param name="P1">parameter of the the first point of the trimmed curve.</param>
        /// <param name="P2">parameter of the last point of the last point of the trimmed curve.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Elips2d C, double P1, double P2, double Tol, Bnd_Box2d B)
        {
            Module1.akjn(C.NativeInstance, P1, P2, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="C"/> to the
        /// box B. The elips is supposed to be closed.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// </summary>
        /// <param name="C">elips.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Elips2d C, double Tol, Bnd_Box2d B)
        {
            Module1.akjn(C.NativeInstance, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="C"/> to the box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// </summary>
        /// <param name="C">elips.</param>
        /// <param name="P1">parameter of the the first point of the trimmed curve.</param>
        /// <param name="P2">parameter of the last point of the last point of the trimmed curve.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Elips C, double P1, double P2, double Tol, Bnd_Box B)
        {
            Module1.akjn(C.NativeInstance, P1, P2, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="C"/> to the box B.
        /// The ellipse is supposed to be closed.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// </summary>
        /// <param name="C">elips.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Elips C, double Tol, Bnd_Box B)
        {
            Module1.akjn(C.NativeInstance, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="C"/> to the box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// </summary>
        /// <param name="C">circle.</param>
        /// <param name="P1">parameter of the the first point of the trimmed curve.</param>
        /// <param name="P2">parameter of the last point of the last point of the trimmed curve.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Circ2d C, double P1, double P2, double Tol, Bnd_Box2d B)
        {
            Module1.akjn(C.NativeInstance, P1, P2, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="C"/> to the
        /// box B. The circle is supposed to be closed.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// </summary>
        /// <param name="C">circle.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Circ2d C, double Tol, Bnd_Box2d B)
        {
            Module1.akjn(C.NativeInstance, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="C"/> to the box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// </summary>
        /// <param name="C">circle.</param>
        /// <param name="P1">parameter of the the first point of the trimmed curve.</param>
        /// <param name="P2">parameter of the last point of the last point of the trimmed curve.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Circ C, double P1, double P2, double Tol, Bnd_Box B)
        {
            Module1.akjn(C.NativeInstance, P1, P2, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="C"/> to the
        /// box B. The circle is supposed to be closed.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// </summary>
        /// <param name="C">circle.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Circ C, double Tol, Bnd_Box B)
        {
            Module1.akjn(C.NativeInstance, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="L"/> to the box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// </summary>
        /// <param name="L">line.</param>
        /// <param name="P1">parameter of the the first point of the segment.</param>
        /// <param name="P2">parameter of the last point of the segment.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Lin2d L, double P1, double P2, double Tol, Bnd_Box2d B)
        {
            // P1 and P2 bound the segment on the line. With Xmin 0, Xmax 4 and Tol 0.5 the allowed
            // difference is 0.5*0.5*4 = 1.
            Module1.akjn(L.NativeInstance, P1, P2, Tol, B.NativeInstance);
        }

        /// <summary>
        /// Add the bounding box of <paramref name="L"/> to the box B.
        /// if <c>gp::Resolution&lt;paramref name="Tol"/>;</c> each coordinate of location (Xmax+Xmin)*0.5<br></br>
        /// of each corner can differ by not more than: <paramref name="Tol"/>*0.5*(Xmax-Xmin),<br></br>
        /// where Xmin, Xmax are bounds of B.<br></br>
        /// </summary>
        /// <param name="L">line.</param>
        /// <param name="P1">parameter of the the first point of the segment.</param>
        /// <param name="P2">parameter of the last point of the last point of the segment.</param>
        /// <param name="Tol">relative criteria to estimate the gap between the curved part of the parameter and the segment (P1,P2).</param>
        /// <param name="B">bounding box to be updated.</param>
        public static void Add(gp_Lin L, double P1, double P2, double Tol, Bnd_Box B)
        {
            Module1.akjn(L.NativeInstance, P1, P2, Tol, B.NativeInstance);
        }
    } // class BndLib

    /// <summary />
    public abstract unsafe class Add2dCurveBase : System.IDisposable
    {
        /// <summary>
        /// Pointer to the native C++ instance.
        /// </summary>
        private protected global::BndLib_Add2dCurve* _NativeInstance;

        /// <summary />
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// For derivatives to contsruct a not fully initialized instance.
        /// </summary>
        public enum InitMode { Uninitialized }

        /// <summary />
        protected virtual void DeleteInstance()
        {
            // Copy, delete once, then null the field, so a later Dispose or finalizer finds
            // nothing to delete.
            global::BndLib_Add2dCurve* instanceToDelete = _NativeInstance;
            if (instanceToDelete != null)
            {
                Module1.aiop(instanceToDelete);
                _NativeInstance = null;
            }
        }

        /// <summary />
        /// <param name="instance">The native instance pointer.</param>
        /// <param name="deleteOnFinalize">True to delete the native instance when this instance is destroyed or disposed.</param>
        internal Add2dCurveBase(global::BndLib_Add2dCurve* instance, bool deleteOnFinalize)
        {
            // The initial true is overwritten. Ownership follows deleteOnFinalize only.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary />
        /// <param name="init">Marker to create an unitialized instance.</param>
        public Add2dCurveBase(InitMode init)
        {
            // An uninitialised wrapper holds null and reports itself as disposed until a derived
            // class assigns a pointer.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary />
        ~Add2dCurveBase()
        {
            Destruct();
        }

        private void Destruct()
        {
            ReleaseNative();
        }

        private void ReleaseNative()
        {
            if (this != null && _NativeInstance != null)
            {
                // Only an owning wrapper deletes. A borrowed native object outlives this wrapper.
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // Nulled in both cases, so IsDisposed becomes true for borrowed wrappers too.
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Determines whether the underlying native instance has been deleted or is dangling.
        /// </summary>
        /// <returns>True if the underlying native instance has been deleted or is dangling.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return (this == null || _NativeInstance == null);
        }

        /// <summary>
        /// Evaluates the equality of the instance and another object.
        /// </summary>
        /// <param name="obj">Object to compare.</param>
        /// <returns>True when the objects represent that same native instance.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                // Compares native addresses, not wrapper references.
                return (_NativeInstance == ((Add2dCurveBase)obj)._NativeInstance);
            }
            return false;
        }

        /// <summary />
        /// <returns />
        public override int GetHashCode()
        {
            // Truncated address hash that agrees with Equals. It becomes 0 after release.
            return unchecked((int)(_NativeInstance));
        }

        /// <summary />
        /// <param name="disposing" />
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The disposing flag is unused. Both paths release the native object the same way.
            ReleaseNative();
        }

        /// <summary>
        /// Explicitly disposes the managed instance and deletes the underlying native instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization after release. Repeated Dispose calls find null and do
            // nothing.
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    } // class Add2dCurveBase
} // namespace TELVIBEX.Occt

using System;
using System.Runtime.CompilerServices;
using System.Resources;


namespace TELVIBEX.Occt
{
    public partial class BRepFeat_Form : TELVIBEX.Occt.BRepBuilderAPI_MakeShape
    {
        /// <summary>
        /// Return native instance.
        /// This function is mostly used internally by the toolkit and can be ignored by the user.
        /// </summary>
        public unsafe global::BRepFeat_Form* NativeInstance
        {
            get
            {
                // Reinterprets the base pointer as BRepFeat_Form; valid only while the wrapped
                // object is one.
                return (global::BRepFeat_Form*)this._NativeInstance;
            }
        }
        #region Methods
        /// <summary>
        /// Set validity Flag outside
        /// (BRepFeat_Facilities Caution, No test done if done=false by user)
        /// </summary>
        public unsafe void BasisShapeValid()
        {
            *(sbyte*)((IntPtr)this.NativeInstance + 240) = 1;
            // The byte at offset 240 was just set to 1 directly in native memory. No native setter
            // or check runs, and nothing here sets it back to 0.
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// set validity Flag outside
        /// 				 (BRepFeat_Facilities Caution, No test done if done=false by user)
        /// </summary>
        public unsafe void GeneratedShapeValid()
        {
            *(sbyte*)((IntPtr)this.NativeInstance + 242) = 1;
            // Same direct write, at offset 242.
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// set validity Flag outside
        /// 				 (BRepFeat_Facilities Caution, No test done if done=false by user)
        /// </summary>
        public unsafe void ShapeFromValid()
        {
            *(sbyte*)((IntPtr)this.NativeInstance + 243) = 1;
            // Same direct write, at offset 243.
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// set validity Flag outside
        /// 				 (BRepFeat_Facilities Caution, No test done if done=false by user)
        /// </summary>
        public unsafe void ShapeUntilValid()
        {
            *(sbyte*)((IntPtr)this.NativeInstance + 244) = 1;
            // Same direct write, at offset 244.
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// set validity Flag outside
        /// 				 (BRepFeat_Facilities Caution, No test done if done=false by user)
        /// </summary>
        public unsafe void GluedFacesValid()
        {
            *(sbyte*)((IntPtr)this.NativeInstance + 245) = 1;
            // Same direct write, at offset 245.
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// set validity Flag outside
        /// (BRepFeat_Facilities Caution, No test done if done=false by user)
        /// </summary>
        public unsafe void SketchFaceValid()
        {
            *(sbyte*)((IntPtr)this.NativeInstance + 241) = 1;
            // Offset 241 sits between BasisShapeValid and GeneratedShapeValid, even though this
            // method comes later in the file.
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// set validity Flag outside
        /// (BRepFeat_Facilities Caution, No test done if done=false by user)
        /// </summary>
        public unsafe void PerfSelectionValid()
        {
            *(sbyte*)((IntPtr)this.NativeInstance + 246) = 1;
            // Same direct write, at offset 246; each flag has its own byte.
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Return the current status error
        /// </summary>
        public unsafe TELVIBEX.Occt.BRepFeat_StatusError CurrentStatusError()
        {
            var ret = NativeCurrentStatusError((global::BRepFeat_Form*)this.NativeInstance);
            System.GC.KeepAlive(this);
            // The native int maps onto BRepFeat_StatusError by number.
            return (TELVIBEX.Occt.BRepFeat_StatusError)ret;
        }
        #endregion
    }
}

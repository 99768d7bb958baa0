using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;

namespace TELVIBEX.Occt {
    /// <summary>
    /// No available documentation.
    /// </summary>
    public sealed unsafe class SelectMgr_ToleranceMap : NativeToleranceMapBase {
        /// <summary>
        /// Borrows the native map; disposing this wrapper never frees it.
        /// </summary>
        public SelectMgr_ToleranceMap(global::SelectMgr_ToleranceMap* nativeInstance)
            : base(nativeInstance, false)
        {
        }
        
        public SelectMgr_ToleranceMap(global::SelectMgr_ToleranceMap* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }
        
        public new global::SelectMgr_ToleranceMap* NativeInstance
        {
            get
            {
                return (global::SelectMgr_ToleranceMap*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// @return a maximal tolerance; a default tolerance will be taken into account if there is no custom one
        /// </summary>
        public int Tolerance()
        {
            int __ret = 0;
            global::SelectMgr_ToleranceMap* __native = (global::SelectMgr_ToleranceMap*)(_NativeInstance);
            {
                // A negative default means no default is set; then 2 is returned whatever the
                // custom value.
                if (__native->myDefTolerance < 0)
                {
                    __ret = 2;
                }
                else
                {
                    int curTol = __native->myCurTolerance;
                    // The custom value is added to the default, not substituted: default 2 and
                    // custom 3 give 5; custom -1 gives 2.
                    __ret = (curTol < 0) ? __native->myDefTolerance : curTol + __native->myDefTolerance;
                }
            }
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Sets customized tolerance.
        /// </summary>
        public void SetCustomTolerance(int theTolerance)
        {
            ((global::SelectMgr_ToleranceMap*)_NativeInstance)->myCurTolerance = theTolerance;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Resets customized tolerance to the minimal pixel-level tolerance applied by default for selection of objects with small depth.
        /// </summary>
        public void ResetDefaults()
        {
            ((global::SelectMgr_ToleranceMap*)_NativeInstance)->myCurTolerance = -1;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// @return customized tolerance
        /// </summary>
        public int CustomTolerance()
        {
            int ret = ((global::SelectMgr_ToleranceMap*)_NativeInstance)->myCurTolerance;
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// @return Standart_True if custom tolerance is set; Standart_False otherwise, in that case myDefTolerance will be applied
        /// </summary>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsCustomTolSet()
        {
            bool __ret = false;
            global::SelectMgr_ToleranceMap* __native = (global::SelectMgr_ToleranceMap*)(_NativeInstance);
            {
                // Zero counts as not set; Tolerance then returns default + 0, the same result as
                // with no custom value.
                __ret = __native->myCurTolerance > 0;
            }
            GC.KeepAlive(this);
            return __ret;
        }
    }
}

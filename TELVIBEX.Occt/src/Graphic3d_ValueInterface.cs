using System;

namespace TELVIBEX.Occt;

/// <summary>
/// Base class for values to be stored in global dictionary
/// </summary>
public class Graphic3d_ValueInterface : NativeValueBase  
  {
  /// <summary>
  ///  Base class for values to be stored in global dictionary
  /// </summary>
    public Graphic3d_ValueInterface() : base(InitMode.Uninitialized)  
      { 
        // The native class is abstract, so this constructor always throws. The finally block
        // disposes first, which does nothing because no instance was ever assigned.
        bool succeeded = false;
        try
          {
            throw new System.NotImplementedException("Native class is abstract");
          }
        finally
          {
            if (!succeeded)
              {
                Dispose(true); 
              }        
          }
       }

    /// <summary>
    /// This is a non-owning wrap. Pass deleteOnFinalize true to make disposal delete the instance.
    /// </summary>
    public unsafe Graphic3d_ValueInterface(global::Graphic3d_ValueInterface* nativeInstance) : base(nativeInstance, false) {  }
    public unsafe Graphic3d_ValueInterface(global::Graphic3d_ValueInterface* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {  }

    public unsafe global::Graphic3d_ValueInterface* NativeInstance
      {
       get
        {
          return _NativeInstance;
        }
      }
  }

/*
 * Wraps a native primitive array in a managed object. Its methods either read fields straight from
 * native memory at fixed byte offsets or pass the native pointer, cast from the inherited
 * _NativeInstance, to routines on Module1. Vertex, edge and bound calls all act on the same native
 * object, so their effects build on one another in call order. The multi-index edge helpers are
 * plain sequences of single native calls. Each method ends with GC.KeepAlive so the wrapper stays
 * reachable until the native work has returned. CreateDowncasted turns a raw pointer into a
 * wrapper of the first derived class whose type test it passes, or into a base wrapper otherwise.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

///<summary>
/// Base class to store groups of primitives of well-known types, and ready to be passed to dedicated Workspace for rendering.
/// </summary>
public class Graphic3d_ArrayOfPrimitives : Standard_Transient  
  {
    /// <summary>
    /// The pointer goes to the Standard_Transient base unchanged. This class declares no fields of
    /// its own, so all state lives in the base and in native memory.
    /// </summary>
    public unsafe Graphic3d_ArrayOfPrimitives(global::Graphic3d_ArrayOfPrimitives* nativeInstance) : base((global::Standard_Transient*) nativeInstance) {  }

    /// <summary>
    /// Typed view of the pointer held by the base. Reading it does not keep the wrapper alive, so a
    /// caller that passes it on to native code must keep a reference to the wrapper until that code
    /// returns.
    /// </summary>
    public unsafe global::Graphic3d_ArrayOfPrimitives* NativeInstance
      {
       get
        {
          return ((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance);
        }
      }

///<summary>
/// Returns TOPA type
/// </summary>
    public unsafe Graphic3d_TypeOfPrimitiveArray Type()
      {
        // The primitive type is read as an int at byte offset 48 of the native object rather than
        // through a native call, so this offset must match the native layout. The int is cast to
        // the enum without any range check.
        int ret_val = (*(int*)(((nint)_NativeInstance)+48));
        GC.KeepAlive(this);

        return (Graphic3d_TypeOfPrimitiveArray)ret_val;
      }

///<summary>
/// Returns topa type as string
/// </summary>
    public unsafe string StringType()
      {
        // The native routine returns a pointer to a null-terminated 8-bit string. Nothing here
        // frees that buffer.
        sbyte* ret_val = Module1.aoxi((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance);
        GC.KeepAlive(this);

        // new string(sbyte*) copies the bytes up to the terminator into a fresh managed string, so
        // the result no longer depends on the native buffer.
        return new string(ret_val);
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasVertexNormals()
      {
        // Attribute presence is read as an int flag from native memory: normals at offset 20,
        // texels at 24 and colors at 28. Any nonzero value counts as present.
        bool ret_val = (*(int*) (((nint)_NativeInstance)+20) != 0);
        GC.KeepAlive(this);

        return ret_val;
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasVertexColors()
      {
        // Same flag test as HasVertexNormals, at offset 28.
        bool ret_val = (*(int*) (((nint)_NativeInstance)+28) != 0);
        GC.KeepAlive(this);

        return ret_val;
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasVertexTexels()
      {
        // Same flag test, at offset 24, which lies between the normals and colors flags.
        bool ret_val = (*(int*) (((nint)_NativeInstance)+24) != 0);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int VertexNumberAllocated()
      {
        // Forwarded to xvp. The count comes straight from the native object on every call, with no
        // managed caching.
        int ret_val = Module1.xvp((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int ItemNumber()
      {
        // Forwarded to aoxh. Nothing is computed on the managed side.
        int ret_val = Module1.aoxh((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsValid()
      {
        // The validity test is decided entirely by aoxg, and its bool is passed back as is.
        bool ret_val = Module1.aoxg((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddVertex(double theX, double theY, double theZ, double theNX, double theNY, double theNZ, double theTX, double theTY)
      {
        // All AddVertex overloads call the same native entry xvj and differ only in their argument
        // lists. This one supplies position, normal and texel together, and the int result is
        // returned unchanged.
        int ret_val = Module1.xvj((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theX, theY, theZ, theNX, theNY, theNZ, theTX, theTY);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddVertex(double theX, double theY, double theZ, double theTX, double theTY)
      {
        // Position plus texel coordinates, with no normal.
        int ret_val = Module1.xvj((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theX, theY, theZ, theTX, theTY);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddVertex(double theX, double theY, double theZ, double theNX, double theNY, double theNZ)
      {
        // Position plus normal, with no texel.
        int ret_val = Module1.xvj((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theX, theY, theZ, theNX, theNY, theNZ);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddVertex(double theX, double theY, double theZ)
      {
        // Position only. Any other per-vertex attributes are left to the native side.
        int ret_val = Module1.xvj((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theX, theY, theZ);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddVertex(Graphic3d_Vec3 theVertex)
      {
        // Only the native pointer of the Graphic3d_Vec3 wrapper takes part in the call.
        int ret_val = Module1.xvj((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theVertex.NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe void SetVertice(int theIndex, float theX, float theY, float theZ)
      {
        // Unlike AddVertex, this takes float coordinates, so callers holding doubles must narrow
        // them first. The index is not range-checked here.
        Module1.xvi((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theIndex, theX, theY, theZ);
        GC.KeepAlive(this);
      }

    public unsafe void SetVertexColor(int theIndex, int theColor32)
      {
        // Every SetVertexColor overload reaches xvh. This one passes a packed 32-bit color as a
        // single int.
        Module1.xvh((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theIndex, theColor32);
        GC.KeepAlive(this);
      }

    public unsafe void SetVertexColor(int theIndex, Graphic3d_Vec4ub theColor)
      {
        // The four-byte color vector is passed by its native pointer.
        Module1.xvh((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theIndex, theColor.NativeInstance);
        GC.KeepAlive(this);
      }

    public unsafe void SetVertexColor(int theIndex, double theR, double theG, double theB)
      {
        // The color components go through as three doubles.
        Module1.xvh((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theIndex, theR, theG, theB);
        GC.KeepAlive(this);
      }

    public unsafe void SetVertexColor(int theIndex, Quantity_Color theColor)
      {
        // The Quantity_Color wrapper contributes only its native pointer.
        Module1.xvh((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theIndex, theColor.NativeInstance);
        GC.KeepAlive(this);
      }

    public unsafe void SetVertexNormal(int theIndex, double theNX, double theNY, double theNZ)
      {
        // Writes the normal for the vertex at theIndex through xvg. No index check is made on the
        // managed side.
        Module1.xvg((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theIndex, theNX, theNY, theNZ);
        GC.KeepAlive(this);
      }

    public unsafe void SetVertexTexel(int theIndex, double theTX, double theTY)
      {
        // Writes the texel for the vertex at theIndex through xvf.
        Module1.xvf((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theIndex, theTX, theTY);
        GC.KeepAlive(this);
      }

    public unsafe void VertexColor(int theIndex, Graphic3d_Vec4ub theColor)
      {
        // The method returns nothing, so any result from xvc can only come back through the
        // Graphic3d_Vec4ub whose native pointer is passed.
        Module1.xvc((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theIndex, theColor.NativeInstance);
        GC.KeepAlive(this);
      }

    public unsafe int EdgeNumber()
      {
        // Forwarded to xuz.
        int ret_val = Module1.xuz((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int EdgeNumberAllocated()
      {
        // Forwarded to xuw.
        int ret_val = Module1.xuw((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int Edge(int theRank)
      {
        // theRank is handed to aoxf unchecked.
        int ret_val = Module1.aoxf((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theRank);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddEdge(int theVertexIndex)
      {
        // Returns aoxe's result for a single index. The AddEdges overloads below are built from
        // repeated calls to this same routine.
        int ret_val = Module1.aoxe((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theVertexIndex);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddEdges(int theVertexIndex1, int theVertexIndex2, int theVertexIndex3, int theVertexIndex4)
      {
        // Issues one aoxe call per index, in argument order, and keeps only the last call's
        // result. For indices 5, 6, 7 and 8 the calls run with 5, then 6, then 7, then 8, and the
        // value from the call with 8 is returned.
        global::Graphic3d_ArrayOfPrimitives* _this = (global::Graphic3d_ArrayOfPrimitives*)_NativeInstance;
        Module1.aoxe(_this, theVertexIndex1);
        Module1.aoxe(_this, theVertexIndex2);
        Module1.aoxe(_this, theVertexIndex3);
        int ret_val = Module1.aoxe(_this, theVertexIndex4);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddEdges(int theVertexIndex1, int theVertexIndex2, int theVertexIndex3)
      {
        // Three-index form of the same pattern. Only the result for theVertexIndex3 is returned.
        global::Graphic3d_ArrayOfPrimitives* _this = (global::Graphic3d_ArrayOfPrimitives*)_NativeInstance;
        Module1.aoxe(_this, theVertexIndex1);
        Module1.aoxe(_this, theVertexIndex2);
        int ret_val = Module1.aoxe(_this, theVertexIndex3);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddEdges(int theVertexIndex1, int theVertexIndex2)
      {
        // Two-index form. Only the result for theVertexIndex2 is returned.
        global::Graphic3d_ArrayOfPrimitives* _this = (global::Graphic3d_ArrayOfPrimitives*)_NativeInstance;
        Module1.aoxe(_this, theVertexIndex1);
        int ret_val = Module1.aoxe(_this, theVertexIndex2);
        GC.KeepAlive(this);

        return ret_val;
      }

///<summary>
/// Simple adding two vertices as one edge to this segment.
/// 
/// @param theVertexIndex1 first  vertex
/// @param theVertexIndex2 second vertex
/// </summary>
    public unsafe int AddSegmentEdges(int theVertexIndex1, int theVertexIndex2)
      {
        // Both indices go to the routine aoxd in one call, rather than through two aoxe calls.
        int ret_val = Module1.aoxd((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theVertexIndex1, theVertexIndex2);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddTriangleEdges(Graphic3d_Vec4i theIndexes)
      {
        // The AddTriangleEdges overloads all reach aoxc. This one passes a four-component index
        // vector by its native pointer.
        int ret_val = Module1.aoxc((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theIndexes.NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddTriangleEdges(Graphic3d_Vec3i theIndexes)
      {
        // Three-component index vector, passed by its native pointer.
        int ret_val = Module1.aoxc((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theIndexes.NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddTriangleEdges(int theVertexIndex1, int theVertexIndex2, int theVertexIndex3)
      {
        // Three explicit indices.
        int ret_val = Module1.aoxc((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theVertexIndex1, theVertexIndex2, theVertexIndex3);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddQuadEdges(int theVertexIndex1, int theVertexIndex2, int theVertexIndex3, int theVertexIndex4)
      {
        // All four indices go to aoxb in a single call.
        int ret_val = Module1.aoxb((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theVertexIndex1, theVertexIndex2, theVertexIndex3, theVertexIndex4);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddQuadTriangleEdges(Graphic3d_Vec4i theIndexes)
      {
        // Passes the four indices to xuo as one native vector. The int overload below instead
        // splits the quad in managed code.
        int ret_val = Module1.xuo((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theIndexes.NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddQuadTriangleEdges(int theVertexIndex1, int theVertexIndex2, int theVertexIndex3, int theVertexIndex4)
      {
        global::Graphic3d_ArrayOfPrimitives* _this = (global::Graphic3d_ArrayOfPrimitives*)_NativeInstance;
        // Splits the quad into two triangles that share the diagonal from the first to the third
        // vertex: (v3, v1, v2), then (v1, v3, v4). With indices 10, 11, 12 and 13 this gives (12,
        // 10, 11) and (10, 12, 13). Both keep the quad's winding order, and only the second call's
        // result is returned.
        Module1.aoxc(_this, theVertexIndex3, theVertexIndex1, theVertexIndex2);
        int ret_val = Module1.aoxc(_this, theVertexIndex1, theVertexIndex3, theVertexIndex4);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe void AddTriangleStripEdges(int theVertexLower, int theVertexUpper)
      {
        // The vertex range is forwarded as given. Nothing here checks that lower is not above
        // upper.
        Module1.aoxa((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theVertexLower, theVertexUpper);
        GC.KeepAlive(this);
      }

    public unsafe void AddTriangleFanEdges(int theVertexLower, int theVertexUpper, [MarshalAs(UnmanagedType.U1)] bool theToClose)
      {
        // The close flag is marshalled as one byte together with the range.
        Module1.aowz((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theVertexLower, theVertexUpper, theToClose);
        GC.KeepAlive(this);
      }

    public unsafe void AddPolylineEdges(int theVertexLower, int theVertexUpper, [MarshalAs(UnmanagedType.U1)] bool theToClose)
      {
        // Same argument shape as the fan form, passed to aowy.
        Module1.aowy((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theVertexLower, theVertexUpper, theToClose);
        GC.KeepAlive(this);
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasBoundColors()
      {
        // Forwarded to xui.
        bool ret_val = Module1.xui((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int BoundNumber()
      {
        // Forwarded to xug.
        int ret_val = Module1.xug((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int BoundNumberAllocated()
      {
        // Forwarded to xuf.
        int ret_val = Module1.xuf((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int Bound(int theRank)
      {
        // theRank is handed to aowx unchecked.
        int ret_val = Module1.aowx((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theRank);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddBound(int theEdgeNumber, double theR, double theG, double theB)
      {
        // Every AddBound overload reaches xud. This one gives the edge count plus a color as three
        // doubles.
        int ret_val = Module1.xud((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theEdgeNumber, theR, theG, theB);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddBound(int theEdgeNumber, Quantity_Color theBColor)
      {
        // Edge count plus a Quantity_Color, passed by its native pointer.
        int ret_val = Module1.xud((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theEdgeNumber, theBColor.NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe int AddBound(int theEdgeNumber)
      {
        // Edge count only, with no color argument.
        int ret_val = Module1.xud((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theEdgeNumber);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe void SetBoundColor(int theIndex, double theR, double theG, double theB)
      {
        // Both SetBoundColor overloads reach xuc. This one passes the color as three doubles.
        Module1.xuc((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theIndex, theR, theG, theB);
        GC.KeepAlive(this);
      }

    public unsafe void SetBoundColor(int theIndex, Quantity_Color theColor)
      {
        // The Quantity_Color wrapper contributes only its native pointer.
        Module1.xuc((global::Graphic3d_ArrayOfPrimitives*)_NativeInstance, theIndex, theColor.NativeInstance);
        GC.KeepAlive(this);
      }

    public static unsafe Graphic3d_ArrayOfPrimitives CreateDowncasted(global::Graphic3d_ArrayOfPrimitives* instance)
      {
        // A null pointer gives null rather than a wrapper around null.
        if (instance == null)
          {
            return null;
          }
        // Each test passes the pointer and a type descriptor from a Module1 accessor to ajbs. The
        // tests run in a fixed order, and the first that returns true picks the wrapper class.
        // Reordering them can therefore change which class is built for an object that passes more
        // than one test.
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.aoww()))
          {
            return new Graphic3d_ArrayOfPoints((global::Graphic3d_ArrayOfPoints*)instance);
          }
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.aowv()))
          {
            return new Graphic3d_ArrayOfPolygons((global::Graphic3d_ArrayOfPolygons*)instance);
          }
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.aowu()))
          {
            return new Graphic3d_ArrayOfPolylines((global::Graphic3d_ArrayOfPolylines*)instance);
          }
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.aowt()))
          {
            return new Graphic3d_ArrayOfQuadrangles((global::Graphic3d_ArrayOfQuadrangles*)instance);
          }
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.aows()))
          {
            return new Graphic3d_ArrayOfQuadrangleStrips((global::Graphic3d_ArrayOfQuadrangleStrips*)instance);
          }
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.aowr()))
          {
            return new Graphic3d_ArrayOfSegments((global::Graphic3d_ArrayOfSegments*)instance);
          }
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.aowq()))
          {
            return new Graphic3d_ArrayOfTriangleFans((global::Graphic3d_ArrayOfTriangleFans*)instance);
          }
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.aowp()))
          {
            return new Graphic3d_ArrayOfTriangles((global::Graphic3d_ArrayOfTriangles*)instance);
          }
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.aowo()))
          {
            return new Graphic3d_ArrayOfTriangleStrips((global::Graphic3d_ArrayOfTriangleStrips*)instance);
          }
        // Fallback when no test matches: a plain base wrapper around the same pointer.
        return new Graphic3d_ArrayOfPrimitives(instance);
      }
  }

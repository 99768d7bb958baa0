// The wrappers reach the one native side of this assembly under several host names; all of them
// are the global Module1 (a partial class across the Module1*.cs files and the kernel stand-in).
global using NativeMethods = global::Module1;
global using OCCInvoker = global::Module1;
global using CoreInterop = global::Module1;
global using OCCTInterop = global::Module1;
global using NativeModule = global::Module1;
global using OCCTProxy = global::Module1;
global using OcctModule = global::Module1;
global using Methods = global::Module1;
global using __Extern = global::Module1;
global using static global::Module1;
global using BRepFill_DataMapOfShapeDataMapOfShapeListOfShapeModule = global::Module1;
global using BRepFill_DataMapOfShapeSequenceOfPntModule = global::Module1;
global using BRepFill_DataMapOfOrientedShapeListOfShapeModule = global::Module1;
global using BRepFill_DataMapOfShapeHArray2OfShapeModule = global::Module1;
global using TopTools_DataMapOfShapeListOfShapeModule = global::Module1;

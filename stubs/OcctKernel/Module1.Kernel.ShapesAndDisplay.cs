// Stand-in for the OpenCascade kernel (continued): the entries behind the wrapper members added for
// the consumers (TELVIBEX.Occt Api partials, Occt.Helper). Like the rest of the stand-in it keeps what
// is stored into a native object and gives it back, in blocks from OcctKernel whose layout only these
// entries read; it computes no geometry.
#pragma warning disable CS8500

internal static unsafe partial class Module1
{
    // Image_PixMap: +8 format, +12 pixel data (32-bit pointer), +16 width, +20 height, +24 row bytes,
    // +28 top-down flag.
    internal static global::Image_PixMap* Image_PixMap_Ctor()
    {
        var pixMap = OcctKernel.New<global::Image_PixMap>();
        *(int*)((byte*)pixMap + 28) = 1;
        return pixMap;
    }

    /// <summary>
    /// Gives the pixel map zeroed pixels of the format and size; rows are padded to 4 bytes.
    /// </summary>
    internal static bool Image_PixMap_InitZero(global::Image_PixMap* self, global::Image_Format format, uint width, uint height)
    {
        uint pixel = Image_PixMap_SizePixelBytes(format);
        if (pixel == 0 || width == 0 || height == 0) return false;
        uint rowBytes = (width * pixel + 3u) & ~3u;
        byte* p = (byte*)self;
        OcctKernel.Free((void*)(nint)(*(int*)(p + 12)));
        *(int*)(p + 8) = (int)format;
        *(int*)(p + 12) = (int)(nint)OcctKernel.Allocate((nuint)rowBytes * height);
        *(uint*)(p + 16) = width;
        *(uint*)(p + 20) = height;
        *(uint*)(p + 24) = rowBytes;
        return true;
    }

    internal static void Image_PixMap_SetTopDown(global::Image_PixMap* self, bool topDown) => *(int*)((byte*)self + 28) = topDown ? 1 : 0;

    internal static bool Image_PixMap_IsTopDown(global::Image_PixMap* self) => *(int*)((byte*)self + 28) != 0;

    internal static global::Image_Format Image_PixMap_Format(global::Image_PixMap* self) => (global::Image_Format)(*(int*)((byte*)self + 8));

    internal static uint Image_PixMap_Width(global::Image_PixMap* self) => *(uint*)((byte*)self + 16);

    internal static uint Image_PixMap_Height(global::Image_PixMap* self) => *(uint*)((byte*)self + 20);

    internal static uint Image_PixMap_SizeRowBytes(global::Image_PixMap* self) => *(uint*)((byte*)self + 24);

    internal static uint Image_PixMap_SizePixelBytes(global::Image_PixMap* self) => Image_PixMap_SizePixelBytes(Image_PixMap_Format(self));

    internal static uint Image_PixMap_RowExtra(global::Image_PixMap* self) =>
        Image_PixMap_SizeRowBytes(self) - Image_PixMap_Width(self) * Image_PixMap_SizePixelBytes(self);

    internal static byte* Image_PixMap_ChangeData(global::Image_PixMap* self) => (byte*)(nint)(*(int*)((byte*)self + 12));

    internal static uint Image_PixMap_SizePixelBytes(global::Image_Format format)
    {
        switch (format)
        {
        case global::Image_Format.Image_Format_Gray:
        case global::Image_Format.Image_Format_Alpha:
            return 1;
        case global::Image_Format.Image_Format_GrayF_half:
        case global::Image_Format.Image_Format_Gray16:
            return 2;
        case global::Image_Format.Image_Format_RGB:
        case global::Image_Format.Image_Format_BGR:
            return 3;
        case global::Image_Format.Image_Format_RGB32:
        case global::Image_Format.Image_Format_BGR32:
        case global::Image_Format.Image_Format_RGBA:
        case global::Image_Format.Image_Format_BGRA:
        case global::Image_Format.Image_Format_GrayF:
        case global::Image_Format.Image_Format_AlphaF:
        case global::Image_Format.Image_Format_RGF_half:
            return 4;
        case global::Image_Format.Image_Format_RGF:
        case global::Image_Format.Image_Format_RGBAF_half:
            return 8;
        case global::Image_Format.Image_Format_RGBF:
        case global::Image_Format.Image_Format_BGRF:
            return 12;
        case global::Image_Format.Image_Format_RGBAF:
        case global::Image_Format.Image_Format_BGRAF:
            return 16;
        default:
            return 0;
        }
    }

    // Shapes. A native TopoDS_Shape is the wrappers' 12 bytes: +0 TShape (32-bit pointer),
    // +4 location (32-bit pointer to the stand-in's location datum, 0 for identity), +8
    // orientation. A stand-in TShape keeps +4 reference count, +28 flags (the wrappers'), +32 shape
    // type, +36 sub-shape count, +40 sub-shapes (32-bit pointer to 12-byte shapes), +44 their
    // capacity, +48 a face triangulation (below), +56 a vertex point (x, y, z doubles).
    private static byte* TShapeOf(global::TopoDS_Shape* shape) => shape == null ? null : (byte*)(nint)(*(int*)shape);

    /// <summary>
    /// Gives the shape a new, empty TShape of the type.
    /// </summary>
    internal static void TopoDS_TShape_Make(global::TopoDS_Shape* shape, global::TELVIBEX.Occt.TopAbs_ShapeEnum type)
    {
        byte* tshape = (byte*)OcctKernel.Allocate(96);
        *(int*)(tshape + 4) = 1;
        *(int*)(tshape + 32) = (int)type;
        *(int*)shape = (int)(nint)tshape;
    }

    /// <summary>
    /// SHAPE for a null shape.
    /// </summary>
    internal static global::TELVIBEX.Occt.TopAbs_ShapeEnum TopoDS_Shape_ShapeType(global::TopoDS_Shape* shape)
    {
        byte* tshape = TShapeOf(shape);
        return tshape == null ? global::TELVIBEX.Occt.TopAbs_ShapeEnum.SHAPE : (global::TELVIBEX.Occt.TopAbs_ShapeEnum)(*(int*)(tshape + 32));
    }

    /// <summary>
    /// A new native shape that shares the TShape, location and orientation of the source.
    /// </summary>
    internal static global::TopoDS_Shape* TopoDS_Shape_Copy(global::TopoDS_Shape* source)
    {
        var copy = OcctKernel.New<global::TopoDS_Shape>();
        if (source != null) Buffer.MemoryCopy(source, copy, 12, 12);
        return copy;
    }

    /// <summary>
    /// Appends a copy of the sub-shape to the parent's TShape; a null parent is left alone.
    /// </summary>
    internal static void TopoDS_TShape_Add(global::TopoDS_Shape* parent, global::TopoDS_Shape* child)
    {
        byte* tshape = TShapeOf(parent);
        if (tshape == null || child == null) return;
        int count = *(int*)(tshape + 36), capacity = *(int*)(tshape + 44);
        byte* items = (byte*)(nint)(*(int*)(tshape + 40));
        if (count == capacity)
        {
            int grown = Math.Max(4, capacity * 2);
            byte* larger = (byte*)OcctKernel.Allocate((nuint)(grown * 12));
            if (items != null) Buffer.MemoryCopy(items, larger, count * 12, count * 12);
            OcctKernel.Free(items);
            items = larger;
            *(int*)(tshape + 40) = (int)(nint)larger;
            *(int*)(tshape + 44) = grown;
        }
        Buffer.MemoryCopy(child, items + count * 12, 12, 12);
        *(int*)(tshape + 36) = count + 1;
    }

    internal static int TopoDS_TShape_NbChildren(global::TopoDS_Shape* shape)
    {
        byte* tshape = TShapeOf(shape);
        return tshape == null ? 0 : *(int*)(tshape + 36);
    }

    // TopoDS_Iterator: +0 the current sub-shape (12 bytes), +12 non-zero while there is one (the
    // wrapper's More reads it), +16 the explored TShape, +20 the index of the current sub-shape,
    // +24 the parent's location and +28 its orientation (0 when they are not accumulated).
    internal static global::TopoDS_Iterator* TopoDS_Iterator_New() => OcctKernel.New<global::TopoDS_Iterator>();

    internal static void TopoDS_Iterator_Initialize_2(global::TopoDS_Iterator* self, global::TopoDS_Shape* shape, bool cumOri, bool cumLoc)
    {
        byte* it = (byte*)self;
        *(int*)(it + 16) = (int)(nint)TShapeOf(shape);
        *(int*)(it + 20) = 0;
        *(int*)(it + 24) = cumLoc ? *(int*)((byte*)shape + 4) : 0;
        *(int*)(it + 28) = cumOri ? *(int*)((byte*)shape + 8) : 0;
        TopoDS_Iterator_Load(self);
    }

    /// <summary>
    /// The sub-shape as seen from its parent: its location composed after the parent's (a 0 datum
    /// is the identity) and its orientation composed with the parent's.
    /// </summary>
    private static void ComposeChild(byte* child, int parentLocation, int parentOrientation, byte* output)
    {
        Buffer.MemoryCopy(child, output, 12, 12);
        if (parentLocation != 0)
        {
            var located = TopoDS_Shape_Located((global::TopoDS_Shape*)child, (global::TopLoc_Location*)&parentLocation, true);
            *(int*)(output + 4) = *(int*)((byte*)located + 4);
            OcctKernel.Free(located);
        }
        *(int*)(output + 8) = arkc((global::TopAbs_Orientation)(*(int*)(child + 8)), (global::TopAbs_Orientation)parentOrientation);
    }

    internal static void TopoDS_Iterator_Next(global::TopoDS_Iterator* self)
    {
        *(int*)((byte*)self + 20) += 1;
        TopoDS_Iterator_Load(self);
    }

    private static void TopoDS_Iterator_Load(global::TopoDS_Iterator* self)
    {
        byte* it = (byte*)self;
        byte* tshape = (byte*)(nint)(*(int*)(it + 16));
        int index = *(int*)(it + 20);
        if (tshape != null && index < *(int*)(tshape + 36))
        {
            ComposeChild((byte*)(nint)(*(int*)(tshape + 40)) + index * 12, *(int*)(it + 24), *(int*)(it + 28), it);
            *(int*)(it + 12) = 1;
        }
        else
        {
            NativeMemoryClear(it, 16);
        }
    }

    internal static bool TopoDS_Iterator_More(global::TopoDS_Iterator* self) => *(int*)((byte*)self + 12) != 0;

    internal static global::TopoDS_Shape* TopoDS_Iterator_Value(global::TopoDS_Iterator* self) => (global::TopoDS_Shape*)self;

    internal static void TopoDS_Iterator_Destructor(global::TopoDS_Iterator* self) => NativeMemoryClear((byte*)self, 32);

    private static void NativeMemoryClear(byte* block, int length) => System.Runtime.InteropServices.NativeMemory.Clear(block, (nuint)length);

    // IteratorStack (the wrapper's own stack of TopoDS_Iterator pointers): +0 count, +4 capacity,
    // +8 items (32-bit pointer to pointer-sized slots).
    internal static global::IteratorStack* IteratorStack_New() => OcctKernel.New<global::IteratorStack>();

    internal static int IteratorStack_ItemCount(global::IteratorStack* self) => *(int*)self;

    internal static void IteratorStack_Push(global::IteratorStack* self, global::TopoDS_Iterator* item)
    {
        byte* s = (byte*)self;
        int count = *(int*)s, capacity = *(int*)(s + 4);
        var items = (global::TopoDS_Iterator**)(nint)(*(int*)(s + 8));
        if (count == capacity)
        {
            int grown = Math.Max(8, capacity * 2);
            var larger = (global::TopoDS_Iterator**)OcctKernel.Allocate((nuint)(grown * sizeof(nint)));
            if (items != null) Buffer.MemoryCopy(items, larger, count * sizeof(nint), count * sizeof(nint));
            OcctKernel.Free(items);
            items = larger;
            *(int*)(s + 8) = (int)(nint)larger;
            *(int*)(s + 4) = grown;
        }
        items[count] = item;
        *(int*)s = count + 1;
    }

    internal static global::TopoDS_Iterator** IteratorStack_ChangeTop(global::IteratorStack* self) =>
        (global::TopoDS_Iterator**)(nint)(*(int*)((byte*)self + 8)) + (*(int*)self - 1);

    internal static void IteratorStack_Pop(global::IteratorStack* self)
    {
        if (*(int*)self > 0) *(int*)self -= 1;
    }

    internal static void IteratorStack_Destructor(global::IteratorStack* self)
    {
        OcctKernel.Free((void*)(nint)(*(int*)((byte*)self + 8)));
        NativeMemoryClear((byte*)self, 12);
    }
}

internal static unsafe partial class Module1
{
    internal static void STEPControl_Writer_Destructor(global::STEPControl_Writer* self) { }
}

internal static unsafe partial class Module1
{
    // Face triangulations. A stand-in TShape keeps +48 a triangulation block (32-bit pointer):
    // +0 node count, +4 triangle count, +8 nodes (32-bit pointer to x, y, z doubles), +12 triangles
    // (32-bit pointer to three 0-based node indices each), +16 normals (32-bit pointer to x, y, z
    // doubles, or 0).

    /// <summary>
    /// A new face whose triangulation is a copy of the arrays; normals may be null.
    /// </summary>
    internal static global::TopoDS_Shape* BRepMesh_MakeTriangulatedFace(double* nodes, int nodeCount, int* triangles, int triangleCount, double* normals)
    {
        var face = OcctKernel.New<global::TopoDS_Shape>();
        TopoDS_TShape_Make(face, global::TELVIBEX.Occt.TopAbs_ShapeEnum.FACE);
        byte* block = (byte*)OcctKernel.Allocate(32);
        *(int*)block = nodeCount;
        *(int*)(block + 4) = triangleCount;
        *(int*)(block + 8) = (int)(nint)CopyBlock(nodes, nodeCount * 3 * sizeof(double));
        *(int*)(block + 12) = (int)(nint)CopyBlock(triangles, triangleCount * 3 * sizeof(int));
        *(int*)(block + 16) = normals == null ? 0 : (int)(nint)CopyBlock(normals, nodeCount * 3 * sizeof(double));
        *(int*)(TShapeOf(face) + 48) = (int)(nint)block;
        return face;
    }

    private static void* CopyBlock(void* source, int length)
    {
        void* copy = OcctKernel.Allocate((nuint)Math.Max(length, 1));
        Buffer.MemoryCopy(source, copy, length, length);
        return copy;
    }

    /// <summary>
    /// The face's triangulation block, or null when it has none.
    /// </summary>
    internal static byte* BRep_Tool_TriangulationBlock(global::TopoDS_Shape* face)
    {
        byte* tshape = TShapeOf(face);
        return tshape == null ? null : (byte*)(nint)(*(int*)(tshape + 48));
    }

    // Binary shape exchange in the stand-in's own format: "OSB1", then each shape depth first as
    // type, orientation, flags, triangulation (node count, triangle count, normals flag, arrays)
    // and sub-shape count. A shared TShape is written once per use.
    private static readonly byte[] ExchangeMagic = { (byte)'O', (byte)'S', (byte)'B', (byte)'1' };

    internal static byte[] BinTools_Write(global::TopoDS_Shape* shape, bool withTriangulation)
    {
        using var stream = new System.IO.MemoryStream();
        using (var writer = new System.IO.BinaryWriter(stream))
        {
            writer.Write(ExchangeMagic);
            WriteShape(writer, shape, withTriangulation);
        }
        return stream.ToArray();
    }

    private static void WriteShape(System.IO.BinaryWriter writer, global::TopoDS_Shape* shape, bool withTriangulation)
    {
        byte* tshape = TShapeOf(shape);
        writer.Write(tshape == null ? -1 : *(int*)(tshape + 32));
        if (tshape == null) return;
        writer.Write(*(int*)((byte*)shape + 8));
        writer.Write(*(int*)(tshape + 28));
        byte* block = withTriangulation ? (byte*)(nint)(*(int*)(tshape + 48)) : null;
        int nodes = block == null ? 0 : *(int*)block, triangles = block == null ? 0 : *(int*)(block + 4);
        bool normals = block != null && *(int*)(block + 16) != 0;
        writer.Write(nodes);
        writer.Write(triangles);
        writer.Write(normals);
        if (block != null)
        {
            writer.Write(new ReadOnlySpan<byte>((void*)(nint)(*(int*)(block + 8)), nodes * 3 * sizeof(double)));
            writer.Write(new ReadOnlySpan<byte>((void*)(nint)(*(int*)(block + 12)), triangles * 3 * sizeof(int)));
            if (normals) writer.Write(new ReadOnlySpan<byte>((void*)(nint)(*(int*)(block + 16)), nodes * 3 * sizeof(double)));
        }
        int count = *(int*)(tshape + 36);
        writer.Write(count);
        byte* items = (byte*)(nint)(*(int*)(tshape + 40));
        for (int i = 0; i < count; i++)
            WriteShape(writer, (global::TopoDS_Shape*)(items + i * 12), withTriangulation);
    }

    /// <summary>
    /// A new native shape read back from BinTools_Write's bytes, or null when they are not in that
    /// format.
    /// </summary>
    internal static global::TopoDS_Shape* BinTools_Read(byte[] data)
    {
        if (data == null || data.Length < 8 || !data.AsSpan(0, 4).SequenceEqual(ExchangeMagic)) return null;
        try
        {
            using var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(data, 4, data.Length - 4));
            var shape = OcctKernel.New<global::TopoDS_Shape>();
            ReadShape(reader, shape);
            return shape;
        }
        catch (System.IO.EndOfStreamException)
        {
            return null;
        }
    }

    private static void ReadShape(System.IO.BinaryReader reader, global::TopoDS_Shape* shape)
    {
        int type = reader.ReadInt32();
        if (type < 0) return;
        TopoDS_TShape_Make(shape, (global::TELVIBEX.Occt.TopAbs_ShapeEnum)type);
        byte* tshape = TShapeOf(shape);
        *(int*)((byte*)shape + 8) = reader.ReadInt32();
        *(int*)(tshape + 28) = reader.ReadInt32();
        int nodes = reader.ReadInt32(), triangles = reader.ReadInt32();
        bool normals = reader.ReadBoolean();
        if (nodes > 0 || triangles > 0)
        {
            byte* block = (byte*)OcctKernel.Allocate(32);
            *(int*)block = nodes;
            *(int*)(block + 4) = triangles;
            *(int*)(block + 8) = (int)(nint)ReadBlock(reader, nodes * 3 * sizeof(double));
            *(int*)(block + 12) = (int)(nint)ReadBlock(reader, triangles * 3 * sizeof(int));
            *(int*)(block + 16) = normals ? (int)(nint)ReadBlock(reader, nodes * 3 * sizeof(double)) : 0;
            *(int*)(tshape + 48) = (int)(nint)block;
        }
        int count = reader.ReadInt32();
        var child = stackalloc byte[12];
        for (int i = 0; i < count; i++)
        {
            new Span<byte>(child, 12).Clear();
            ReadShape(reader, (global::TopoDS_Shape*)child);
            TopoDS_TShape_Add(shape, (global::TopoDS_Shape*)child);
        }
    }

    private static void* ReadBlock(System.IO.BinaryReader reader, int length)
    {
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new System.IO.EndOfStreamException();
        void* block = OcctKernel.Allocate((nuint)Math.Max(length, 1));
        bytes.AsSpan().CopyTo(new Span<byte>(block, length));
        return block;
    }

    // STEP/IGES translation and display meshing are kernel work the stand-in does not do: reading
    // reports failure, transfers give null shapes and meshing changes nothing.
    internal static bool StepReader_ReadFile(global::STEPControl_Reader* reader, sbyte* path) => false;

    internal static global::TopoDS_Shape* StepReader_TransferRoots(global::STEPControl_Reader* reader, global::StepTransferPreparation* preparation, int threads, double linearTolerance, double angularTolerance) => OcctKernel.New<global::TopoDS_Shape>();

    internal static sbyte* StepReader_PrepareDisplayMesh(global::TopoDS_Shape* shape, double deflection, double angle, bool parallel, bool repair) => null;

    internal static bool StepReader_ApplyDisplayCarrier(global::TopoDS_Shape* exact, global::TopoDS_Shape* carrier, int missingFaces) => false;

    internal static global::TopoDS_Shape* BRepTools_ReadAscii(byte* text, int length) => null;

    /// <summary>
    /// The TShapes of the faces under the shape, depth first.
    /// </summary>
    private static List<nint> FaceTShapes(global::TopoDS_Shape* shape)
    {
        var faces = new List<nint>();
        CollectFaces(TShapeOf(shape), faces);
        return faces;
    }

    private static void CollectFaces(byte* tshape, List<nint> faces)
    {
        if (tshape == null) return;
        if (*(int*)(tshape + 32) == (int)global::TELVIBEX.Occt.TopAbs_ShapeEnum.FACE) { faces.Add((nint)tshape); return; }
        byte* items = (byte*)(nint)(*(int*)(tshape + 40));
        for (int i = 0, n = *(int*)(tshape + 36); i < n; i++)
            CollectFaces((byte*)(nint)(*(int*)(items + i * 12)), faces);
    }

    /// <summary>
    /// Gives the target's faces the triangulations of the source's faces, in order. Both must have
    /// the same number of faces, and the source as many triangulated faces as the count of missing
    /// ones allows.
    /// </summary>
    internal static bool StepReader_TransferDisplay(global::TopoDS_Shape* target, global::TopoDS_Shape* source, int missingFaces)
    {
        var to = FaceTShapes(target);
        var from = FaceTShapes(source);
        if (to.Count == 0 || to.Count != from.Count) return false;
        int missing = 0;
        foreach (var face in from)
            if (*(int*)((byte*)face + 48) == 0) missing++;
        if (missing > missingFaces) return false;
        for (int i = 0; i < to.Count; i++)
            *(int*)((byte*)to[i] + 48) = *(int*)((byte*)from[i] + 48);
        return true;
    }

    /// <summary>
    /// Face count, triangulated faces, triangles and nodes of the shape.
    /// </summary>
    internal static (int Faces, int Meshed, long Triangles, long Nodes) StepReader_DisplayCounts(global::TopoDS_Shape* shape)
    {
        var faces = FaceTShapes(shape);
        int meshed = 0;
        long triangles = 0, nodes = 0;
        foreach (var face in faces)
        {
            byte* block = (byte*)(nint)(*(int*)((byte*)face + 48));
            if (block == null) continue;
            meshed++;
            nodes += *(int*)block;
            triangles += *(int*)(block + 4);
        }
        return (faces.Count, meshed, triangles, nodes);
    }

    internal static global::TopoDS_Shape* StepReader_CreateDisplayCarrier(global::TopoDS_Shape* shape) => TopoDS_Shape_Copy(shape);

    internal static void STEPControl_Reader_Destructor(global::STEPControl_Reader* self) { }

    internal static void DeleteStepTransferPreparation(global::StepTransferPreparation* preparation) => OcctKernel.Free(preparation);
}

internal static unsafe partial class Module1
{
    // Bnd_Box (OCCT's layout): +0 Xmin, +8 Xmax, +16 Ymin, +24 Ymax, +32 Zmin, +40 Zmax, +48 gap,
    // +56 flags (1 void, 2..64 the open sides, as the wrapper reads them).
    internal static global::Bnd_Box* Bnd_Box_Ctor()
    {
        var box = OcctKernel.New<global::Bnd_Box>();
        pwa(box);
        return box;
    }

    internal static void pwa(global::Bnd_Box* box)
    {
        double* b = (double*)box;
        b[0] = b[2] = b[4] = double.MaxValue;
        b[1] = b[3] = b[5] = -double.MaxValue;
        b[6] = 0.0;
        *(int*)((byte*)box + 56) = 1;
    }

    internal static void akjd(global::Bnd_Box* box, double x, double y, double z) => akjd(box, x, y, z, x, y, z);

    /// <summary>
    /// Widens the box to hold the given corners; a void box takes them as they are.
    /// </summary>
    internal static void akjd(global::Bnd_Box* box, double xmin, double ymin, double zmin, double xmax, double ymax, double zmax)
    {
        double* b = (double*)box;
        int* flags = (int*)((byte*)box + 56);
        if ((*flags & 1) != 0)
        {
            b[0] = xmin; b[1] = xmax; b[2] = ymin; b[3] = ymax; b[4] = zmin; b[5] = zmax;
            *flags &= ~1;
            return;
        }
        b[0] = Math.Min(b[0], xmin); b[1] = Math.Max(b[1], xmax);
        b[2] = Math.Min(b[2], ymin); b[3] = Math.Max(b[3], ymax);
        b[4] = Math.Min(b[4], zmin); b[5] = Math.Max(b[5], zmax);
    }

    internal static double akjc(global::Bnd_Box* box) => ((double*)box)[6];

    internal static void akjb(global::Bnd_Box* box, double tolerance) => ((double*)box)[6] = Math.Abs(tolerance);

    internal static void akja(global::Bnd_Box* box, double tolerance) => ((double*)box)[6] = Math.Max(((double*)box)[6], Math.Abs(tolerance));

    /// <summary>
    /// Adds the other box: its corners, its open sides and the larger gap.
    /// </summary>
    internal static void airo(global::Bnd_Box* box, global::Bnd_Box* other)
    {
        int otherFlags = *(int*)((byte*)other + 56);
        if ((otherFlags & 1) != 0) return;
        double* o = (double*)other;
        akjd(box, o[0], o[2], o[4], o[1], o[3], o[5]);
        *(int*)((byte*)box + 56) |= otherFlags & 126;
        akja(box, o[6]);
    }

    // Bnd_Box2d (OCCT's layout): +0 Xmin, +8 Xmax, +16 Ymin, +24 Ymax, +32 gap, +40 flags (1 void,
    // 2..16 the open sides).
    internal static global::Bnd_Box2d* Bnd_Box2d_Ctor()
    {
        var box = OcctKernel.New<global::Bnd_Box2d>();
        *(int*)((byte*)box + 40) = 1;
        return box;
    }

    internal static void akio(global::Bnd_Box2d* box, double x, double y) => akio(box, x, y, x, y);

    internal static void akio(global::Bnd_Box2d* box, double xmin, double ymin, double xmax, double ymax)
    {
        double* b = (double*)box;
        int* flags = (int*)((byte*)box + 40);
        if ((*flags & 1) != 0)
        {
            b[0] = xmin; b[1] = xmax; b[2] = ymin; b[3] = ymax;
            *flags &= ~1;
            return;
        }
        b[0] = Math.Min(b[0], xmin); b[1] = Math.Max(b[1], xmax);
        b[2] = Math.Min(b[2], ymin); b[3] = Math.Max(b[3], ymax);
    }

    internal static void pvg(global::Bnd_Box2d* box, global::Bnd_Box2d* other)
    {
        int otherFlags = *(int*)((byte*)other + 40);
        if ((otherFlags & 1) != 0) return;
        double* o = (double*)other;
        akio(box, o[0], o[2], o[1], o[3]);
        *(int*)((byte*)box + 40) |= otherFlags & 30;
        ((double*)box)[4] = Math.Max(((double*)box)[4], o[4]);
    }

    // NCollection_Array1 (the wrappers' reads): +4 lower bound, +8 length, +12 the data (the
    // wrappers read it as a full pointer; the stand-in's addresses are below 2 GB, so the deletable
    // flag at +16 reads as 0).
    internal static void* Array1_Ctor(int lower, int upper, int elementSize)
    {
        byte* array = (byte*)OcctKernel.Allocate(32);
        int length = Math.Max(0, upper - lower + 1);
        *(int*)(array + 4) = lower;
        *(int*)(array + 8) = length;
        *(void**)(array + 12) = OcctKernel.Allocate((nuint)Math.Max(1, length * elementSize));
        return array;
    }

    /// <summary>
    /// The address of element index; an index outside the bounds throws, as the kernel does.
    /// </summary>
    internal static void* Array1_Element(void* array, int index, int elementSize)
    {
        byte* a = (byte*)array;
        int offset = index - *(int*)(a + 4);
        if (offset < 0 || offset >= *(int*)(a + 8)) throw new IndexOutOfRangeException("Standard_OutOfRange: NCollection_Array1 index");
        return *(byte**)(a + 12) + offset * elementSize;
    }

    // NCollection_Array2 (the stand-in's layout; no wrapper reads it by offset): +0 lower row,
    // +4 upper row, +8 lower column, +12 upper column, +16 the data, row by row.
    internal static void* Array2_Ctor(int rowLower, int rowUpper, int colLower, int colUpper, int elementSize)
    {
        byte* array = (byte*)OcctKernel.Allocate(32);
        *(int*)array = rowLower;
        *(int*)(array + 4) = rowUpper;
        *(int*)(array + 8) = colLower;
        *(int*)(array + 12) = colUpper;
        long count = (long)Math.Max(0, rowUpper - rowLower + 1) * Math.Max(0, colUpper - colLower + 1);
        *(void**)(array + 16) = OcctKernel.Allocate((nuint)Math.Max(1, count * elementSize));
        return array;
    }

    internal static void* Array2_Element(void* array, int row, int col, int elementSize)
    {
        int* a = (int*)array;
        if (row < a[0] || row > a[1] || col < a[2] || col > a[3]) throw new IndexOutOfRangeException("Standard_OutOfRange: NCollection_Array2 index");
        long index = (long)(row - a[0]) * (a[3] - a[2] + 1) + (col - a[2]);
        return *(byte**)((byte*)array + 16) + index * elementSize;
    }

    internal static double* alxp(global::NativeRealArrayHandle* array, int index) => (double*)Array1_Element(array, index, sizeof(double));
    internal static double* arjv(global::NativeRealArrayHandle* array, int index) => (double*)Array1_Element(array, index, sizeof(double));
    internal static int* arjx(global::IntegerArrayData* array, int index) => (int*)Array1_Element(array, index, sizeof(int));
    internal static int* argu(global::IntegerArrayData* array, int index) => (int*)Array1_Element(array, index, sizeof(int));

    // Quantity_Color (OCCT's layout): linear red, green, blue as three floats.
    internal static global::Quantity_Color* Quantity_Color_Ctor() => (global::Quantity_Color*)OcctKernel.Allocate(16);

    /// <summary>
    /// Stores RGB as given and converts sRGB to linear RGB (the sRGB transfer curve); the other
    /// colour systems are kept as given.
    /// </summary>
    internal static void Quantity_Color_SetValues(global::Quantity_Color* color, double c1, double c2, double c3, global::Quantity_TypeOfColor type)
    {
        float* rgb = (float*)color;
        bool srgb = type == global::Quantity_TypeOfColor.Quantity_TOC_sRGB;
        rgb[0] = (float)(srgb ? SrgbToLinear(c1) : c1);
        rgb[1] = (float)(srgb ? SrgbToLinear(c2) : c2);
        rgb[2] = (float)(srgb ? SrgbToLinear(c3) : c3);
    }

    private static double SrgbToLinear(double value) =>
        value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);

    // TopoDS_Builder: making a shape gives it a new empty TShape; Add(S, C) stores C in S.
    internal static void afry(global::TopoDS_Builder* builder, global::TopoDS_Compound* shape) => TopoDS_TShape_Make((global::TopoDS_Shape*)shape, global::TELVIBEX.Occt.TopAbs_ShapeEnum.COMPOUND);
    internal static void afse(global::TopoDS_Builder* builder, global::TopoDS_CompSolid* shape) => TopoDS_TShape_Make((global::TopoDS_Shape*)shape, global::TELVIBEX.Occt.TopAbs_ShapeEnum.COMPSOLID);
    internal static void afsk(global::TopoDS_Builder* builder, global::TopoDS_Solid* shape) => TopoDS_TShape_Make((global::TopoDS_Shape*)shape, global::TELVIBEX.Occt.TopAbs_ShapeEnum.SOLID);
    internal static void afsq(global::TopoDS_Builder* builder, global::TopoDS_Shell* shape) => TopoDS_TShape_Make((global::TopoDS_Shape*)shape, global::TELVIBEX.Occt.TopAbs_ShapeEnum.SHELL);
    internal static void afsw(global::TopoDS_Builder* builder, global::TopoDS_Wire* shape) => TopoDS_TShape_Make((global::TopoDS_Shape*)shape, global::TELVIBEX.Occt.TopAbs_ShapeEnum.WIRE);
    internal static void arli(global::TopoDS_Builder* builder, global::TopoDS_Shape* shape, global::TopoDS_Shape* component) => TopoDS_TShape_Add(shape, component);

    /// <summary>
    /// Removes the first sub-shape with the same TShape, location and orientation.
    /// </summary>
    internal static void arlh(global::TopoDS_Builder* builder, global::TopoDS_Shape* shape, global::TopoDS_Shape* component)
    {
        byte* tshape = TShapeOf(shape);
        if (tshape == null || component == null) return;
        int count = *(int*)(tshape + 36);
        byte* items = (byte*)(nint)(*(int*)(tshape + 40));
        for (int i = 0; i < count; i++)
        {
            if (new ReadOnlySpan<byte>(items + i * 12, 12).SequenceEqual(new ReadOnlySpan<byte>(component, 12)))
            {
                Buffer.MemoryCopy(items + (i + 1) * 12, items + i * 12, (count - i - 1) * 12, (count - i - 1) * 12);
                *(int*)(tshape + 36) = count - 1;
                return;
            }
        }
    }

    /// <summary>
    /// A null shape: no TShape, no location, the EXTERNAL orientation (as Nullify leaves it).
    /// </summary>
    internal static global::TopoDS_Shape* TopoDS_Shape_Ctor()
    {
        var shape = OcctKernel.New<global::TopoDS_Shape>();
        *(int*)((byte*)shape + 8) = 3;
        return shape;
    }

    // Locations: the native TopLoc_Location is one 32-bit pointer to a datum of +4 power (1) and
    // +8 the 3x4 matrix of the transformation, row by row; 0 is the identity.
    internal static global::TopLoc_Location* TopLoc_Location_Identity() => OcctKernel.New<global::TopLoc_Location>();

    internal static global::TopLoc_Location* TopLoc_Location_Ctor(double* matrix)
    {
        var location = OcctKernel.New<global::TopLoc_Location>();
        *(int*)location = (int)(nint)LocationDatum(matrix);
        return location;
    }

    private static byte* LocationDatum(double* matrix)
    {
        byte* datum = (byte*)OcctKernel.Allocate(112);
        *(int*)(datum + 4) = 1;
        Buffer.MemoryCopy(matrix, datum + 8, 96, 96);
        return datum;
    }

    /// <summary>
    /// Writes the location's 3x4 matrix; false for the identity.
    /// </summary>
    internal static bool TopLoc_Location_Matrix(global::TopLoc_Location* location, double* matrix)
    {
        byte* datum = location == null ? null : (byte*)(nint)(*(int*)location);
        if (datum == null) return false;
        Buffer.MemoryCopy(datum + 8, matrix, 96, 96);
        return true;
    }

    /// <summary>
    /// A copy of the shape placed at location * (the shape's own location) when compose is set,
    /// else at the location alone.
    /// </summary>
    internal static global::TopoDS_Shape* TopoDS_Shape_Located(global::TopoDS_Shape* shape, global::TopLoc_Location* location, bool compose)
    {
        var copy = TopoDS_Shape_Copy(shape);
        double* outer = stackalloc double[12];
        double* inner = stackalloc double[12];
        bool hasOuter = TopLoc_Location_Matrix(location, outer);
        bool hasInner = compose && TopLoc_Location_Matrix((global::TopLoc_Location*)((byte*)shape + 4), inner);
        if (!hasOuter && !hasInner) { *(int*)((byte*)copy + 4) = 0; return copy; }
        if (!hasOuter) { Buffer.MemoryCopy(inner, outer, 96, 96); }
        else if (hasInner)
        {
            double* product = stackalloc double[12];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                {
                    double v = c == 3 ? outer[r * 4 + 3] : 0.0;
                    for (int k = 0; k < 3; k++) v += outer[r * 4 + k] * inner[k * 4 + c];
                    product[r * 4 + c] = v;
                }
            Buffer.MemoryCopy(product, outer, 96, 96);
        }
        *(int*)((byte*)copy + 4) = (int)(nint)LocationDatum(outer);
        return copy;
    }

    internal static global::TopLoc_Location* TopoDS_Shape_Location(global::TopoDS_Shape* shape)
    {
        var location = OcctKernel.New<global::TopLoc_Location>();
        *(int*)location = *(int*)((byte*)shape + 4);
        return location;
    }

    // Builders (BRepBuilderAPI_MakeShape and its kinds): +4 done flag, +8 the result shape
    // (12 bytes).
    internal static BRepBuilderAPI_MakeShape_Native* MakeShape_New() => (BRepBuilderAPI_MakeShape_Native*)OcctKernel.Allocate(64);

    internal static bool MakeShape_IsDone(void* builder) => builder != null && *(int*)((byte*)builder + 4) != 0;

    internal static global::TopoDS_Shape* MakeShape_Shape(void* builder) => TopoDS_Shape_Copy((global::TopoDS_Shape*)((byte*)builder + 8));

    private static void MakeShape_Done(void* builder, global::TopoDS_Shape* result)
    {
        Buffer.MemoryCopy(result, (byte*)builder + 8, 12, 12);
        *(int*)((byte*)builder + 4) = 1;
    }

    /// <summary>
    /// A vertex at the point.
    /// </summary>
    internal static void MakeVertex_Build(void* builder, double x, double y, double z)
    {
        var vertex = stackalloc byte[12];
        new Span<byte>(vertex, 12).Clear();
        NewVertex((global::TopoDS_Shape*)vertex, x, y, z);
        MakeShape_Done(builder, (global::TopoDS_Shape*)vertex);
    }

    private static void NewVertex(global::TopoDS_Shape* vertex, double x, double y, double z)
    {
        TopoDS_TShape_Make(vertex, global::TELVIBEX.Occt.TopAbs_ShapeEnum.VERTEX);
        double* point = (double*)(TShapeOf(vertex) + 56);
        point[0] = x; point[1] = y; point[2] = z;
    }

    /// <summary>
    /// An edge between two points: its vertices are the first point FORWARD and the second
    /// REVERSED. Coincident points leave the builder not done.
    /// </summary>
    internal static void MakeEdge_Build(void* builder, double x1, double y1, double z1, double x2, double y2, double z2)
    {
        if (x1 == x2 && y1 == y2 && z1 == z2) return;
        var v1 = stackalloc byte[12];
        var v2 = stackalloc byte[12];
        new Span<byte>(v1, 12).Clear();
        new Span<byte>(v2, 12).Clear();
        NewVertex((global::TopoDS_Shape*)v1, x1, y1, z1);
        NewVertex((global::TopoDS_Shape*)v2, x2, y2, z2);
        MakeEdge_Build(builder, (global::TopoDS_Shape*)v1, (global::TopoDS_Shape*)v2);
    }

    /// <summary>
    /// An edge on two vertices, kept as its sub-shapes.
    /// </summary>
    internal static void MakeEdge_Build(void* builder, global::TopoDS_Shape* v1, global::TopoDS_Shape* v2)
    {
        if (TShapeOf(v1) == null || TShapeOf(v2) == null || TShapeOf(v1) == TShapeOf(v2)) return;
        var edge = stackalloc byte[12];
        new Span<byte>(edge, 12).Clear();
        TopoDS_TShape_Make((global::TopoDS_Shape*)edge, global::TELVIBEX.Occt.TopAbs_ShapeEnum.EDGE);
        var first = stackalloc byte[12];
        var last = stackalloc byte[12];
        Buffer.MemoryCopy(v1, first, 12, 12);
        Buffer.MemoryCopy(v2, last, 12, 12);
        *(int*)(first + 8) = 0;
        *(int*)(last + 8) = 1;
        TopoDS_TShape_Add((global::TopoDS_Shape*)edge, (global::TopoDS_Shape*)first);
        TopoDS_TShape_Add((global::TopoDS_Shape*)edge, (global::TopoDS_Shape*)last);
        MakeShape_Done(builder, (global::TopoDS_Shape*)edge);
    }

    /// <summary>
    /// A face holding the wire; a null wire leaves the builder not done.
    /// </summary>
    internal static void MakeFace_Build(void* builder, global::TopoDS_Shape* wire)
    {
        if (TShapeOf(wire) == null) return;
        var face = stackalloc byte[12];
        new Span<byte>(face, 12).Clear();
        TopoDS_TShape_Make((global::TopoDS_Shape*)face, global::TELVIBEX.Occt.TopAbs_ShapeEnum.FACE);
        TopoDS_TShape_Add((global::TopoDS_Shape*)face, wire);
        MakeShape_Done(builder, (global::TopoDS_Shape*)face);
    }

    // BRepTopAdaptor_FClass2d: classifying needs the face's surface, which the stand-in does not
    // keep, so every point is of unknown state (TopAbs_UNKNOWN, 3).
    internal static void BRepTopAdaptor_FClass2d_Ctor(global::BRepTopAdaptor_FClass2d* self, global::TopoDS_Shape* face, double tolerance) { }

    internal static int BRepTopAdaptor_FClass2d_Perform(global::BRepTopAdaptor_FClass2d* self, double u, double v) => 3;

    /// <summary>
    /// A solid primitive: a SOLID with one empty shell (its faces need surfaces the stand-in does
    /// not keep).
    /// </summary>
    internal static void MakePrimitive_Build(void* builder)
    {
        var solid = stackalloc byte[12];
        var shell = stackalloc byte[12];
        new Span<byte>(solid, 12).Clear();
        new Span<byte>(shell, 12).Clear();
        TopoDS_TShape_Make((global::TopoDS_Shape*)solid, global::TELVIBEX.Occt.TopAbs_ShapeEnum.SOLID);
        TopoDS_TShape_Make((global::TopoDS_Shape*)shell, global::TELVIBEX.Occt.TopAbs_ShapeEnum.SHELL);
        TopoDS_TShape_Add((global::TopoDS_Shape*)solid, (global::TopoDS_Shape*)shell);
        MakeShape_Done(builder, (global::TopoDS_Shape*)solid);
    }

    /// <summary>
    /// The vertex's point, moved by its location; false for a shape that is not a vertex.
    /// </summary>
    internal static bool BRep_Tool_Pnt(global::TopoDS_Shape* vertex, double* xyz)
    {
        byte* tshape = TShapeOf(vertex);
        if (tshape == null || *(int*)(tshape + 32) != (int)global::TELVIBEX.Occt.TopAbs_ShapeEnum.VERTEX) return false;
        double* p = (double*)(tshape + 56);
        double* m = stackalloc double[12];
        if (TopLoc_Location_Matrix((global::TopLoc_Location*)((byte*)vertex + 4), m))
        {
            for (int r = 0; r < 3; r++) xyz[r] = m[r * 4] * p[0] + m[r * 4 + 1] * p[1] + m[r * 4 + 2] * p[2] + m[r * 4 + 3];
        }
        else
        {
            xyz[0] = p[0]; xyz[1] = p[1]; xyz[2] = p[2];
        }
        return true;
    }

    // TopExp_Explorer: +0 the current shape (12 bytes), +12 non-zero while there is one, +16 depth,
    // +20 stack (32-bit pointer to 16-byte levels: the parent shape as seen from the root, then the
    // index of its next sub-shape), +24 its capacity in levels, +28 the type looked for, +32 the type
    // to avoid. Locations and orientations accumulate down the levels.
    internal static global::TopExp_Explorer* TopExp_Explorer_New() => (global::TopExp_Explorer*)OcctKernel.Allocate(64);

    internal static void TopExp_Explorer_Init(void* explorer, global::TopoDS_Shape* shape, global::TELVIBEX.Occt.TopAbs_ShapeEnum toFind, global::TELVIBEX.Occt.TopAbs_ShapeEnum toAvoid)
    {
        byte* e = (byte*)explorer;
        *(int*)(e + 16) = 0;
        *(int*)(e + 28) = (int)toFind;
        *(int*)(e + 32) = (int)toAvoid;
        *(int*)(e + 12) = 0;
        byte* tshape = TShapeOf(shape);
        if (tshape == null) return;
        var type = (global::TELVIBEX.Occt.TopAbs_ShapeEnum)(*(int*)(tshape + 32));
        if (type == toFind)
        {
            Buffer.MemoryCopy(shape, e, 12, 12);
            *(int*)(e + 12) = 1;
            return;
        }
        if (!ExplorerDescends(e, type)) return;
        ExplorerPush(e, (byte*)shape);
        ExplorerFind(e);
    }

    private static bool ExplorerDescends(byte* e, global::TELVIBEX.Occt.TopAbs_ShapeEnum type)
    {
        int toFind = *(int*)(e + 28), toAvoid = *(int*)(e + 32);
        return (int)type < toFind && (toAvoid == (int)global::TELVIBEX.Occt.TopAbs_ShapeEnum.SHAPE || (int)type < toAvoid);
    }

    private static void ExplorerPush(byte* e, byte* parent)
    {
        int depth = *(int*)(e + 16), capacity = *(int*)(e + 24);
        byte* stack = (byte*)(nint)(*(int*)(e + 20));
        if (depth == capacity)
        {
            int grown = Math.Max(8, capacity * 2);
            byte* larger = (byte*)OcctKernel.Allocate((nuint)(grown * 16));
            if (stack != null) Buffer.MemoryCopy(stack, larger, depth * 16, depth * 16);
            OcctKernel.Free(stack);
            stack = larger;
            *(int*)(e + 20) = (int)(nint)larger;
            *(int*)(e + 24) = grown;
        }
        Buffer.MemoryCopy(parent, stack + depth * 16, 12, 12);
        *(int*)(stack + depth * 16 + 12) = 0;
        *(int*)(e + 16) = depth + 1;
    }

    /// <summary>
    /// Walks depth first to the next sub-shape of the type looked for.
    /// </summary>
    private static void ExplorerFind(byte* e)
    {
        *(int*)(e + 12) = 0;
        var child = stackalloc byte[12];
        while (*(int*)(e + 16) > 0)
        {
            byte* level = (byte*)(nint)(*(int*)(e + 20)) + (*(int*)(e + 16) - 1) * 16;
            byte* tshape = (byte*)(nint)(*(int*)level);
            int index = *(int*)(level + 12);
            if (index >= *(int*)(tshape + 36)) { *(int*)(e + 16) -= 1; continue; }
            *(int*)(level + 12) = index + 1;
            ComposeChild((byte*)(nint)(*(int*)(tshape + 40)) + index * 12, *(int*)(level + 4), *(int*)(level + 8), child);
            byte* childTShape = (byte*)(nint)(*(int*)child);
            if (childTShape == null) continue;
            var type = (global::TELVIBEX.Occt.TopAbs_ShapeEnum)(*(int*)(childTShape + 32));
            if ((int)type == *(int*)(e + 28))
            {
                Buffer.MemoryCopy(child, e, 12, 12);
                *(int*)(e + 12) = 1;
                return;
            }
            if (ExplorerDescends(e, type)) ExplorerPush(e, child);
        }
    }

    internal static bool TopExp_Explorer_More(void* explorer) => *(int*)((byte*)explorer + 12) != 0;

    internal static void TopExp_Explorer_Next(void* explorer) => ExplorerFind((byte*)explorer);

    internal static global::TopoDS_Shape* TopExp_Explorer_Current(void* explorer) => TopoDS_Shape_Copy((global::TopoDS_Shape*)explorer);

    /// <summary>
    /// The destructor: frees the walk's stack; the block itself goes through aiop.
    /// </summary>
    internal static void aleu(global::TopExp_Explorer* explorer)
    {
        OcctKernel.Free((void*)(nint)(*(int*)((byte*)explorer + 20)));
        *(int*)((byte*)explorer + 20) = 0;
    }
}

internal static unsafe partial class Module1
{
    // Transform builders keep +24 the 3x4 matrix of the transformation (12 doubles) after the
    // result shape at +8; the builder block is 128 bytes.
    internal static BRepBuilderAPI_MakeShape_Native* Transform_New(double* matrix)
    {
        byte* builder = (byte*)OcctKernel.Allocate(128);
        Buffer.MemoryCopy(matrix, builder + 24, 96, 96);
        return (BRepBuilderAPI_MakeShape_Native*)builder;
    }

    /// <summary>
    /// The shape moved by the builder's transformation, composed with its own location; a null
    /// shape leaves the builder not done.
    /// </summary>
    internal static global::TopoDS_Shape* Transform_Modified(void* builder, global::TopoDS_Shape* shape)
    {
        var location = stackalloc int[1];
        *location = (int)(nint)LocationDatum((double*)((byte*)builder + 24));
        return TopoDS_Shape_Located(shape, (global::TopLoc_Location*)location, true);
    }

    internal static void Transform_Perform(void* builder, global::TopoDS_Shape* shape)
    {
        if (TShapeOf(shape) == null) return;
        MakeShape_Done(builder, Transform_Modified(builder, shape));
    }
}

internal static unsafe partial class Module1
{
    // Display objects of the extension half. The renderer is not modelled: the objects keep what
    // they are given. AISX_BatchCloud (1024 bytes; the wrapper half reads up to +780): +800
    // polyline point count, +804 the points (32-bit pointer to x, y, z doubles), +808 polyline
    // count, +812 the counts (32-bit pointer), +816 closed flag, +820 line colour, +832 point
    // colour, +844 outside colour (12 bytes each), +856 the shape it was made from (12 bytes).
    internal static global::AISX_BatchCloud* BatchCloudNew() => (global::AISX_BatchCloud*)OcctKernel.Allocate(1024);

    internal static void BatchCloudSetShape(global::AISX_BatchCloud* cloud, global::TopoDS_Shape* shape) =>
        Buffer.MemoryCopy(shape, (byte*)cloud + 856, 12, 12);

    internal static void BatchCloudSetPolylines(global::AISX_BatchCloud* cloud, double* coordinates, int coordinateCount, int* counts, int polylineCount, bool closed)
    {
        byte* c = (byte*)cloud;
        OcctKernel.Free((void*)(nint)(*(int*)(c + 804)));
        OcctKernel.Free((void*)(nint)(*(int*)(c + 812)));
        int points = coordinateCount / 3;
        *(int*)(c + 800) = points;
        *(int*)(c + 804) = (int)(nint)CopyBlock(coordinates, points * 3 * sizeof(double));
        *(int*)(c + 808) = polylineCount;
        *(int*)(c + 812) = (int)(nint)CopyBlock(counts, polylineCount * sizeof(int));
        *(int*)(c + 816) = closed ? 1 : 0;
    }

    internal static void BatchCloudSetLineColor(global::AISX_BatchCloud* cloud, global::Quantity_Color* color) => Buffer.MemoryCopy(color, (byte*)cloud + 820, 12, 12);

    internal static void BatchCloudSetPointColor(global::AISX_BatchCloud* cloud, global::Quantity_Color* color) => Buffer.MemoryCopy(color, (byte*)cloud + 832, 12, 12);

    internal static void BatchCloudSetOutsideColor(global::AISX_BatchCloud* cloud, global::Quantity_Color* color) => Buffer.MemoryCopy(color, (byte*)cloud + 844, 12, 12);

    // The range box of range colouring: min x, y, z and max x, y, z at +872 (6 doubles).
    internal static void BatchCloudSetRangeBounds(global::AISX_BatchCloud* cloud, double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    {
        double* range = (double*)((byte*)cloud + 872);
        range[0] = minX; range[1] = minY; range[2] = minZ;
        range[3] = maxX; range[4] = maxY; range[5] = maxZ;
    }

    // AISX_Plane (512 bytes; the wrapper half keeps its sizes at +384 and +392): +400 the location,
    // normal and X direction (9 doubles).
    internal static global::AISX_Plane* PlaneNew() => (global::AISX_Plane*)OcctKernel.Allocate(512);

    internal static void PlaneSetPosition(global::AISX_Plane* plane, double x, double y, double z, double nx, double ny, double nz, double xx, double xy, double xz)
    {
        double* p = (double*)((byte*)plane + 400);
        p[0] = x; p[1] = y; p[2] = z; p[3] = nx; p[4] = ny; p[5] = nz; p[6] = xx; p[7] = xy; p[8] = xz;
    }

    // AISX_InstanceFilter: +16 count, +20 the objects (32-bit pointer to 32-bit slots), +24 capacity.
    internal static global::AISX_InstanceFilter* InstanceFilterNew() => (global::AISX_InstanceFilter*)OcctKernel.Allocate(64);

    internal static void InstanceFilterAdd(global::AISX_InstanceFilter* filter, global::AIS_InteractiveObject* instance) => FilterListAdd(filter, instance);

    // Composition filters keep their filters the same way (+16 count, +20 the list, +24 capacity).
    internal static global::SelectMgr_CompositionFilter* CompositionFilter_New() => (global::SelectMgr_CompositionFilter*)OcctKernel.Allocate(64);

    internal static void CompositionFilter_Add(global::SelectMgr_CompositionFilter* filter, global::SelectMgr_Filter* member) => FilterListAdd(filter, member);

    internal static bool aptf(global::SelectMgr_CompositionFilter* filter) => *(int*)((byte*)filter + 16) == 0;

    internal static void ajxu(global::SelectMgr_CompositionFilter* filter) => *(int*)((byte*)filter + 16) = 0;

    private static void FilterListAdd(void* filter, void* instance)
    {
        byte* f = (byte*)filter;
        int count = *(int*)(f + 16), capacity = *(int*)(f + 24);
        int* items = (int*)(nint)(*(int*)(f + 20));
        if (count == capacity)
        {
            int grown = Math.Max(8, capacity * 2);
            int* larger = (int*)OcctKernel.Allocate((nuint)(grown * 4));
            if (items != null) Buffer.MemoryCopy(items, larger, count * 4, count * 4);
            OcctKernel.Free(items);
            items = larger;
            *(int*)(f + 20) = (int)(nint)larger;
            *(int*)(f + 24) = grown;
        }
        items[count] = (int)(nint)instance;
        *(int*)(f + 16) = count + 1;
    }
}

/// <summary>
/// The stand-in's block for a BRepBuilderAPI builder (see MakeShape_New).
/// </summary>
internal struct BRepBuilderAPI_MakeShape_Native
{
}

internal static unsafe partial class Module1
{
    // Presentation state the wrappers set on display objects and contexts. The renderer is not
    // modelled, so the stand-in keeps these settings beside the native objects, keyed by their
    // address, and gives them back.
    private sealed class PresentableState
    {
        public int ZLayer;
        public double Transparency;
        public double Width = 1.0;
        public float[] Color;
        public double[] Transformation;
        public nint Drawer;
        public nint ViewAffinity;
    }

    private static readonly Dictionary<nint, PresentableState> Presentables = new Dictionary<nint, PresentableState>();
    private static readonly Dictionary<nint, HashSet<nint>> DisplayedObjects = new Dictionary<nint, HashSet<nint>>();

    private static PresentableState StateOf(void* presentable)
    {
        lock (Presentables)
        {
            if (!Presentables.TryGetValue((nint)presentable, out var state))
                Presentables[(nint)presentable] = state = new PresentableState();
            return state;
        }
    }

    internal static void Presentable_SetZLayer(void* presentable, int layer) => StateOf(presentable).ZLayer = layer;

    internal static int Presentable_ZLayer(void* presentable) => StateOf(presentable).ZLayer;

    internal static void Presentable_SetTransparency(void* presentable, double value) => StateOf(presentable).Transparency = value;

    internal static double Presentable_Transparency(void* presentable) => StateOf(presentable).Transparency;

    internal static void Presentable_SetWidth(void* presentable, double width) => StateOf(presentable).Width = width;

    internal static void Presentable_SetColor(void* presentable, global::Quantity_Color* color)
    {
        float* rgb = (float*)color;
        StateOf(presentable).Color = new[] { rgb[0], rgb[1], rgb[2] };
    }

    internal static void Presentable_SetTransformation(void* presentable, double* matrix)
    {
        var copy = new double[12];
        for (int i = 0; i < 12; i++) copy[i] = matrix[i];
        StateOf(presentable).Transformation = copy;
    }

    internal static void Presentable_ResetTransformation(void* presentable) => StateOf(presentable).Transformation = null;

    /// <summary>
    /// Writes the object's 3x4 transformation; false when it has none (the identity).
    /// </summary>
    internal static bool Presentable_Transformation(void* presentable, double* matrix)
    {
        var stored = StateOf(presentable).Transformation;
        if (stored == null) return false;
        for (int i = 0; i < 12; i++) matrix[i] = stored[i];
        return true;
    }

    private static HashSet<nint> DisplayedBy(void* context)
    {
        lock (DisplayedObjects)
        {
            if (!DisplayedObjects.TryGetValue((nint)context, out var set))
                DisplayedObjects[(nint)context] = set = new HashSet<nint>();
            return set;
        }
    }

    internal static void Context_Display(void* context, void* presentable) { lock (DisplayedObjects) DisplayedBy(context).Add((nint)presentable); }

    internal static void Context_Erase(void* context, void* presentable) { lock (DisplayedObjects) DisplayedBy(context).Remove((nint)presentable); }

    internal static bool Context_IsDisplayed(void* context, void* presentable) { lock (DisplayedObjects) return DisplayedBy(context).Contains((nint)presentable); }

    // Detection (MoveTo): the stand-in keeps no selection structures, so nothing is ever detected
    // and the detected sequence the wrapper reads stays empty.
    internal static void Context_MoveTo(void* context, int x, int y, global::V3d_View* view) { }

    internal static global::AIS_InteractiveObject* Context_DetectedInteractive(void* context) => null;

    internal static global::TopoDS_Shape* Context_DetectedShape(void* context) => null;

    /// <summary>
    /// An AIS_Shape holding the shape where its wrapper keeps it (+288, with the flag at +424).
    /// </summary>
    internal static global::AIS_Shape* AIS_Shape_Ctor(global::TopoDS_Shape* shape)
    {
        var aisShape = (global::AIS_Shape*)OcctKernel.Allocate(512);
        lock (Presentables) Presentables.Remove((nint)aisShape);
        auhu((byte*)aisShape + 288, shape);
        *((byte*)aisShape + 424) = 1;
        return aisShape;
    }

    /// <summary>
    /// TopoDS_Shape assignment: the TShape, location and orientation are copied.
    /// </summary>
    internal static void auhu(void* target, global::TopoDS_Shape* source) => Buffer.MemoryCopy(source, target, 12, 12);
}

internal static unsafe partial class Module1
{
    // Aspects keep +4 the reference count the Standard_Transient wrappers release, and the stand-in's
    // own +16 colour (12 bytes), +28 type of line or marker, +32 width or scale.
    internal static global::Prs3d_LineAspect* Prs3d_LineAspect_Ctor(global::Quantity_Color* color, int type, double width) =>
        (global::Prs3d_LineAspect*)NewAspect(color, type, width);

    internal static void Prs3d_LineAspect_SetWidth(global::Prs3d_LineAspect* aspect, double width) =>
        *(double*)((byte*)aspect + 32) = width;

    internal static global::Prs3d_PointAspect* Prs3d_PointAspect_Ctor(int type, global::Quantity_Color* color, double scale) =>
        (global::Prs3d_PointAspect*)NewAspect(color, type, scale);

    private static byte* NewAspect(global::Quantity_Color* color, int type, double value)
    {
        byte* aspect = (byte*)OcctKernel.Allocate(64);
        *(int*)(aspect + 4) = 1;
        Buffer.MemoryCopy(color, aspect + 16, 12, 12);
        *(int*)(aspect + 28) = type;
        *(double*)(aspect + 32) = value;
        return aspect;
    }
}

internal static unsafe partial class Module1
{
    // IntCurvesFace_ShapeIntersector: the wrapper reads +4 done and +104 the hit count. Finding hits
    // needs the faces' surfaces, which the stand-in does not keep, so an intersector has none.
    internal static global::IntCurvesFace_ShapeIntersector* IntCurvesFace_ShapeIntersector_Ctor() =>
        (global::IntCurvesFace_ShapeIntersector*)OcctKernel.Allocate(128);

    internal static void IntCurvesFace_ShapeIntersector_Pnt(global::IntCurvesFace_ShapeIntersector* self, int index, double* xyz)
    {
        xyz[0] = xyz[1] = xyz[2] = 0.0;
    }
}

internal static unsafe partial class Module1
{
    internal static global::StdSelect_ShapeTypeFilter* StdSelect_ShapeTypeFilter_Ctor(int type)
    {
        var filter = OcctKernel.New<global::StdSelect_ShapeTypeFilter>();
        filter->myType = type;
        return filter;
    }
}

internal static unsafe partial class Module1
{
    // BRepBndLib: the stand-in keeps no curves or surfaces, so a shape's box is the box of what it
    // does keep: its vertex points and face triangulation nodes, each moved by the locations on the
    // way down to it.
    internal static void akoy(global::TopoDS_Shape* shape, global::Bnd_Box* box, bool useTriangulation) => AddShapePoints(shape, box);

    internal static void akox(global::TopoDS_Shape* shape, global::Bnd_Box* box) => AddShapePoints(shape, box);

    internal static void akow(global::TopoDS_Shape* shape, global::Bnd_Box* box, bool useTriangulation, bool useShapeTolerance) => AddShapePoints(shape, box);

    private static void AddShapePoints(global::TopoDS_Shape* shape, global::Bnd_Box* box)
    {
        double* identity = stackalloc double[12];
        identity[0] = identity[5] = identity[10] = 1.0;
        AddShapePoints((byte*)shape, identity, box);
    }

    private static void AddShapePoints(byte* shape, double* outer, global::Bnd_Box* box)
    {
        byte* tshape = (byte*)(nint)(*(int*)shape);
        if (tshape == null) return;
        double* m = stackalloc double[12];
        double* own = stackalloc double[12];
        if (TopLoc_Location_Matrix((global::TopLoc_Location*)(shape + 4), own))
        {
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                {
                    double v = c == 3 ? outer[r * 4 + 3] : 0.0;
                    for (int k = 0; k < 3; k++) v += outer[r * 4 + k] * own[k * 4 + c];
                    m[r * 4 + c] = v;
                }
        }
        else
        {
            Buffer.MemoryCopy(outer, m, 96, 96);
        }

        var type = (global::TELVIBEX.Occt.TopAbs_ShapeEnum)(*(int*)(tshape + 32));
        if (type == global::TELVIBEX.Occt.TopAbs_ShapeEnum.VERTEX)
            AddPoint(box, m, (double*)(tshape + 56));
        byte* block = (byte*)(nint)(*(int*)(tshape + 48));
        if (block != null)
        {
            double* nodes = (double*)(nint)(*(int*)(block + 8));
            for (int i = 0, n = *(int*)block; i < n; i++) AddPoint(box, m, nodes + 3 * i);
        }
        byte* items = (byte*)(nint)(*(int*)(tshape + 40));
        for (int i = 0, n = *(int*)(tshape + 36); i < n; i++)
            AddShapePoints(items + i * 12, m, box);
    }

    private static void AddPoint(global::Bnd_Box* box, double* m, double* p) =>
        akjd(box,
            m[0] * p[0] + m[1] * p[1] + m[2] * p[2] + m[3],
            m[4] * p[0] + m[5] * p[1] + m[6] * p[2] + m[7],
            m[8] * p[0] + m[9] * p[1] + m[10] * p[2] + m[11]);

    // gp_GTrsf (OCCT's layout): +0 the 3x3 matrix row by row, +72 the translation, +96 the form,
    // +104 the scale.
    internal static global::gp_GTrsf* gp_GTrsf_Ctor(double* matrix)
    {
        double* g = (double*)OcctKernel.Allocate(112);
        for (int r = 0; r < 3; r++)
        {
            for (int c = 0; c < 3; c++) g[r * 3 + c] = matrix[r * 4 + c];
            g[9 + r] = matrix[r * 4 + 3];
        }
        *(int*)((byte*)g + 96) = 6;
        g[13] = 1.0;
        return (global::gp_GTrsf*)g;
    }

    /// <summary>
    /// Sets one coefficient (rows 1..3, columns 1..4, the fourth being the translation); the form
    /// becomes Other (6).
    /// </summary>
    internal static void aocx(global::gp_GTrsf* gtrsf, int row, int col, double value)
    {
        if (row < 1 || row > 3 || col < 1 || col > 4) throw new IndexOutOfRangeException("Standard_OutOfRange: gp_GTrsf::SetValue");
        double* g = (double*)gtrsf;
        if (col == 4) g[9 + row - 1] = value;
        else g[(row - 1) * 3 + col - 1] = value;
        *(int*)((byte*)gtrsf + 96) = 6;
    }
}

internal static unsafe partial class Module1
{
    // gp_Lin (OCCT's layout): +0 the location, +24 the direction.
    internal static global::gp_Lin* gp_Lin_Ctor(double x, double y, double z, double dx, double dy, double dz)
    {
        double* line = (double*)OcctKernel.Allocate(48);
        line[0] = x; line[1] = y; line[2] = z; line[3] = dx; line[4] = dy; line[5] = dz;
        return (global::gp_Lin*)line;
    }

    /// <summary>
    /// Coefficient (row, col): rows 1..3, columns 1..4, the fourth being the translation.
    /// </summary>
    internal static double aocu(global::gp_GTrsf* gtrsf, int row, int col)
    {
        if (row < 1 || row > 3 || col < 1 || col > 4) throw new IndexOutOfRangeException("Standard_OutOfRange: gp_GTrsf::Value");
        double* g = (double*)gtrsf;
        return col == 4 ? g[9 + row - 1] : g[(row - 1) * 3 + col - 1];
    }

    /// <summary>
    /// self = self * other: other applies first.
    /// </summary>
    internal static void aocs(global::gp_GTrsf* self, global::gp_GTrsf* other) => GTrsfProduct(self, (double*)self, (double*)other);

    /// <summary>
    /// self = other * self.
    /// </summary>
    internal static void aocr(global::gp_GTrsf* self, global::gp_GTrsf* other) => GTrsfProduct(self, (double*)other, (double*)self);

    private static void GTrsfProduct(global::gp_GTrsf* target, double* a, double* b)
    {
        double* product = stackalloc double[12];
        for (int r = 0; r < 3; r++)
        {
            for (int c = 0; c < 3; c++)
                product[r * 3 + c] = a[r * 3] * b[c] + a[r * 3 + 1] * b[3 + c] + a[r * 3 + 2] * b[6 + c];
            product[9 + r] = a[r * 3] * b[9] + a[r * 3 + 1] * b[10] + a[r * 3 + 2] * b[11] + a[9 + r];
        }
        Buffer.MemoryCopy(product, target, 96, 96);
        *(int*)((byte*)target + 96) = 6;
    }

    // BRep_Builder: making a vertex, edge or face gives the shape a new empty TShape of that type;
    // a vertex made at a point keeps the point.
    internal static void qeu(global::BRep_Builder* builder, global::TopoDS_Vertex* vertex) => TopoDS_TShape_Make((global::TopoDS_Shape*)vertex, global::TELVIBEX.Occt.TopAbs_ShapeEnum.VERTEX);

    internal static void qfc(global::BRep_Builder* builder, global::TopoDS_Edge* edge) => TopoDS_TShape_Make((global::TopoDS_Shape*)edge, global::TELVIBEX.Occt.TopAbs_ShapeEnum.EDGE);

    internal static void qfi(global::BRep_Builder* builder, global::TopoDS_Face* face) => TopoDS_TShape_Make((global::TopoDS_Shape*)face, global::TELVIBEX.Occt.TopAbs_ShapeEnum.FACE);

    internal static void BRep_Builder_MakeVertex(global::BRep_Builder* builder, global::TopoDS_Vertex* vertex, double x, double y, double z, double tolerance) =>
        NewVertex((global::TopoDS_Shape*)vertex, x, y, z);
}

internal static unsafe partial class Module1
{
    // Wire builders (the builder block): +8 the wire made so far, +4 done once it holds an edge.
    private static void WireAddEdge(void* builder, global::TopoDS_Shape* edge)
    {
        if (TShapeOf(edge) == null) return;
        var wire = (global::TopoDS_Shape*)((byte*)builder + 8);
        if (TShapeOf(wire) == null) TopoDS_TShape_Make(wire, global::TELVIBEX.Occt.TopAbs_ShapeEnum.WIRE);
        TopoDS_TShape_Add(wire, edge);
        *(int*)((byte*)builder + 4) = 1;
    }

    internal static void BRepBuilderAPI_MakeWire_Add_2(global::TELVIBEX.Occt.BRepBuilderAPI_MakeWire.BRepBuilderAPI_MakeWire_* builder, global::TopoDS_Edge* edge) =>
        WireAddEdge(builder, (global::TopoDS_Shape*)edge);

    /// <summary>
    /// Adds the edges of the wire.
    /// </summary>
    internal static void BRepBuilderAPI_MakeWire_Add_1(global::TELVIBEX.Occt.BRepBuilderAPI_MakeWire.BRepBuilderAPI_MakeWire_* builder, global::TopoDS_Wire* wire)
    {
        byte* tshape = TShapeOf((global::TopoDS_Shape*)wire);
        if (tshape == null) return;
        byte* items = (byte*)(nint)(*(int*)(tshape + 40));
        for (int i = 0, n = *(int*)(tshape + 36); i < n; i++) WireAddEdge(builder, (global::TopoDS_Shape*)(items + i * 12));
    }

    /// <summary>
    /// WireDone (0) once an edge was added, EmptyWire (1) before.
    /// </summary>
    internal static global::TELVIBEX.Occt.BRepBuilderAPI_WireError BRepBuilderAPI_MakeWire_Error(global::TELVIBEX.Occt.BRepBuilderAPI_MakeWire.BRepBuilderAPI_MakeWire_* builder) =>
        (global::TELVIBEX.Occt.BRepBuilderAPI_WireError)(MakeShape_IsDone(builder) ? 0 : 1);

    // Polygon builders also keep +24 the first vertex, +36 the last one (12 bytes each), +48 the
    // vertex count and +52 whether the last Add made an edge.
    internal static void BRepBuilderAPI_MakePolygon_Add_0(global::TELVIBEX.Occt.BRepBuilderAPI_MakePolygon.BRepBuilderAPI_MakePolygon_* builder, global::TopoDS_Vertex* vertex)
    {
        byte* b = (byte*)builder;
        *(int*)(b + 52) = 0;
        if (TShapeOf((global::TopoDS_Shape*)vertex) == null) return;
        if (*(int*)(b + 48) == 0)
        {
            Buffer.MemoryCopy(vertex, b + 24, 12, 12);
        }
        else
        {
            if (!PolygonEdge(builder, (global::TopoDS_Shape*)(b + 36), (global::TopoDS_Shape*)vertex)) return;
            *(int*)(b + 52) = 1;
        }
        Buffer.MemoryCopy(vertex, b + 36, 12, 12);
        *(int*)(b + 48) += 1;
    }

    /// <summary>
    /// A vertex at the point, then added as above.
    /// </summary>
    internal static void BRepBuilderAPI_MakePolygon_AddPoint(global::TELVIBEX.Occt.BRepBuilderAPI_MakePolygon.BRepBuilderAPI_MakePolygon_* builder, double x, double y, double z)
    {
        byte* b = (byte*)builder;
        if (*(int*)(b + 48) > 0)
        {
            double* last = (double*)(TShapeOf((global::TopoDS_Shape*)(b + 36)) + 56);
            if (last[0] == x && last[1] == y && last[2] == z) { *(int*)(b + 52) = 0; return; }
        }
        var vertex = stackalloc byte[12];
        new Span<byte>(vertex, 12).Clear();
        NewVertex((global::TopoDS_Shape*)vertex, x, y, z);
        BRepBuilderAPI_MakePolygon_Add_0(builder, (global::TopoDS_Vertex*)vertex);
    }

    private static bool PolygonEdge(void* builder, global::TopoDS_Shape* from, global::TopoDS_Shape* to)
    {
        var edgeBuilder = stackalloc byte[64];
        new Span<byte>(edgeBuilder, 64).Clear();
        MakeEdge_Build(edgeBuilder, from, to);
        if (*(int*)(edgeBuilder + 4) == 0) return false;
        WireAddEdge(builder, (global::TopoDS_Shape*)(edgeBuilder + 8));
        return true;
    }

    internal static byte BRepBuilderAPI_MakePolygon_Added(global::TELVIBEX.Occt.BRepBuilderAPI_MakePolygon.BRepBuilderAPI_MakePolygon_* builder) => (byte)*(int*)((byte*)builder + 52);

    /// <summary>
    /// Joins the last vertex to the first with an edge; the wire is then flagged Closed (bit 4 of
    /// the TShape flags, as the wrappers read them).
    /// </summary>
    internal static void BRepBuilderAPI_MakePolygon_Close(global::TELVIBEX.Occt.BRepBuilderAPI_MakePolygon.BRepBuilderAPI_MakePolygon_* builder)
    {
        byte* b = (byte*)builder;
        if (*(int*)(b + 48) < 3) return;
        if (PolygonEdge(builder, (global::TopoDS_Shape*)(b + 36), (global::TopoDS_Shape*)(b + 24)))
            *(int*)(TShapeOf((global::TopoDS_Shape*)(b + 8)) + 28) |= 1 << 4;
    }
}

internal static unsafe partial class Module1
{
    // BRepTools_WireExplorer walks the wire's edges in the order they were added (the stand-in keeps
    // no vertex geometry to chain them by): the same block layout as TopoDS_Iterator.
    internal static global::BRepTools_WireExplorer* BRepTools_WireExplorer_New() => (global::BRepTools_WireExplorer*)OcctKernel.Allocate(64);

    internal static void NativeInit(global::BRepTools_WireExplorer* self, global::TopoDS_Wire* wire) =>
        TopoDS_Iterator_Initialize_2((global::TopoDS_Iterator*)self, (global::TopoDS_Shape*)wire, true, true);

    internal static void NativeInit(global::BRepTools_WireExplorer* self, global::TopoDS_Wire* wire, global::TopoDS_Face* face) => NativeInit(self, wire);

    internal static void NativeInit(global::BRepTools_WireExplorer* self, global::TopoDS_Wire* wire, global::TopoDS_Face* face, double uMin, double uMax, double vMin, double vMax) => NativeInit(self, wire);

    internal static bool NativeMore(global::BRepTools_WireExplorer* self) => TopoDS_Iterator_More((global::TopoDS_Iterator*)self);

    internal static void NativeNext(global::BRepTools_WireExplorer* self) => TopoDS_Iterator_Next((global::TopoDS_Iterator*)self);

    internal static global::TELVIBEX.Occt.TopAbs_Orientation NativeOrientation(global::BRepTools_WireExplorer* self) =>
        (global::TELVIBEX.Occt.TopAbs_Orientation)(*(int*)((byte*)self + 8));

    internal static global::TopoDS_Shape* BRepTools_WireExplorer_Current(global::BRepTools_WireExplorer* self) => TopoDS_Shape_Copy((global::TopoDS_Shape*)self);
}

internal static unsafe partial class Module1
{
    // TopoDS_Shape's own members (TopoDS_Shape.Methods.cs) over the stand-in's shapes.

    /// <summary>
    /// Handle nullify: the TShape handle (or any 32-bit handle) becomes null.
    /// </summary>
    internal static void jwd(global::opencascade.me* handle) => *(int*)handle = 0;

    /// <summary>
    /// Location list clear: the identity.
    /// </summary>
    internal static void jwg(global::opencascade.NativeList* list) => *(int*)list = 0;

    /// <summary>
    /// Location assignment: the target takes the source's datum.
    /// </summary>
    internal static global::TopLoc_SListOfItemLocation* aipz(global::TopLoc_SListOfItemLocation* target, void* source)
    {
        *(int*)target = *(int*)source;
        return target;
    }

    internal static int afud(global::TopoDS_Shape* shape) => TopoDS_TShape_NbChildren(shape);

    /// <summary>
    /// Move: the shape's location becomes position * its location.
    /// </summary>
    internal static void afum(global::TopoDS_Shape* shape, global::TopLoc_Location* position, bool raiseException)
    {
        var moved = TopoDS_Shape_Located(shape, position, true);
        *(int*)((byte*)shape + 4) = *(int*)((byte*)moved + 4);
        OcctKernel.Free(moved);
    }

    /// <summary>
    /// EmptyCopy: a new TShape of the same type with no sub-shapes.
    /// </summary>
    internal static void aftz(global::TopoDS_Shape* shape)
    {
        byte* tshape = TShapeOf(shape);
        if (tshape != null) TopoDS_TShape_Make(shape, (global::TELVIBEX.Occt.TopAbs_ShapeEnum)(*(int*)(tshape + 32)));
    }

    /// <summary>
    /// IsSame: the same TShape at the same location (equal datum or equal matrices).
    /// </summary>
    internal static bool kaf(global::TopoDS_Shape* shape, global::TopoDS_Shape* other)
    {
        if (*(int*)shape != *(int*)other) return false;
        int a = *(int*)((byte*)shape + 4), b = *(int*)((byte*)other + 4);
        if (a == b) return true;
        if (a == 0 || b == 0) return false;
        return new ReadOnlySpan<byte>((byte*)(nint)a + 8, 96).SequenceEqual(new ReadOnlySpan<byte>((byte*)(nint)b + 8, 96));
    }

    /// <summary>
    /// IsEqual: IsSame with the same orientation.
    /// </summary>
    internal static bool lgm(global::TopoDS_Shape* shape, global::TopoDS_Shape* other) =>
        kaf(shape, other) && *(int*)((byte*)shape + 8) == *(int*)((byte*)other + 8);

    // TopAbs orientation algebra: FORWARD 0, REVERSED 1, INTERNAL 2, EXTERNAL 3.

    /// <summary>
    /// Complement: FORWARD and REVERSED swap, INTERNAL and EXTERNAL swap.
    /// </summary>
    internal static int arka(global::TopAbs_Orientation orientation) => (int)orientation ^ 1;

    /// <summary>
    /// Reverse: FORWARD and REVERSED swap; INTERNAL and EXTERNAL stay.
    /// </summary>
    internal static int arkb(global::TopAbs_Orientation orientation) => (int)orientation < 2 ? (int)orientation ^ 1 : (int)orientation;

    /// <summary>
    /// Compose(o1, o2): an INTERNAL or EXTERNAL o2 wins; a REVERSED o2 reverses o1; FORWARD keeps it.
    /// </summary>
    internal static int arkc(global::TopAbs_Orientation o1, global::TopAbs_Orientation o2) =>
        (int)o2 >= 2 ? (int)o2 : (int)o2 == 1 ? arkb(o1) : (int)o1;
}

internal static unsafe partial class Module1
{
    /// <summary>
    /// A boolean operation's builder (BOPAlgo_Operation: 0 common, 1 fuse, 2 cut) keeping its two
    /// arguments at +64 and +76; the stand-in does not compute it, so it is never done.
    /// </summary>
    internal static BRepBuilderAPI_MakeShape_Native* Boolean_New(global::TopoDS_Shape* argument, global::TopoDS_Shape* tool, int operation)
    {
        byte* builder = (byte*)OcctKernel.Allocate(96);
        Buffer.MemoryCopy(argument, builder + 64, 12, 12);
        Buffer.MemoryCopy(tool, builder + 76, 12, 12);
        *(int*)(builder + 88) = operation;
        return (BRepBuilderAPI_MakeShape_Native*)builder;
    }

    /// <summary>
    /// Runs a boolean operation's builder; the stand-in computes none, so it stays not done.
    /// </summary>
    internal static void Boolean_Build(void* builder) { }
}

internal static unsafe partial class Module1
{
    /// <summary>
    /// The wrapper's batch polyline builder: one vertex per (x, y) pair at z = 0, an edge between
    /// neighbours (chords shorter than 1e-12 are skipped), and the closing edge when closed; the
    /// wire is flagged Closed only if no edge was skipped. Null when no edge was made.
    /// </summary>
    internal static global::TopoDS_Shape* WireBuilder_BuildPolyline(double* xy, int pointCount, bool closed)
    {
        int edgeCount = closed ? pointCount : pointCount - 1;
        if (edgeCount < 1) return null;
        var vertices = new byte[pointCount * 12];
        var wire = OcctKernel.New<global::TopoDS_Shape>();
        TopoDS_TShape_Make(wire, global::TELVIBEX.Occt.TopAbs_ShapeEnum.WIRE);
        int made = 0;
        fixed (byte* v = vertices)
        {
            for (int i = 0; i < pointCount; i++)
                NewVertex((global::TopoDS_Shape*)(v + i * 12), xy[2 * i], xy[2 * i + 1], 0.0);
            var edgeBuilder = stackalloc byte[64];
            for (int i = 0; i < edgeCount; i++)
            {
                int j = (i + 1) % pointCount;
                double dx = xy[2 * j] - xy[2 * i], dy = xy[2 * j + 1] - xy[2 * i + 1];
                if (Math.Sqrt(dx * dx + dy * dy) < 1e-12) continue;
                new Span<byte>(edgeBuilder, 64).Clear();
                MakeEdge_Build(edgeBuilder, (global::TopoDS_Shape*)(v + i * 12), (global::TopoDS_Shape*)(v + j * 12));
                if (*(int*)(edgeBuilder + 4) == 0) continue;
                TopoDS_TShape_Add(wire, (global::TopoDS_Shape*)(edgeBuilder + 8));
                made++;
            }
        }
        if (made == 0)
        {
            OcctKernel.Free(wire);
            return null;
        }
        if (closed && made == edgeCount) *(int*)(TShapeOf(wire) + 28) |= 1 << 4;
        return wire;
    }
}

internal static unsafe partial class Module1
{
    // Shape fixers: the stand-in finds nothing to fix, so a fixer keeps the shape it is given
    // (+224, 12 bytes, past the ShapeFix_Root fields the wrappers read at +32..+65) and gives it
    // back as its result.
    internal static void* ShapeFix_New() => OcctKernel.Allocate(256);

    internal static void aqgw(global::ShapeFix_Face* fixer, global::TopoDS_Face* face) => Buffer.MemoryCopy(face, (byte*)fixer + 224, 12, 12);

    internal static void WireInit(global::ShapeFix_Wire* fixer, global::TopoDS_Wire* wire, global::TopoDS_Face* face, double precision)
    {
        Buffer.MemoryCopy(wire, (byte*)fixer + 224, 12, 12);
        *(double*)((byte*)fixer + 32) = precision;
    }

    internal static void WireLoad(global::ShapeFix_Wire* fixer, global::TopoDS_Wire* wire) => Buffer.MemoryCopy(wire, (byte*)fixer + 224, 12, 12);

    internal static global::TopoDS_Shape* ShapeFix_Result(void* fixer) => TopoDS_Shape_Copy((global::TopoDS_Shape*)((byte*)fixer + 224));
}

internal static unsafe partial class Module1
{
    // BRepExtrema_DistShapeShape: the wrapper reads +8 done and +36 the solution count; the stand-in
    // computes no distances, so both stay 0.
    internal static global::BRepExtrema_DistShapeShape* BRepExtrema_DistShapeShape_Ctor(global::TopoDS_Shape* shape1, global::TopoDS_Shape* shape2) =>
        (global::BRepExtrema_DistShapeShape*)OcctKernel.Allocate(128);

    internal static global::BRepExtrema_DistShapeShape* BRepExtrema_DistShapeShape_Ctor() =>
        (global::BRepExtrema_DistShapeShape*)OcctKernel.Allocate(128);

    internal static void BRepExtrema_DistShapeShape_Point(global::BRepExtrema_DistShapeShape* self, int index, double* xyz)
    {
        xyz[0] = xyz[1] = xyz[2] = 0.0;
    }
}

internal static unsafe partial class Module1
{
    // Bnd_OBB (the wrapper reads +96/+104/+112 the half sizes): void while the half sizes are
    // negative, as a new box's are.
    internal static global::Bnd_OBB* Bnd_OBB_Ctor()
    {
        var box = (global::Bnd_OBB*)OcctKernel.Allocate(160);
        ppw(box);
        return box;
    }

    internal static void ppw(global::Bnd_OBB* box)
    {
        double* half = (double*)((byte*)box + 96);
        half[0] = half[1] = half[2] = -1.0;
    }

    internal static bool ppx(global::Bnd_OBB* box)
    {
        double* half = (double*)((byte*)box + 96);
        return half[0] < 0.0 || half[1] < 0.0 || half[2] < 0.0;
    }

    /// <summary>
    /// BRepCheck_Analyzer's verdict: the stand-in keeps topology only, so a shape is valid when it
    /// is not null and every sub-shape below it is not null either.
    /// </summary>
    internal static bool BRepCheck_Analyzer_IsValid(global::TopoDS_Shape* shape) => TShapeOf(shape) != null && SubShapesValid(TShapeOf(shape));

    private static bool SubShapesValid(byte* tshape)
    {
        byte* items = (byte*)(nint)(*(int*)(tshape + 40));
        for (int i = 0, n = *(int*)(tshape + 36); i < n; i++)
        {
            byte* child = (byte*)(nint)(*(int*)(items + i * 12));
            if (child == null || !SubShapesValid(child)) return false;
        }
        return true;
    }
}

internal static unsafe partial class Module1
{
    // TopTools_IndexedMapOfShape: the keys (TShape and location, as IsSame compares them) are kept
    // beside the native map, keyed by its address; the wrapper reads the count at +20.
    private static readonly Dictionary<nint, List<(int TShape, int Location)>> IndexedMaps = new Dictionary<nint, List<(int, int)>>();

    internal static global::NativeIndexedMap* TopTools_IndexedMapOfShape_New()
    {
        var map = (global::NativeIndexedMap*)OcctKernel.Allocate(32);
        lock (IndexedMaps) IndexedMaps[(nint)map] = new List<(int, int)>();
        return map;
    }

    private static List<(int TShape, int Location)> KeysOf(void* map)
    {
        if (!IndexedMaps.TryGetValue((nint)map, out var keys)) IndexedMaps[(nint)map] = keys = new List<(int, int)>();
        return keys;
    }

    /// <summary>
    /// The 1-based index of the shape, 0 when absent.
    /// </summary>
    internal static int IndexedMap_FindIndex(global::NativeIndexedMap* map, global::TopoDS_Shape* shape)
    {
        lock (IndexedMaps)
        {
            var keys = KeysOf(map);
            var key = stackalloc int[3];
            for (int i = 0; i < keys.Count; i++)
            {
                key[0] = keys[i].TShape;
                key[1] = keys[i].Location;
                key[2] = 0;
                if (kaf((global::TopoDS_Shape*)key, shape)) return i + 1;
            }
            return 0;
        }
    }

    /// <summary>
    /// Adds the shape unless a same shape is there; returns its 1-based index either way.
    /// </summary>
    internal static int AddToIndexedMap(global::NativeIndexedMap* map, global::TopoDS_Shape* shape)
    {
        lock (IndexedMaps)
        {
            int index = IndexedMap_FindIndex(map, shape);
            if (index != 0) return index;
            var keys = KeysOf(map);
            keys.Add((*(int*)shape, *(int*)((byte*)shape + 4)));
            *(int*)((byte*)map + 20) = keys.Count;
            return keys.Count;
        }
    }
}

internal static unsafe partial class Module1
{
    // Extrema_ExtPC: the stand-in finds no extrema (akwp answers not done, akwo no extremum), so a
    // point asked for is a zeroed Extrema_POnCurv (parameter at +0) inside the block.
    internal static global::Extrema_ExtPC* Extrema_ExtPC_Ctor(TELVIBEX.Occt.Pnt point, global::Adaptor3d_Curve* curve, double tolerance) =>
        (global::Extrema_ExtPC*)OcctKernel.Allocate(128);

    internal static global::Extrema_POnCurv* Extrema_ExtPC_Point(global::Extrema_ExtPC* self, int index) =>
        (global::Extrema_POnCurv*)((byte*)self + 64);
}

internal static unsafe partial class Module1
{
    private static readonly Dictionary<nint, nint> ViewCameras = new Dictionary<nint, nint>();

    // V3d_View::Camera: each view keeps one camera block (the wrapper reads the projection type at
    // +112), so what is set on it stays; a new camera is orthographic (0).
    internal static global::Graphic3d_Camera* V3d_View_Camera(global::V3d_View* view) =>
        (global::Graphic3d_Camera*)OneBlockPer(ViewCameras, view);

    // V3d_View::Convert(Xp, Yp, X, Y, Z): the stand-in keeps no projection, so the point is the
    // origin.
    internal static void V3d_View_Convert(global::V3d_View* view, int xp, int yp, double* x, double* y, double* z)
    {
        *x = *y = *z = 0.0;
    }
}


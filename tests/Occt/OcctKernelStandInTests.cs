using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Occt;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class OcctKernelBlocksCollection
{
    /// <summary>Tests that watch which block the stand-in hands out next run one at a time.</summary>
    public const string Name = "OcctKernelBlocks";
}

[Collection(OcctKernelBlocksCollection.Name)]
public unsafe class OcctKernelStandInTests
{
    [Fact]
    public void BndBoxOpenFlagsRoundTripThroughTheNativeBlock()
    {
        var native = OcctKernel.New<global::Bnd_Box>();
        // The wrappers copy pointers through 32-bit ints, so the block must lie below 2 GB.
        Assert.True((ulong)native < 0x80000000UL);

        using var box = new TELVIBEX.Occt.Bnd_Box(native);
        Assert.False(box.IsOpenXmin());
        box.OpenXmin();
        box.OpenZmax();
        Assert.True(box.IsOpenXmin());
        Assert.True(box.IsOpenZmax());
        Assert.False(box.IsOpenYmin());
        Assert.True(box.IsOpen());
    }

    [Fact]
    public void BuilderWithoutNativeInstanceIsDisposedAndDisposeIsRepeatable()
    {
        // BRep_Builder keeps no constructor of its own: it starts with no native builder.
        var builder = new TELVIBEX.Occt.BRep_Builder();
        Assert.True(builder.IsDisposed());
        builder.Dispose();
        builder.Dispose();
        Assert.True(builder.IsDisposed());
    }

    [Fact]
    public void WrappersBuiltByReferenceLeaveTheCallersStorageAlone()
    {
        // A size no other test asks for, so a block given back would be the next one handed out.
        const nuint size = 4096 + 208;
        var bounds = (global::BRepBndLib*)OcctKernel.Allocate(size);
        var explorer = (global::BRepClass3d_SolidExplorer*)OcctKernel.Allocate(size);
        var construct = (global::ShapeConstruct*)OcctKernel.Allocate(size);
        *(int*)bounds = 42;
        *(int*)explorer = 43;
        *(int*)construct = 44;

        new TELVIBEX.Occt.BRepBndLib(ref *bounds).Dispose();
        new TELVIBEX.Occt.BRepClass3d_SolidExplorer(ref *explorer).Dispose();
        new TELVIBEX.Occt.ShapeConstruct(ref *construct).Dispose();

        // The caller still holds the blocks: none is handed out again, nor cleared.
        var next = OcctKernel.Allocate(size);
        Assert.True(next != bounds && next != explorer && next != construct);
        Assert.Equal(42, *(int*)bounds);
        Assert.Equal(43, *(int*)explorer);
        Assert.Equal(44, *(int*)construct);
        OcctKernel.Free(next);
        OcctKernel.Free(bounds);
        OcctKernel.Free(explorer);
        OcctKernel.Free(construct);
    }

    [Fact]
    public void ChangeArray2EditsTheArrayOfTheHandle()
    {
        var handle = new TELVIBEX.Occt.Extrema_HArray2OfPOnCurv(OcctKernel.New<global::Extrema_HArray2OfPOnCurv>());
        handle.ChangeArray2().UpdateLowerBound(5);
        Assert.Equal(5, handle.Lower());
    }

    [Fact]
    public void ChangeMembersOfMapsGiveTheStoredValueNotACopy()
    {
        // The handle's embedded map (at offset 8) holds three keys.
        var handle = (global::TColStd_HPackedMapOfInteger*)OcctKernel.Allocate(64);
        *(int*)((byte*)handle + 8 + 12) = 3;
        Assert.Equal(3, new TELVIBEX.Occt.TColStd_HPackedMapOfInteger(handle).ChangeMap().Extent());

        // The value at the iterator's entry is the block the native side hands out next.
        var iterator = new TELVIBEX.Occt.BRepFill_DataMapOfNodeDataMapOfShapeShape.Iterator(OcctKernel.New<global::NativeDataMap.Iterator>());
        var stored = OcctKernel.New<global::AncestorsLinkage>();
        OcctKernel.Free(stored);
        Assert.True(iterator.ChangeValue().NativeInstance == stored);
    }

    [Fact]
    public void ChangeRenderingParamsEditsTheParametersOfTheView()
    {
        var view = new TELVIBEX.Occt.Graphic3d_CView((global::Graphic3d_CView*)OcctKernel.Allocate(1024));
        view.ChangeRenderingParams().ShadingModel = TELVIBEX.Occt.Graphic3d_TypeOfShadingModel.Phong;
        Assert.Equal(TELVIBEX.Occt.Graphic3d_TypeOfShadingModel.Phong, view.ShadingModel());
    }
}

using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Occt;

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
    public void ShapeConstructByReferenceLeavesTheStorageToItsOwner()
    {
        var native = OcctKernel.New<global::ShapeConstruct>();
        *(int*)native = 0x5A5A;
        new TELVIBEX.Occt.ShapeConstruct(ref *native).Dispose();
        // A block released by the wrapper would be handed out again, zeroed.
        var next = OcctKernel.New<global::ShapeConstruct>();
        Assert.Equal(0x5A5A, *(int*)native);
        OcctKernel.Free(next);
        OcctKernel.Free(native);
    }
}

/*
 * Uses the same lifetime scheme as the other native bases, for command objects. Constructors
 * either adopt a pointer with an ownership flag or start uninitialized with ownership on. Disposal
 * releases the object through DeleteInstance only when the wrapper owns it.
 */
namespace TELVIBEX.Occt;

public abstract unsafe partial class CommandNativeBase : IDisposable
{
    /// <summary>
    /// Chains to the InitMode constructor, so subclasses built this way start with a null pointer
    /// and ownership set.
    /// </summary>
    protected CommandNativeBase() : this(CommandNativeBase.InitMode.Uninitialized) { }

    protected BRepBuilderAPI_Command.BRepBuilderAPI_Command_* _NativeInstance;

    protected bool _DeleteOnFinalize;

    public CommandNativeBase(BRepBuilderAPI_Command.BRepBuilderAPI_Command_* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~CommandNativeBase()
    {
        Dispose(false);
    }

    /// <summary>
    /// Ownership decides whether DeleteInstance runs. Either way the pointer is nulled, so a second
    /// Dispose does nothing.
    /// </summary>
    private void _Dispose_1()
    {
        if ((this is not null) && (_NativeInstance != null))
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }

    public bool IsDisposed()
    {
        return (this is null) || (_NativeInstance == null);
    }

    public override bool Equals(object? obj)
    {
        return (this.GetType().IsInstanceOfType(obj)) &&
                ((nint)_NativeInstance == (nint)((CommandNativeBase)obj)._NativeInstance);
    }

    public override int GetHashCode()
    {
        // Truncates the address to int; equal addresses give equal hashes, which matches Equals.
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        _Dispose_1();
    }

    /// <summary>
    /// Suppresses the finalizer after disposal so it does not run the same release again.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public CommandNativeBase(CommandNativeBase.InitMode init)
    {
        _DeleteOnFinalize = true;
    }

    public enum InitMode : int
    {
        Uninitialized = 0
    }
}

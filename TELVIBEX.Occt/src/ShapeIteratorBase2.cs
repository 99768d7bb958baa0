using System;
using System.Runtime.InteropServices;
using static global::Module1;
namespace TELVIBEX.Occt
{
	/// <summary>
	/// Abstract base class for C# iterators that wrap native shape map iterators.
	/// This class enables iteration over native shape maps using C# foreach,
	/// automatically handling the native iterator lifecycle.
	/// </summary>
	public abstract class ShapeIteratorBase2 : NativeArrayIteratorBase, System.Collections.Generic.IEnumerator<TopoDS_Shape>
	{
		/// <summary>
		/// True once MoveNext has run. The first call only tests More(), because the native
		/// iterator already sits on its first item when created.
		/// </summary>
		private bool _Started;
		/// <summary>
		/// Returns the current shape.
		/// </summary>
		public abstract TopoDS_Shape Value();

		/// <summary>
		/// Determine whether there is a current item to iterate with Next()
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public abstract bool More();

		/// <summary>
		/// Go to the next item
		/// </summary>
		public abstract void Next();

		/// <summary>
		/// Initializes a new instance of the ShapeIteratorBase2.
		/// </summary>
		/// <param name="nativeInstance">Pointer to the native map iterator instance.</param>
		/// <param name="deleteOnFinalize">Whether to delete the native instance during finalization.</param>
		public unsafe ShapeIteratorBase2(NativeMapOfOrientedShape.Iterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base((global::NativeArray.Iterator*)nativeInstance, deleteOnFinalize)
		{
			// If the body throws, the base is disposed here, so the native iterator is not left
			// for the finalizer.
			bool did = false;
			try
			{
				_Started = false;
				did = true;
			}
			finally
			{
				if (!did)
				base.Dispose(true);
			}
		}

		/// <summary>
		/// Advances the enumerator to the next item of the collection.
		/// </summary>
		/// <returns>
		/// <c>true</c> if the enumerator was successfully advanced to the next item; <c>false</c> if the enumerator has passed the end of the collection.
		/// </returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool MoveNext()
		{
			// Skipping Next() on the first call keeps the first item while giving foreach its
			// usual start before the first element.
			if (_Started)
			Next();
			_Started = true;
			return More();
		}

		/// <summary>
		/// Resetting the enumerator is not supported.
		/// </summary>
		public virtual void Reset()
		{
			// The native iterator cannot be rewound; call GetEnumerator again to restart.
			throw new System.NotSupportedException();
		}


		/// <summary>
		/// Gets the current item in the collection.
		/// </summary>
		public virtual TopoDS_Shape Current {
			get { 
				// Read from the native iterator on every access. It is meaningful only after
				// MoveNext returned true.
				return Value(); 
			}
		}

		/// <summary>
		/// Gets the current item in the collection.
		/// </summary>
		object System.Collections.IEnumerator.Current {
			get { 
				return Value(); 
			}
		}
	}
}

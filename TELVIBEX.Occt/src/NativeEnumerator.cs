/*
 * Adapts a native cursor's More, Value and Next calls to IEnumerator so status lists can be walked
 * with foreach; subclasses supply the three calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace TELVIBEX.Occt
{
	public abstract class NativeEnumerator : NativeObject9, IEnumerator<BRepCheck_Status>, IEnumerator, IDisposable
	{
		private bool _Started;

		public unsafe NativeEnumerator(NativeStatusIterator* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
			bool constructed = false;
			try
			{
				_Started = false;
				constructed = true;
			}
			finally
			{
				// If the assignment above threw, the native cursor is released at once instead of
				// waiting for finalization.
				if (!constructed)
				{
					Dispose(disposing: true);
				}
			}
		}

		public virtual bool MoveNext()
		{
			// The first MoveNext only tests More, so the cursor's starting node is yielded first;
			// each later call advances with Next before testing.
			if (_Started)
			{
				Next();
			}
			_Started = true;
			return More();
		}

		public virtual void Reset()
		{
			throw new NotSupportedException();
		}

		public virtual BRepCheck_Status Current => Value();

		object IEnumerator.Current => Value();

		public abstract BRepCheck_Status Value();

		public abstract bool More();

		public abstract void Next();
	}
}

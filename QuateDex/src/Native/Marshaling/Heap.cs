/*
 * Supplies the native memory allocator used by the marshalling code. GlobalHeap creates one shared
 * HeapInterface on first use: a WinHeap when WinSys.Instance can be obtained, otherwise a
 * GenericHeap backed by the process's global heap. A block must be released through the same heap
 * that produced it.
 */
namespace QuateDex.Native.Marshaling {
	using Util;

	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;

	internal static class Heap {
		public interface HeapInterface {
			IntPtr Alloc(uint size);

			void Free(IntPtr ptr);
		}

		/// <summary>
		/// Holds one heap handle obtained through WinSys at construction; the finalizer hands that
		/// handle to HeapDestroyX.
		/// </summary>
		private class WinHeap : HeapInterface {
			private WinSys sys;

			/// <summary>
			/// Any exception while getting WinSys.Instance counts as unavailable, so GlobalHeap
			/// falls back to GenericHeap instead of failing.
			/// </summary>
			public static bool IsAvailable {
				get {
					try {
						return null != WinSys.Instance;
					}
					catch(Exception) {
						return false;
					}
				}
			}

			private IntPtr hHeap = IntPtr.Zero;

			public WinHeap() {
				sys = WinSys.Instance;
				hHeap = sys.HeapCreateX(0, 0, 0);
			}

			~WinHeap() {
				if (!hHeap.Equals(IntPtr.Zero)) {
					sys.HeapDestroyX(hHeap);
				}
			}

			public IntPtr Alloc(uint size) {
				return sys.HeapAllocX(hHeap, 8, size);
			}

			public void Free(IntPtr ptr) {
				sys.HeapFreeX(hHeap, 0, ptr);
			}
		}

		private class GenericHeap : HeapInterface {
			public IntPtr Alloc(uint size) {
				var b = Marshal.AllocHGlobal((int)size);
				// init memory area to 0
				Marshal.Copy(new byte[size], 0, b, (int)size);
				return b;
			}

			public void Free(IntPtr ptr) {
				Marshal.FreeHGlobal(ptr);
			}
		}

		/// <summary>
		/// Backs each block with a pinned managed byte array and keys its handle by the returned
		/// address, so Free can look it up and unpin it; a pointer that did not come from Alloc
		/// raises SystemException.
		/// </summary>
		private class ManagedHeap : HeapInterface {
			private Dictionary<IntPtr, GCHandle> objects = new Dictionary<IntPtr, GCHandle>();

			public IntPtr Alloc(uint size) {
				GCHandle gch = GCHandle.Alloc(new byte[size], GCHandleType.Pinned);
				IntPtr ptr = gch.AddrOfPinnedObject();
				objects.Add(ptr, gch);
				return ptr;
			}

			public void Free(IntPtr ptr) {
				try {
					GCHandle gch = objects[ptr];
					objects.Remove(ptr);
					gch.Free();
				}
				catch (KeyNotFoundException) {
					throw new SystemException("Object freed is not part of heap. Free failed!");
				}
				catch (ArgumentNullException) {
					throw new SystemException("Cannot free a null pointer!");
				}
			}
		}

		private static HeapInterface globalHeap;

		public static HeapInterface GlobalHeap {
			get {
				// The lock makes concurrent first calls create only one heap; later calls return
				// the cached instance.
				lock (typeof(Heap)) {
					if (globalHeap == null) {
						if (WinHeap.IsAvailable) {
							globalHeap = new WinHeap();
						}
						else {
							globalHeap = new GenericHeap();
						}
					}
				}
				return globalHeap;
			}
		}

	}
}

/*
 * Keeps one block of native memory split into equally sized slots, and caches the start address of
 * each slot in an array. The constructor and ResizeIf recompute the slot addresses from the
 * block's Start, and Dispose releases the block and empties the address list.
 */
namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
	using System;
	using Alsaren.DataManager.Utilities;

	public class NativeArrayList : IDisposable
	{
		private NativeArray _nativeArray;
		private IntPtr[] _addresses;
		private int _defaultElementSizeInByte;

		public IntPtr[] Addresses
		{
			get { return _addresses; }
		}

		public int Length
		{
			get { return _addresses.Length; }
		}

		public IntPtr this[int index]
		{
			get { return _addresses[index]; }
		}

		public NativeArrayList(int length, int defaultElementSizeInByte = 0)
		{
			// A size of zero is allowed (it is the default), and then every address equals Start.
			if (defaultElementSizeInByte < 0)
				throw new ArgumentException(nameof(defaultElementSizeInByte));

			_nativeArray = new NativeArray(length * defaultElementSizeInByte);
			_addresses = new IntPtr[length];
			_defaultElementSizeInByte = defaultElementSizeInByte;

			for (int i = 0; i < length; i++)
			{
				_addresses[i] = _nativeArray.Start + (i * defaultElementSizeInByte);
			}
		}

		public void Dispose()
		{
			_nativeArray.Dispose();
			Array.Resize(ref _addresses, 0);
		}

		public void ResizeIf(int newLength, int vectorSize)
		{
			long currLength = _nativeArray.Length;
			// Example: 100 vectors of 64 bytes need 6400 bytes. A block of 20000 bytes exceeds
			// 6400 + 10240 and is resized, while a block of 10000 bytes is kept.
			int requiredTotalOctet = newLength * vectorSize;

			// 필요한 사이즈의 배열이 없거나(작거나)
			// 필요한 사이즈보다 10KB 넘게 큰 경우 크기 조정
			if (currLength < requiredTotalOctet || currLength > requiredTotalOctet + (1024 * 10))
			{
				_nativeArray.Resize(requiredTotalOctet);
			}

			// Addresses are rebuilt on every call, even when the block was not resized, so they
			// always follow the current Start and stride.
			Array.Resize(ref _addresses, newLength);

			for (int i = 0; i < newLength; i++)
			{
				_addresses[i] = _nativeArray.Start + (i * vectorSize);
			}
		}
	}
}

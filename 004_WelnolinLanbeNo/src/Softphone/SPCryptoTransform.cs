/*
 * Wraps a block cipher transform with an extra XOR layer keyed by a byte array. On encryption the
 * XOR is applied before the inner transform; on decryption it is applied after, so each direction
 * undoes the other's steps in reverse order.
 */
using System;

using Welnolin.Security.Cryptography;

namespace Welnolin.LanbeNo.Softphone {
	internal sealed class SPCryptoTransform : CryptoTransform, IDisposable {
		private readonly bool m_encryptor;
		private readonly CryptoTransform m_Transform;
		/// <summary>
		/// Repeating XOR key; SPMediaHandler only builds this wrapper when a non-empty hex key was
		/// given.
		/// </summary>
		private readonly byte[] m_xkey;

		public int InputBlockSize {
			get { return m_Transform.InputBlockSize; }
		}

		public int OutputBlockSize {
			get { return m_Transform.OutputBlockSize; }
		}

		public SPCryptoTransform(CryptoTransform transform, byte[] xkey, bool encryptor) {
			Constraints.NotNull(transform, "transform");

			m_Transform = transform;
			m_xkey = xkey;
			m_encryptor = encryptor;
		}

		public void Dispose() {
			m_Transform.Dispose();
		}

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
			if (m_encryptor) {
				// The XOR is done in place on the caller's input buffer before the inner transform
				// reads it.
				Xor(inputBuffer, inputOffset, inputCount, m_xkey);
			}
			var count = m_Transform.TransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
			if (!m_encryptor) {
				Xor(outputBuffer, outputOffset, count, m_xkey);
			}
			return count;
		}

		//==========

		private static void Xor(byte[] array, int offset, int count, byte[] key, int keyStart = 0) {
			int index;
			int indexMax;
			int keyIndex;
			int keyLength;
			// The key index wraps with modulo and restarts at keyStart on every call: with a
			// 4-byte key and count 6, key bytes 0,1,2,3,0,1 are used.
			for (index = offset, indexMax = index + count, keyIndex = keyStart, keyLength = key.Length; index < indexMax; index++, keyIndex++) {
				array[index] ^= key[keyIndex % keyLength];
			}
		}

	}
}

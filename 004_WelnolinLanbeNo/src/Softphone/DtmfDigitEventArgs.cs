using System;

namespace Welnolin.LanbeNo.Softphone {
	/// <summary>
	/// <para>Provides data for events that report a DTMF digit.</para>
	/// </summary>
	public sealed class DtmfDigitEventArgs : EventArgs {
		/// <summary>
		/// <para>The reported <see cref="DtmfDigit"/>.</para>
		/// </summary>
		public readonly DtmfDigit Digit;

		/// <summary>
		/// <para>The character representing <see cref="Digit"/>.</para>
		/// </summary>
		public char DigitChar {
			// Computed on each read from Digit.
			get { return WPUtility.GetDtmfDigitChar(Digit); }
		}

		internal DtmfDigitEventArgs(DtmfDigit digit) {
			Digit = digit;
		}
	}
}

namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// A digit in the range [0-9][A-D].
	/// </summary>
	public enum DtmfDigit : byte
	{
		D0 = 0,
		D1 = 1,
		D2 = 2,
		D3 = 3,
		D4 = 4,
		D5 = 5,
		D6 = 6,
		D7 = 7,
		D8 = 8,
		D9 = 9,
		/// <summary>
		/// Star and Pound take 10 and 11, so A to D are 12 to 15.
		/// </summary>
		Star = 10,
		Pound = 11,
		A = 12,
		B = 13,
		C = 14,
		D = 15
	}
}

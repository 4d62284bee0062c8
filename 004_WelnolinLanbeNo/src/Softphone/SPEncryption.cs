/*
 * Encryption algorithms; the declared default is Unknown, the last value, while zero is Default.
 */
namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// Encryption algorithm.
	/// </summary>
	[System.ComponentModel.DefaultValue(SPEncryption.Unknown)]
	public enum SPEncryption
	{
		Default, None, AES_128, AES_256,
		Rijndael_128, Rijndael_256,
		TripleDES_128, RC2_128,
		DES_64,
		Unknown
	}
}

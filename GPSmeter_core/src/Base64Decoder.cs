using System;

namespace GPSmeter_core
{
	/// <summary>
	/// Bytes of the Base64 images embedded in waypoint and overlay files
	/// </summary>
	public class Base64Decoder
	{
		private char[] source;

		public Base64Decoder(char[] input)
		{
			source = input;
		}

		public byte[] GetDecoded()
		{
			return Convert.FromBase64CharArray(source, 0, source.Length);
		}
	}
}

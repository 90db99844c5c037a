using System;

namespace GPSmeter_core
{
	/// <summary>
	/// Base64 text of the images embedded in waypoint and overlay files
	/// </summary>
	public class Base64Encoder
	{
		private byte[] source;

		public Base64Encoder(byte[] input)
		{
			source = input;
		}

		public char[] GetEncoded()
		{
			return Convert.ToBase64String(source).ToCharArray();
		}
	}
}

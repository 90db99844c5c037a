using System;
using System.IO;
using System.Media;

namespace DorsaVia
{
	/// <summary>
	/// Plays a WAV stream; on the desktop through System.Media.SoundPlayer
	/// </summary>
	public class Sound
	{
		private Stream wave;

		public Sound(Stream wave)
		{
			this.wave = wave;
		}

		public void Play()
		{
			new SoundPlayer(wave).Play();
		}
	}
}

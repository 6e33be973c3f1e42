using System;

namespace IronStar.Launcher
{
	/// <summary>The newest build the server knows of.</summary>
	sealed class Latest
	{
		public string Version;
		public string File;
		/// <summary>
		/// A Bytes of 0 leaves the progress bar empty, not full.
		/// </summary>
		public long Bytes;
		public string Sha256;
	}

	/// <summary>What came back from asking: the build to play, or what stood in the way of it.</summary>
	enum Answer { Ok, BadLogin, Failed, NoServer }

	/// <summary>Something went wrong that the player should be told, in their words.</summary>
	sealed class UpdateException : Exception
	{
		public UpdateException(string message) : base(message) { }
	}
}

using System.IO;
using System.Security.Cryptography;

namespace IronStar.Launcher
{
	/// <summary>
	/// Checks the server's word against the key it was made with, before a program is run on its say-so.
	/// </summary>
	/// <remarks>
	/// The public half, so this file holds nothing that needs keeping: it can only ever say "this is theirs".
	/// </remarks>
	static class Signing
	{
		const string PublicKey = "<RSAKeyValue><Modulus>pSpKmomNyHj0e1My6TxToGEo3iIQZtlRrWQKpyFHYyBK8fM0JZ9/3v4it61QLj18i8QBJR4hRJy43+7VRb67aV+uDuzkFfCHfIY4AXhS2C99XI2GkuWvZ4T3xp9RwQBFk4zOelGHopQvSVbb8DdVRzQk3bb5pNx1n9pLyrAelPtPtVtERbnSLBl+ykvS1jeSFq/T/nzvjhHXsTQOmOG7+S2dMlx5+nk+778PyOiX5KM96BPPIy7GIq/NbaZBs4WVKgCDSM4PqoU9VijNHF7wlhzBWYCGKEnU9XInbKaTv2+o94sWUlI6DFfB5Zx8Nqad7T0IjSpxnLCNwF+CdN3YW1KCUpx6GaCa500wBYd9CGfktz6SKh8xdaTbeEjARPxggtnWM1LZfp1uBOtus4VG5k75vdwwGIPNwRwxrt0fQbA3yv58K0N1H/OOIxAC8bjZxG942knstHeb5et1WYZOVaAy0xW4duS7XeEG9VbL6FHzIUSYFVC4PhoQIMW+rmHl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		/// <summary>
		/// Whether the signature is the key's word on these bytes. False is false in every case there is:
		/// a check that raised an error would be one a mirror could answer with something that crashed.
		/// </summary>
		public static bool Verifies(byte[] data, byte[] signature)
		{
			// An empty signature is refused before RSA is ever created.
			if (data == null || signature == null || signature.Length == 0)
				return false;

			try
			{
				using (RSA rsa = RSA.Create())
				{
					// The key is parsed on every call; a bad signature length or format throws
					// CryptographicException, which comes back as false.
					rsa.FromXmlString(PublicKey);
					// The padding and hash here must match how the server signs, or every build
					// fails to verify.
					return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
			}
			catch (CryptographicException) { return false; }
		}
	}
}

using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace FaceRecognitionService
{
	public class AuthenticationNonce
	{
		/// <summary>
		/// Maps nonce to (accepted count, expiry). Because it is static, every handler shares it,
		/// and it lives in memory only.
		/// </summary>
		static ConcurrentDictionary<string, Tuple<int, DateTime>> nonces = new ConcurrentDictionary<string, Tuple<int, DateTime>>();

		public static string Generate()
		{
			byte[] rawByteData = new byte[16];

			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(rawByteData);

			RemoveExpired();

			// The nonce is the MD5 hex of 16 random bytes and is valid for one hour.
			string nonce = rawByteData.ToMD5Hash();
			nonces.TryAdd(nonce, new Tuple<int, DateTime>(0, DateTime.Now.AddHours(1)));

			return nonce;
		}

		public static bool IsValid(string nonce, string nonceCount)
		{
			Tuple<int, DateTime> nonceCountExpiryPair = null;
			nonces.TryGetValue(nonce, out nonceCountExpiryPair);
			// nonceCount is hex, and a value not above the stored count is rejected. The accepted
			// count is stored, so each count is accepted once; of two requests that read the same
			// stored count, only the first to store its own is accepted.
			if (nonceCountExpiryPair != null &&
				Convert.ToInt32(nonceCount, 16) > nonceCountExpiryPair.Item1 &&
				nonceCountExpiryPair.Item2 > DateTime.Now)
			{
				//Update the saved nc
				return nonces.TryUpdate(nonce, new Tuple<int, DateTime>(Convert.ToInt32(nonceCount, 16), nonceCountExpiryPair.Item2), nonceCountExpiryPair);
			}
			if (nonceCountExpiryPair != null && nonceCountExpiryPair.Item2 <= DateTime.Now)
			{
				Tuple<int, DateTime> removed;
				nonces.TryRemove(nonce, out removed);
			}
			return false;
		}

		/// <summary>
		/// This runs on each Generate; apart from that, an expired nonce is removed only when it is
		/// presented.
		/// </summary>
		private static void RemoveExpired()
		{
			DateTime now = DateTime.Now;
			foreach (var entry in nonces)
			{
				if (entry.Value.Item2 <= now)
				{
					Tuple<int, DateTime> removed;
					nonces.TryRemove(entry.Key, out removed);
				}
			}
		}
	}
}

using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FaceRecognitionService
{
	/// <summary>
	/// The fields of a Digest Authorization header parameter, e.g. username="admin", nonce="...",
	/// uri="/", nc=00000001, cnonce="...", response="..."; a field that is missing stays null.
	/// </summary>
	public class AuthenticationHeader
	{
		public AuthenticationHeader(string parameter, string method)
		{
			Method = method;
			// Values are either quoted or plain tokens up to the next comma.
			foreach (Match field in Regex.Matches(parameter, "(\\w+)\\s*=\\s*(?:\"([^\"]*)\"|([^\\s,]*))"))
			{
				string value = field.Groups[2].Success ? field.Groups[2].Value : field.Groups[3].Value;
				switch (field.Groups[1].Value)
				{
					case "username": UserName = value; break;
					case "nonce": Nonce = value; break;
					case "nc": NonceCount = value; break;
					case "cnonce": Cnonce = value; break;
					case "uri": Uri = value; break;
					case "response": Response = value; break;
				}
			}
		}

		public string UserName { get; private set; }
		public string Nonce { get; private set; }
		public string NonceCount { get; private set; }
		public string Cnonce { get; private set; }
		public string Uri { get; private set; }
		public string Method { get; private set; }
		public string Response { get; private set; }

		/// <summary>
		/// The WWW-Authenticate Digest challenge; each ToString() issues a new nonce.
		/// </summary>
		public static object UnauthorizedResponseHeader
		{
			get { return new Challenge(); }
		}

		private class Challenge
		{
			public override string ToString()
			{
				return string.Format("realm=\"{0}\", nonce=\"{1}\", qop=\"auth\"", AuthenticationHandler.Realm, AuthenticationNonce.Generate());
			}
		}
	}

	public static class MD5Extensions
	{
		/// <summary>
		/// Lower-case hex MD5 of the UTF-8 text.
		/// </summary>
		public static string ToMD5Hash(this string text)
		{
			return Encoding.UTF8.GetBytes(text).ToMD5Hash();
		}

		public static string ToMD5Hash(this byte[] data)
		{
			using (MD5 md5 = MD5.Create())
			{
				return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
			}
		}
	}
}

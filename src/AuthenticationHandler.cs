/*
 * Web API message handler that enforces HTTP Digest authentication on each request before passing
 * it on. It hashes username, realm and password once at construction. For each request it parses
 * the Authorization header, checks the nonce and count with AuthenticationNonce.IsValid,
 * recomputes the expected response and compares it. A match sets a Digest principal and forwards
 * the request; anything else, including an exception, ends in a 401 carrying a Digest challenge.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace FaceRecognitionService
{
	public class AuthenticationHandler : DelegatingHandler
	{
		private string _ha1;
		//Can't use BaseApiController.LogException since this class handles authentication rather than controllers.
		private IExceptionLog _exceptionLog;

		public static string Realm
		{
			get
			{
				return "FaceRecognitionService";
			}
		}

		public AuthenticationHandler(string username, string password, IExceptionLog exceptionLog)
		{
			_exceptionLog = exceptionLog;
			// This is HA1 of the digest scheme, computed once, so a changed username or password
			// needs a new handler.
			_ha1 = (string.Format("{0}:{1}:{2}", username, Realm, password)).ToMD5Hash();
		}

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			try
			{
				var requestHeaders = request.Headers;
				//Check for a supplied authorisation header
				if (requestHeaders.Authorization != null)
				{
					AuthenticationHeader ah = new AuthenticationHeader(request.Headers.Authorization.Parameter, request.Method.Method);
					// An unknown or expired nonce, or a count not above the stored one, fails
					// here. A count that is not valid hex makes Convert.ToInt32 throw, and the
					// catch below turns that into a 401.
					if (AuthenticationNonce.IsValid(ah.Nonce, ah.NonceCount))
					{
						string ha2 = (string.Format("{0}:{1}", ah.Method, ah.Uri)).ToMD5Hash();
						// The qop is fixed to "auth", so a response computed with any other qop
						// never matches.
						string response = (string.Format("{0}:{1}:{2}:{3}:{4}:{5}", _ha1, ah.Nonce, ah.NonceCount, ah.Cnonce, "auth", ha2)).ToMD5Hash();
						// The comparison is ordinal and case-sensitive, so the client's hash must
						// use the same letter case as ToMD5Hash.
						if (string.CompareOrdinal(ah.Response, response) == 0)
						{
							Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(ah.UserName, "Digest"), null);
							request.Properties.Add("MS_UserPrincipal", Thread.CurrentPrincipal);
							return base.SendAsync(request, cancellationToken);
						}
					}
				}
				//Authorisation missing or wrong, send unauthorized response with new nonce
				var tcs = new TaskCompletionSource<HttpResponseMessage>();
				var unauthorizedResponse = new HttpResponseMessage(HttpStatusCode.Unauthorized);

				unauthorizedResponse.Headers.WwwAuthenticate.Add(new AuthenticationHeaderValue("Digest", AuthenticationHeader.UnauthorizedResponseHeader.ToString()));
				
				tcs.SetResult(unauthorizedResponse);
				return tcs.Task;
			}
			catch (Exception exception)
			{
				_exceptionLog.LogException(exception);

				var unauthorizedResponse = new HttpResponseMessage(HttpStatusCode.Unauthorized);
				unauthorizedResponse.Headers.WwwAuthenticate.Add(new AuthenticationHeaderValue("Digest", AuthenticationHeader.UnauthorizedResponseHeader.ToString()));
				var tcs = new TaskCompletionSource<HttpResponseMessage>();
				tcs.SetResult(unauthorizedResponse);

				return tcs.Task;
			}
		}
	}
}

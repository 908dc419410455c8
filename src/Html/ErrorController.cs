using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

namespace FaceRecognitionService.Html
{
    /// <summary>
    /// Serves every address that names no known controller or action (route "Error404" and the two
    /// not-found-aware selectors).
    /// </summary>
    public class ErrorController : ApiController
    {
        [AcceptVerbs("GET", "POST", "PUT", "DELETE", "HEAD")]
        public HttpResponseMessage Handle404()
        {
            var response = new HttpResponseMessage(HttpStatusCode.NotFound);
            response.Content = new StringContent(string.Format(StringResources.httpStatusTemplate, (int)HttpStatusCode.NotFound, StringResources.httpStatusNotFound));
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
            return response;
        }
    }
}

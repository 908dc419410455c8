/*
 * Replaces the default controller lookup so that an address naming no known controller is answered
 * by the Error controller's Handle404 action. Other selection failures pass through unchanged.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;

namespace FaceRecognitionService.Html
{
    /// <summary>
    /// An address naming no known controller is given to ErrorController.Handle404 instead of the
    /// bare 404 of the default selector.
    /// </summary>
    public class HttpNotFoundAwareDefaultHttpControllerSelector : DefaultHttpControllerSelector
    {
        public HttpNotFoundAwareDefaultHttpControllerSelector(HttpConfiguration configuration)
            : base(configuration)
        {
        }

        public override HttpControllerDescriptor SelectController(HttpRequestMessage request)
        {
            try
            {
                return base.SelectController(request);
            }
            catch (HttpResponseException exception) when (exception.Response.StatusCode == HttpStatusCode.NotFound)
            {
                // The route values are rewritten and selection is repeated, so the base selector
                // now resolves the Error controller and later action selection picks Handle404.
                var routeValues = request.GetRouteData().Values;
                routeValues["controller"] = "Error";
                routeValues["action"] = "Handle404";
                return base.SelectController(request);
            }
        }
    }
}

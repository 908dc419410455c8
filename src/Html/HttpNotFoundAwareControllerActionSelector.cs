using System.Net;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace FaceRecognitionService.Html
{
    /// <summary>
    /// An action that the chosen controller does not have is served by ErrorController.Handle404:
    /// the controller of the request is swapped for an ErrorController.
    /// </summary>
    public class HttpNotFoundAwareControllerActionSelector : ApiControllerActionSelector
    {
        public override HttpActionDescriptor SelectAction(HttpControllerContext controllerContext)
        {
            try
            {
                return base.SelectAction(controllerContext);
            }
            catch (HttpResponseException exception) when (exception.Response.StatusCode == HttpStatusCode.NotFound)
            {
                var errorController = new ErrorController();
                controllerContext.RouteData.Values["action"] = "Handle404";
                controllerContext.Controller = errorController;
                controllerContext.ControllerDescriptor = new HttpControllerDescriptor(controllerContext.Configuration, "Error", typeof(ErrorController));
                return base.SelectAction(controllerContext);
            }
        }
    }
}

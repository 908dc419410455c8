/*
 * Turns an unhandled exception from a Web API action into a log entry and a generic 500 response.
 * The work runs on a task started with the request's cancellation token, so a token already
 * cancelled keeps the task from running, and then nothing is logged or replaced.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Filters;

namespace FaceRecognitionService
{
    class ControllerExceptionFilter : IExceptionFilter
    {
        public bool AllowMultiple { get { return true; } }

        public ControllerExceptionFilter(IExceptionLog exceptionLog)
        {
            _exceptionLog = exceptionLog;
        }

        public Task ExecuteExceptionFilterAsync(HttpActionExecutedContext actionExecutedContext, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() =>
                {
                    _exceptionLog.LogException(actionExecutedContext.Exception);

                    var resp = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                    resp.Content = new StringContent(string.Format(StringResources.httpStatusTemplate, (int)HttpStatusCode.InternalServerError, StringResources.httpStatusInternalServerError));
                    resp.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
                    // Replaces any response the action had set, so the client sees only the
                    // template text and no exception details.
                    actionExecutedContext.Response = resp;

                }, cancellationToken);
        }

        private IExceptionLog _exceptionLog = null;
    };
}

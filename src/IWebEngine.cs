namespace FaceRecognitionService
{
    using RazorEngine.Templating;
    using System.Threading.Tasks;

    /// <summary>
    /// Contains methods for web server configuration and initialization.
    /// </summary>
    public interface IWebEngine
    {
        /// <summary>
        /// Asynchronous, so callers must await it before relying on the web server.
        /// </summary>
        Task RestartWebEngine();
        void CompileEngineTemplates(IRazorEngineService razorEngineService);
    }
}

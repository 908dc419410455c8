/*
 * Declares two options for saving recognition results: All and OnlyKnown.
 */
namespace FaceRecognitionService
{
    public enum SaveRecognitionsBehaivor
    {
        /// <summary>
        /// Value 0, so All is the default for unset fields.
        /// </summary>
        All,
        OnlyKnown
    }
}

namespace TppAdapter
{
    /// <summary>
    /// SystmOne API request.
    /// </summary>
    public class SystmOneRequest
    {
        /// <summary>
        /// Name used only for logging; the template already holds the function element.
        /// </summary>
        public string FunctionName;
        public string Template;
        public bool Throttle;
    }
}

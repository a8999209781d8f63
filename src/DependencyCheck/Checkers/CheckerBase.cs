namespace DependencyCheck.Checkers
{
    /// <summary>
    /// Class performing app dependecies checking.
    /// </summary>
    public abstract class CheckerBase
    {
        /// <summary>
        /// Perform the app checking.
        /// </summary>
        /// <returns>True for success result.</returns>
        public abstract bool Check();
        /// <summary>
        /// Message text.
        /// </summary>
        public string ErrorMessage { get; private set; }
        /// <summary>
        /// Caption of the error message dialog box.
        /// </summary>
        public string ErrorCaption { get; private set; }
        /// <summary>
        /// Hyperlink to the download page.
        /// </summary>
        public string Hyperlink { get; private set; }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="errorMessage">Text of the message.</param>
        /// <param name="errorCaption">Caption of the error message dialog box.</param>
        /// <param name="hyperlink">Hyperlink to the download page.</param>
        public CheckerBase(string errorMessage, string errorCaption, string hyperlink = "")
        {
            // An empty hyperlink makes DependencyCheck.Check show a plain OK box instead of
            // offering the download page.
            ErrorMessage = errorMessage;
            // An empty caption is replaced by the localized default caption when the failure
            // dialog is shown.
            ErrorCaption = errorCaption;
            Hyperlink = hyperlink;
        }
    }
}

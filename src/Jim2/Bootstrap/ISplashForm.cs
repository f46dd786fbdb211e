namespace Dorvibex.Jim2.Bootstrap
{
    /// <summary>
    /// SetProgressMessage and Hide carry no OperationContract, so they stay local.
    /// </summary>
    public interface ISplashForm : ISplashProgress
    {
        /// <summary>
        /// Show a progress text message on the form
        /// </summary>
        void SetProgressMessage(string sMessage);
        /// <summary>
        /// Hides the dialog
        /// </summary>
        void Hide();
    }
}

namespace Pelvetro.WebConnector.Admin
{
    /// <summary>
    /// Generic interface joins the types of view and view model.
    /// </summary>
    public interface IDialogDirector<T>
    {
        /// <summary>
        /// Returns the dialog result: true to accept, false or null when cancelled.
        /// </summary>
        bool? ShowDialog();
        T Result { get; }
    }
}

namespace Pelvetro.WebConnector.Admin.Helpers
{
    /// <summary>
    /// Simple design pattern to close a window from a view model.
    /// </summary>
    public interface ICloseable
    {
        /// <summary>
        /// Lets a view model close its window without knowing the window type.
        /// </summary>
        void Close();
    }
}

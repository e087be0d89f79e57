/*
 * Kinds of user message, numbered from 0 for Information to 3 for Navigate.
 */
namespace Pelvetro.WebConnector.Admin.Helpers
{
    public enum MessageType : int
    {
        Information,
        Error,
        Question,
        Navigate
    }
}

namespace Cyrivia.Core.Domain.Mail
{
    /// <summary>
    /// Attachment of a mail message.
    /// </summary>
    public class MgAttachments
    {
    }
}

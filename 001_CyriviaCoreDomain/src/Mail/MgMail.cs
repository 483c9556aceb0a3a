namespace Cyrivia.Core.Domain.Mail
{
    /// <summary>
    /// Base mail fields.
    /// </summary>
    public class MgMail
    {
    }
}

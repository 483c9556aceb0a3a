/*
 * Extends MgMail with a list of MgAttachments.
 */
using System.Collections.Generic;

namespace Cyrivia.Core.Domain.Mail
{
    public class MgMessage : MgMail
    {
        public List<MgAttachments> Attachments { get; set; }
    }
}

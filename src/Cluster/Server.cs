/*
 * Defines the mail that reaches the e-mail gateway inside a MessageEventArgs, together with its
 * body kind; Html is the only kind.
 */
using System;

namespace PELDEBEX.ServerCluster.Server
{
    public enum EmailBodyType
    {
        Html
    }

    /// <summary>A mail for the e-mail gateway.</summary>
    [Serializable]
    public class MailMsgShort
    {
        public string Subject;
        public string FromEmail;
        public string ToEmail;
        public string Body;
        /// <summary>
        /// Sent on the queue by its name, as "Html".
        /// </summary>
        public EmailBodyType BodyType;

        public MailMsgShort(string subject, string fromEmail, string toEmail, string body, EmailBodyType bodyType)
        {
            Subject = subject;
            FromEmail = fromEmail;
            ToEmail = toEmail;
            Body = body;
            BodyType = bodyType;
        }
    }
}

/*
 * Sends one mail per job, built from the instruction's recipients, subject, body and optional
 * attachment, with the sender, server, credentials and SSL taken from app settings. Status is
 * reported at 50 before sending and at 100 after. The output records when Send returned.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using System.Net.Mail;

using DO.Workflows;

namespace BLL.Workflows
{
    public class EmailComponent : WorkflowComponentBase
    {
        public EmailComponent()
        {
            Instruction = new EmailInstruction();
            Output = new EmailOutput();
        }
    }

    public class EmailInstruction : InstructionBase
    {
        /// <summary>Addresses separated by ',' or ';'.</summary>
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>A file to attach; none when empty.</summary>
        public string AttachmentFile { get; set; }
    }

    public class EmailOutput : ResultBase
    {
        public DateTime SentTime { get; set; }
    }

    /// <summary>Sends the mail through the SMTP server and account of the app settings the dispatcher reads.</summary>
    public class EmailWorker : WorkerBase<EmailComponent, EmailInstruction, EmailOutput>
    {
        protected override void Work()
        {
            NameValueCollection tmpSettings = ConfigurationManager.AppSettings;
            using (MailMessage tmpMail = new MailMessage())
            using (SmtpClient tmpClient = new SmtpClient(tmpSettings["SmtpServer"]))
            {
                tmpMail.From = new MailAddress(tmpSettings["FromEmailAddress"]);
                foreach (string tmpAddress in Instruction.To.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    tmpMail.To.Add(new MailAddress(tmpAddress.Trim()));
                tmpMail.Subject = Instruction.Subject;
                tmpMail.Body = Instruction.Body;
                if (!string.IsNullOrEmpty(Instruction.AttachmentFile))
                    tmpMail.Attachments.Add(new Attachment(Instruction.AttachmentFile));

                // A missing setting counts as false; text other than true or false makes
                // bool.Parse throw, which DoWork reports as a fatal error.
                if (bool.Parse(tmpSettings["RequireAuthentication"] ?? "False"))
                    tmpClient.Credentials = new NetworkCredential(tmpSettings["EmailUserName"], tmpSettings["EmailPassword"]);
                tmpClient.EnableSsl = bool.Parse(tmpSettings["EnableSSL"] ?? "False");

                ReportStatus("Sending mail to " + Instruction.To, 50);
                // If sending throws, SentTime stays unset and DoWork reports a fatal error instead
                // of raising the finished event.
                tmpClient.Send(tmpMail);
            }
            Result.SentTime = DateTime.Now;
            ReportStatus("Mail sent", 100);
        }
    }
}

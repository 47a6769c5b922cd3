/*
 * Sends one email through System.Net.Mail, taking recipients, blind copies and attachment paths as
 * semicolon-separated strings, and is exposed to COM. SendMail runs each list through the private
 * Split helper, cleans the subject, picks a single sender, builds a MailMessage and sends it with
 * a default SmtpClient. Failures go to ThrowEx from BaseEmbedded along with ThrowExIfNotWrite. If
 * that call returns, SendMail returns false. Attachments that were created are disposed on every
 * exit path.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Runtime.InteropServices;

namespace ToolsF.Classes
{
    [Guid("C012A489-1F5D-39B3-9132-7599A06ADC00")]
    [ProgId("Kelp.ToolsF.SmtpClient")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SmtpClient : BaseEmbedded
    {
        public SmtpClient() { }

        private string[] Split(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return new string[0];
            }

            List<string> list = new List<string>();
            foreach (string item in str.Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrEmpty(item) && !string.IsNullOrEmpty(item.Trim()))
                {
                    list.Add(item.Trim());
                }
            }

            return list.ToArray();
        }

        public bool SendMail(
            string subject,
            string body,
            string toEmails,
            string bccEmails,
            bool isBodyHtml,
            string fromEmail,
            string attachmentsPaths
        )
        {
            // Declared outside the try so the outer finally can dispose every attachment already
            // opened, even when a later path or address throws.
            List<Attachment> attList = new List<Attachment>();
            try
            {

                string[] toArr = this.Split(toEmails);

                string[] bccArr = this.Split(bccEmails);

                string[] attPaths = this.Split(attachmentsPaths);
                foreach (string path in attPaths)
                {
                    // Each path is opened as a file here, so a bad path throws before any mail is
                    // built and lands in the outer catch.
                    attList.Add(new Attachment(path));
                }

                if (string.IsNullOrEmpty(subject))
                {
                    subject = "";
                }
                subject = subject.Replace("\n", "").Replace("\r", "").Replace("\t", "");
                if (subject.Length > 255)
                {
                    subject = subject.Substring(0, 254);
                }
                string from = fromEmail;
                if (!string.IsNullOrEmpty(from))
                {
                    string[] sp = this.Split(from);
                    if (sp.Length == 0)
                    {
                        from = null;
                    }
                    else
                    {
                        from = sp[0];
                    }
                }
                if (string.IsNullOrEmpty(from))
                {
                    throw new Exception("Parameter FROM can not be empty.");
                }
                // The parameterless constructor takes host, port and credentials from the
                // application's mail configuration.
                System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient();
                MailMessage mail = new MailMessage();
                mail.Subject = subject;
                mail.Body = body;
                if (toArr != null)
                {
                    foreach (string item in toArr)
                    {
                        if (!string.IsNullOrEmpty(item))
                        {
                            mail.To.Add(item);
                        }
                    }
                }
                if (bccArr != null)
                {
                    foreach (string item in bccArr)
                    {
                        if (!string.IsNullOrEmpty(item))
                        {
                            mail.Bcc.Add(item);
                        }
                    }
                }
                mail.IsBodyHtml = isBodyHtml;
                if (attList != null)
                {
                    foreach (Attachment item in attList)
                    {
                        mail.Attachments.Add(item);
                    }
                }
                mail.From = new MailAddress(from);
                try
                {
                    smtp.Send(mail);
                    return true;
                }
                catch (SmtpException ex)
                {
                    // An SmtpException whose status is Ok is still treated as a successful send.
                    if (ex.StatusCode == SmtpStatusCode.Ok)
                    {
                        return true;
                    }
                    else
                    {
                        // If ThrowEx throws here, the outer catch receives that exception and
                        // passes it to ThrowEx a second time.
                        this.ThrowEx(ex, ThrowExIfNotWrite);
                    }
                }
                catch (Exception ex)
                {
                    this.ThrowEx(ex, ThrowExIfNotWrite);
                }
                finally
                {
                    smtp.Dispose();
                }
            }
            catch (Exception ex)
            {
                this.ThrowEx(ex, ThrowExIfNotWrite);
            }
            finally
            {
                foreach (Attachment item in attList)
                {
                    item.Dispose();
                }
            }
            // Reached only when a failure was handed to ThrowEx and it returned without throwing.
            return false;
        }
    }
}

/*
 * Sends real mail through Classes.SmtpClient to a local SMTP server that stores each message as a
 * file. It then reads that file back to check the recipients, subject, HTML body and attachment. A
 * second test checks that an empty sender is either written to the trace log or thrown, depending
 * on ThrowExIfNotWrite.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ToolsF.Tests
{
    /// <summary>
    /// Needs the SMTP server that the README starts: aiosmtpd on 127.0.0.1:2525 storing mail in the maildir below.
    /// </summary>
    public class SmtpClientTests
    {
        const string MailDir = "/tmp/toolsf-mail";

        /// <summary>
        /// Delivery is asynchronous, so this polls up to 50 times at 100 ms, about five seconds in
        /// all. The unique marker stops mail left over from earlier runs from matching.
        /// </summary>
        static string ReceivedMail(string marker)
        {
            for (var i = 0; i < 50; i++)
            {
                var found = Directory.Exists(MailDir + "/new")
                    ? Directory.GetFiles(MailDir + "/new").Select(File.ReadAllText).FirstOrDefault(x => x.Contains(marker))
                    : null;
                if (found != null)
                    return found;
                Thread.Sleep(100);
            }
            throw new Exception($"No mail with {marker} in {MailDir}/new: is the SMTP server of the README running?");
        }

        [Fact]
        public void SendMail_DeliversToBccHtmlBodyAndAttachment_WithSubjectCleanedAndCut()
        {
            var marker = Guid.NewGuid().ToString("N");
            var attachment = Path.Combine(Path.GetTempPath(), marker + ".txt");
            File.WriteAllText(attachment, "priloha");
            // The CR, LF and tab in the subject must be removed entirely, and the 300 x's push it
            // past the 255-character cut that is checked below.
            var subject = marker + "\r\n\tpredmet" + new string('x', 300);

            var sent = new Classes.SmtpClient().SendMail(subject, "<b>telo</b>", "a@example.com; b@example.com;", "c@example.com", true, "from@example.com", attachment);

            Assert.True(sent);
            // Overwriting the attachment right after SendMail returns shows the file is no longer
            // held open. The stored base64 must still be that of the original text.
            File.WriteAllText(attachment, "zmenená");
            var mail = ReceivedMail(marker);
            // The trailing semicolon and the spaces in the To list are dropped, and the BCC
            // address is delivered as well. The next check keeps that address out of the To
            // header.
            Assert.Contains("X-RcptTo: a@example.com, b@example.com, c@example.com", mail);
            Assert.DoesNotContain("c@example.com", mail.Substring(mail.IndexOf("To:")).Split('\n')[0]);
            var sentSubject = mail.Split('\n').First(x => x.StartsWith("Subject: ")).Substring(9).TrimEnd('\r');
            Assert.True(sentSubject.Length <= 255);
            Assert.StartsWith(sentSubject, (marker + "predmet" + new string('x', 300)));
            Assert.Contains("text/html", mail);
            Assert.Contains("<b>telo</b>", mail);
            Assert.Contains("filename=" + marker + ".txt", mail);
            Assert.Contains(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("priloha")), mail);
        }

        [Fact]
        public void SendMail_EmptyFrom_IsLoggedOrThrownByThrowExIfNotWrite()
        {
            var client = new Classes.SmtpClient();
            var attachment = Path.GetTempFileName();

            // " ; " leaves no sender, so SendMail returns false. With ThrowExIfNotWrite false, the
            // error goes to the trace log that LogListener collects.
            Assert.False(client.SendMail("s", "b", "a@example.com", "", false, " ; ", attachment));
            File.WriteAllText(attachment, "zmenená");
            lock (LogListener.Lines)
                Assert.Contains(LogListener.Lines, x => x.Contains("Parameter FROM can not be empty."));

            // With the flag set, the same error reaches the caller as a plain Exception carrying
            // the same message.
            client.ThrowExIfNotWrite = true;
            var ex = Assert.Throws<Exception>(() => client.SendMail("s", "b", "a@example.com", "", false, "", ""));
            Assert.Equal("Parameter FROM can not be empty.", ex.Message);
        }
    }
}

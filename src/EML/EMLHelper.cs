/*
 * Converts a raw MIME message, loaded with MimeKit, into a System.Net.Mail.MailMessage.
 * ParseMailmessageFromEmlFile opens a file read-only and passes the stream to
 * ParseMailmessageFromStream, which disposes it when done. The stream parser copies the sender, a
 * Date header, the To list and the subject, then runs the body, Cc and Bcc helpers in that order.
 * Finally it walks every MIME entity and turns qualifying parts into Attachment objects backed by
 * in-memory copies of their decoded content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using MimeKit;

namespace valmetra.EML
{
    public class EMLHelper
    {
        public MailMessage ParseMailmessageFromStream(Stream stream)
        {
            // The stream is disposed on return, so a caller cannot reuse it afterwards.
            using (stream)
            {
                var parsedMessageFromFile = MimeMessage.Load(stream);
                var senderAdress = "";
                // Default Date header: the current time as a Windows file time (100-nanosecond
                // ticks since 1601 UTC) written as a decimal string.
                var emailDate = DateTime.Now.ToFileTimeUtc().ToString();

                // Sender is used only when From is empty and Sender has a non-empty address;
                // otherwise the first mailbox in From is taken.
                if (parsedMessageFromFile.From.Count == 0 && parsedMessageFromFile.Sender != null && parsedMessageFromFile.Sender.Address != "")
                {
                    senderAdress = parsedMessageFromFile.Sender.Address;
                }
                else if (parsedMessageFromFile.From.Count != 0)
                {
                    senderAdress = parsedMessageFromFile.From.Mailboxes.First().Address;
                }

                var messageDate = parsedMessageFromFile.Date.ToUniversalTime();
                // A date not later than DateTime.MinValue keeps the current-time default.
                if (messageDate > DateTime.MinValue.ToUniversalTime())
                {
                    emailDate = parsedMessageFromFile.Date.UtcDateTime.ToFileTimeUtc().ToString();
                }

                var toAdress = string.Empty;
                if (parsedMessageFromFile.To.Count != 0)
                {
                    toAdress = string.Join(",", parsedMessageFromFile.To.Mailboxes.Select(address => address.Address));
                }

                MailMessage returnMailMessage;
                // To is only set when at least one address was found, since adding an empty string
                // to a MailAddressCollection throws.
                if (toAdress != string.Empty)
                {
                    returnMailMessage = new MailMessage()
                    {
                        Headers = { { "Date", emailDate } },
                        To = { toAdress }
                    };
                }
                else
                {
                    returnMailMessage = new MailMessage()
                    {
                        Headers = {{"Date", emailDate}}
                    };
                }

                returnMailMessage.Subject = parsedMessageFromFile.Subject;
                // MailAddress rejects an empty address, so From stays unset when no sender was
                // found.
                if (senderAdress != string.Empty)
                    returnMailMessage.From = new MailAddress(senderAdress);

                ParseBodyFromMailObject(parsedMessageFromFile, returnMailMessage);
                SetMailMessageCc(parsedMessageFromFile, returnMailMessage);
                SetMailMessageBcc(parsedMessageFromFile, returnMailMessage);

                List<MimePart> attachments = new List<MimePart>();
                List<Multipart> attachmentParents = new List<Multipart>();
                var iterator = new MimeIterator(parsedMessageFromFile);

                // MimeIterator visits entities depth-first through nested multiparts; Parent is
                // the entity's direct container.
                while (iterator.MoveNext())
                {
                    Multipart parent = iterator.Parent as Multipart;
                    MimePart part = iterator.Current as MimePart;

                    // A part qualifies when it sits inside a multipart and either has an
                    // attachment Content-Disposition or carries a file name, so named inline parts
                    // are included too. A single-part message body has no multipart parent and is
                    // skipped.
                    if ((parent != null) && (part != null) && ((part.IsAttachment) || (part.FileName != null)))
                    {
                        var memoryStream = new MemoryStream();

                        attachmentParents.Add(parent);
                        attachments.Add(part);

                        var contentId = "";
                        if (part != null)
                            contentId = part.ContentId;

                        // DecodeTo strips the transfer encoding, such as base64, so the attachment
                        // holds the raw bytes; the position is rewound so Attachment reads from
                        // the start.
                        part.Content.DecodeTo(memoryStream);
                        memoryStream.Position = 0;
                        dynamic dynPart = part;
                        string fileName;
                        // The Content-Disposition file name is preferred; otherwise FileName is
                        // read through dynamic binding, and a binder failure skips the part
                        // without adding an attachment.
                        if (string.IsNullOrWhiteSpace(part.ContentDisposition?.FileName))
                        {
                            try
                            {
                                fileName = dynPart.FileName;
                            }
                            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            fileName = part.ContentDisposition.FileName;
                        }

                        // The MemoryStream is not disposed here; the Attachment reads from it
                        // after this method returns.
                        var attachment = new Attachment(memoryStream, fileName);
                        // A null content ID becomes an empty string before it is assigned.
                        if (string.IsNullOrEmpty(contentId))
                        {
                            contentId = "";
                        }

                        attachment.ContentId = contentId;
                        returnMailMessage.Attachments.Add(attachment);
                    }
                }
                return returnMailMessage;
            }
        }

        public MailMessage ParseMailmessageFromEmlFile(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException(filePath);

            using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read))
            {
                var returnMailMessage = ParseMailmessageFromStream(stream);
                return returnMailMessage;
            }
        }

        private static void ParseBodyFromMailObject(MimeMessage parsedMessageFromFile, MailMessage returnMailMessage)
        {
         
            // An HTML body wins when present; otherwise the plain-text body is used, or an empty
            // string when there is none.
            if (string.IsNullOrEmpty(parsedMessageFromFile.HtmlBody))
            {
                returnMailMessage.Body = parsedMessageFromFile.GetTextBody(MimeKit.Text.TextFormat.Text) ?? string.Empty;
                returnMailMessage.IsBodyHtml = false;
            }
            else
            {
                returnMailMessage.Body = parsedMessageFromFile.GetTextBody(MimeKit.Text.TextFormat.Html);
                returnMailMessage.IsBodyHtml = true;
            }
        }

        private static void SetMailMessageBcc(MimeMessage parsedMessageFromFile, MailMessage returnMailMessage)
        {
            if (parsedMessageFromFile.Bcc.Any())
            {
                // Blank addresses are dropped and the rest are joined with commas, then split
                // again by MailAddressCollection.Add.
                returnMailMessage.Bcc.Add(string.Join(",", parsedMessageFromFile.Bcc.Mailboxes.Where(address => !string.IsNullOrWhiteSpace(address.Address)).Select(address => address.Address)));
            }
        }

        private static void SetMailMessageCc(MimeMessage parsedMessageFromFile, MailMessage returnMailMessage)
        {
            if (parsedMessageFromFile.Cc.Any())
            {
                // Same filtering and joining as the Bcc helper, applied to the Cc list.
                returnMailMessage.CC.Add(string.Join(",", parsedMessageFromFile.Cc.Mailboxes.Where(address => !string.IsNullOrWhiteSpace(address.Address)).Select(address => address.Address)));
            }
        }
    }
}

/*
 * Parses the EML file whose path is the first command-line argument, then prints the message's
 * addresses, subject, Date header, body kind and body, followed by each attachment's name, content
 * ID and size in bytes.
 */
using System;
using System.IO;
using valmetra.EML;

namespace valmetra.EML.Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var message = new EMLHelper().ParseMailmessageFromEmlFile(args[0]);

            Console.WriteLine("From: " + message.From);
            Console.WriteLine("To: " + message.To);
            Console.WriteLine("CC: " + message.CC);
            Console.WriteLine("Bcc: " + message.Bcc);
            Console.WriteLine("Subject: " + message.Subject);
            Console.WriteLine("Date: " + message.Headers["Date"]);
            Console.WriteLine("IsBodyHtml: " + message.IsBodyHtml);
            Console.WriteLine("Body: " + message.Body);

            foreach (var attachment in message.Attachments)
            {
                // Each attachment stream is copied into memory only so its total byte count can be
                // read from the copy's Length.
                var memoryStream = new MemoryStream();
                attachment.ContentStream.CopyTo(memoryStream);
                Console.WriteLine("Attachment: " + attachment.Name + ", ContentId: " + attachment.ContentId + ", " + memoryStream.Length + " bytes");
            }
        }
    }
}

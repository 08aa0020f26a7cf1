/*
 * Checks the EML parser against hand-built messages read from a temporary file, a nonexistent path
 * and in-memory streams. The file case covers address lists and the Date header, and the stream
 * case covers nested multipart bodies, an inline base64 attachment and messages lacking a From
 * header.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace valmetra.EML.Tests
{
    public class EMLHelperTests
    {
        [Fact]
        public void ParsesMessageFromEmlFile()
        {
            // The file is deleted before any assertion runs, so a failing assertion leaves no
            // temporary file behind.
            var path = Path.GetTempFileName();
            File.WriteAllText(path,
                "From: alice@example.com\r\n" +
                "To: bob@example.com, carol@example.com\r\n" +
                "Cc: dave@example.com\r\n" +
                "Bcc: erin@example.com\r\n" +
                "Subject: Hello\r\n" +
                "Date: Thu, 10 Dec 2026 09:30:00 +0200\r\n" +
                "\r\n" +
                "Plain body\r\n");

            var message = new EMLHelper().ParseMailmessageFromEmlFile(path);
            File.Delete(path);

            Assert.Equal("alice@example.com", message.From.Address);
            Assert.Equal(new[] { "bob@example.com", "carol@example.com" }, message.To.Select(address => address.Address));
            Assert.Equal("dave@example.com", message.CC.Single().Address);
            Assert.Equal("erin@example.com", message.Bcc.Single().Address);
            Assert.Equal("Hello", message.Subject);
            Assert.Equal("Plain body", message.Body.Trim());
            Assert.False(message.IsBodyHtml);
            // The Date header is expected as a decimal string of UTC file-time ticks rather than
            // the raw header text; for example, 09:30 at +02:00 becomes 07:30 UTC before
            // conversion.
            var date = new DateTimeOffset(2026, 12, 10, 9, 30, 0, TimeSpan.FromHours(2));
            Assert.Equal(date.UtcDateTime.ToFileTimeUtc().ToString(), message.Headers["Date"]);
        }

        [Fact]
        public void MissingEmlFileThrows()
        {
            // A fresh GUID file name gives a path that should not exist.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eml");

            Assert.Throws<FileNotFoundException>(() => new EMLHelper().ParseMailmessageFromEmlFile(path));
        }

        [Fact]
        public void ParsesMessageFromStream()
        {
            var eml =
                "Sender: sender@example.com\r\n" +
                "Subject: Inline\r\n" +
                "MIME-Version: 1.0\r\n" +
                "Content-Type: multipart/related; boundary=\"rel\"\r\n" +
                "\r\n" +
                "--rel\r\n" +
                "Content-Type: multipart/alternative; boundary=\"alt\"\r\n" +
                "\r\n" +
                "--alt\r\n" +
                "Content-Type: text/plain\r\n" +
                "\r\n" +
                "Text body\r\n" +
                "--alt\r\n" +
                "Content-Type: text/html\r\n" +
                "\r\n" +
                "<p>Html body</p>\r\n" +
                "--alt--\r\n" +
                "--rel\r\n" +
                "Content-Type: image/png\r\n" +
                "Content-Disposition: inline; filename=\"logo.png\"\r\n" +
                "Content-ID: <logo@example.com>\r\n" +
                "Content-Transfer-Encoding: base64\r\n" +
                "\r\n" +
                "AQIDBA==\r\n" +
                "--rel--\r\n";

            var message = new EMLHelper().ParseMailmessageFromStream(new MemoryStream(Encoding.ASCII.GetBytes(eml)));

            // With no From header, the Sender address is expected to fill From.
            Assert.Equal("sender@example.com", message.From.Address);
            Assert.Empty(message.To);
            // Of the alternative parts, the HTML one is expected as the body.
            Assert.Equal("<p>Html body</p>", message.Body.Trim());
            Assert.True(message.IsBodyHtml);
            // The inline image is expected as the only attachment, named from the disposition
            // filename, with the Content-ID's angle brackets removed and its base64 text decoded
            // to bytes 1 to 4.
            var attachment = message.Attachments.Single();
            Assert.Equal("logo.png", attachment.Name);
            Assert.Equal("logo@example.com", attachment.ContentId);
            var content = new MemoryStream();
            attachment.ContentStream.CopyTo(content);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, content.ToArray());

            // A message with only a To header should yield a null From rather than throw.
            var unsent = new EMLHelper().ParseMailmessageFromStream(new MemoryStream(Encoding.ASCII.GetBytes("To: bob@example.com\r\n\r\nDraft\r\n")));

            Assert.Null(unsent.From);
            Assert.Equal("bob@example.com", unsent.To.Single().Address);
        }
    }
}

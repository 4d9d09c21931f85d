using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace elvolio.cmdtools.cmdsendmail.Tests
{
    /// <summary>
    /// Runs cmdsendmail as a user does, against an in-process mail server.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The sender and one receiver, for settings that need no more.
        /// </summary>
        private const string FromAndTo = "<from>sender@example.com</from><to><a>rcpt@example.com</a></to>";

        /// <summary>
        /// The folder for this test's settings and files.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("cmdsendmail").FullName;

        /// <summary>
        /// The mail server.
        /// </summary>
        private MailServer _server = new MailServer();

        /// <inheritdoc/>
        public void Dispose()
        {
            // xUnit builds a new instance for each test, so each test stops its own server and
            // removes its own folder.
            _server.Stop();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Sends one message to to, cc and bcc, with From, Reply-To, Subject and priority headers.
        /// </summary>
        [Fact]
        public void SendsToAllRecipientsWithHeaders()
        {
            (int code, _, _) = Run(Settings(
                "<from>sender@example.com</from><replyto>reply@example.com</replyto>"
                + "<to><a>one@example.com</a><a>two@example.com</a></to><cc><a>copy@example.com</a></cc>"
                + "<bcc><a>hidden@example.com</a></bcc><subject>Hello</subject><body>Text</body><priority>2</priority>"));

            Assert.Equal(0, code);
            (var recipients, string raw) = Assert.Single(_server.Messages);
            // Bcc addresses belong in the envelope. Sorting means the envelope order is not part
            // of the check.
            Assert.Equal(new[] { "copy@example.com", "hidden@example.com", "one@example.com", "two@example.com" }, recipients.Order());
            // Headers end at the first blank line. The bcc address is looked for only there,
            // because the envelope does carry it.
            string headers = raw.Substring(0, raw.IndexOf("\r\n\r\n", StringComparison.Ordinal));
            Assert.Contains("From: sender@example.com", headers);
            Assert.Contains("Reply-To: reply@example.com", headers);
            Assert.Contains("Subject: Hello", headers);
            // A priority of 2 is expected to appear as "Importance: high".
            Assert.Contains("Importance: high", headers);
            Assert.DoesNotContain("hidden@", headers);
        }

        /// <summary>
        /// Logs in to a server that requires it.
        /// </summary>
        [Fact]
        public void LogsIn()
        {
            // The default server accepts mail without a login. It is replaced by one that requires
            // it, and Dispose then stops the new one.
            _server.Stop();
            _server = new MailServer(true);

            (int code, _, _) = Run(Settings(FromAndTo + "<body/>", "<username>user</username><password>secret</password>"));

            Assert.Equal(0, code);
            Assert.Equal("user:secret", _server.Login);
            Assert.Single(_server.Messages);
        }

        /// <summary>
        /// Attaches the files that exist and skips the others.
        /// </summary>
        [Fact]
        public void AttachesExistingFiles()
        {
            File.WriteAllText(Path.Combine(_folder, "a.txt"), "first content");
            File.WriteAllText(Path.Combine(_folder, "b.txt"), "second content");

            (int code, _, _) = Run(Settings(FromAndTo + "<body/><attachments><f>a.txt</f><f>missing.txt</f><f>b.txt</f></attachments>"));

            Assert.Equal(0, code);
            string raw = Assert.Single(_server.Messages).Raw;
            // Exactly two attachments are expected: missing.txt is skipped without failing the
            // run.
            Assert.Equal(2, Regex.Matches(raw, "Content-Disposition: attachment").Count);
            Assert.Contains("name=a.txt", raw);
            Assert.Contains("name=b.txt", raw);
            Assert.DoesNotContain("missing.txt", raw);
            // Attachment contents are base64 encoded, so they can only be found after decoding.
            string decoded = Decoded(raw);
            Assert.Contains("first content", decoded);
            Assert.Contains("second content", decoded);
        }

        /// <summary>
        /// Embeds files in a plain and in an HTML body.
        /// </summary>
        [Theory]
        [InlineData("", "text/plain", "Body\r\n\r\nlog.txt\r\n-------\r\nlog text\r\n\r\nnone.txt\r\n--------\r\nFile was inaccessible or did not exist.")]
        [InlineData(" html=\"true\"", "text/html", "Body<br/><br/><u>log.txt</u><pre>log text</pre><br/><br/><u>none.txt</u><pre>File was inaccessible or did not exist.</pre>")]
        public void EmbedsFilesInBody(string bodyAttributes, string contentType, string expectedBody)
        {
            // none.txt is never written, so its section must carry the inaccessible-file text.
            File.WriteAllText(Path.Combine(_folder, "log.txt"), "log text");

            (int code, _, _) = Run(Settings(FromAndTo + "<body" + bodyAttributes + ">Body</body><embedfiles><f>log.txt</f><f>none.txt</f></embedfiles>"));

            Assert.Equal(0, code);
            string raw = Assert.Single(_server.Messages).Raw;
            Assert.Contains("Content-Type: " + contentType, raw);
            // In the plain body each file name is underlined with one dash per character: log.txt
            // gets 7 dashes and none.txt gets 8.
            Assert.Contains(expectedBody, Decoded(raw));
        }

        /// <summary>
        /// Replaces the date and time tokens only where replacetokens is true.
        /// </summary>
        [Fact]
        public void ReplacesTokensOnlyWhenAsked()
        {
            // The stamp has whole seconds only. A run starting at 10:00:00.700 can print 10:00:00,
            // which is earlier than a lower bound taken without the one-second margin.
            DateTime before = DateTime.Now.AddSeconds(-1);
            (int code, _, _) = Run(Settings(FromAndTo
                + "<subject replacetokens=\"true\">S ##datenow## ##timenow##</subject><body replacetokens=\"true\">B ##datenow## ##timenow##</body>"));
            DateTime after = DateTime.Now;

            Assert.Equal(0, code);
            string raw = Decoded(Assert.Single(_server.Messages).Raw);
            foreach (string prefix in new[] { "Subject: S ", "B " })
            {
                Match match = Regex.Match(raw, prefix + @"(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d)");
                Assert.True(match.Success, raw);
                DateTime stamp = DateTime.ParseExact(match.Groups[1].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                Assert.InRange(stamp, before, after);
            }

            // The server keeps running across both runs, so this second message is at index 1.
            Run(Settings(FromAndTo + "<subject>S ##datenow##</subject><body>B ##timenow##</body>"));

            raw = Decoded(_server.Messages[1].Raw);
            Assert.Contains("Subject: S ##datenow##", raw);
            Assert.Contains("B ##timenow##", raw);
        }

        /// <summary>
        /// Prints the mail's details before sending only when verbose.
        /// </summary>
        [Fact]
        public void PrintsDetailsOnlyWhenVerbose()
        {
            string mail = "<from>sender@example.com</from><to><a>rcpt@example.com</a></to><cc><a>copy@example.com</a></cc>"
                + "<bcc><a>hidden@example.com</a></bcc><subject>Subj</subject><body>Text</body>";

            (int code, string output, _) = Run(Settings(mail, string.Empty, " verbose=\"true\""));

            Assert.Equal(0, code);
            // Each line is searched from the end of the previous match, so the lines must appear
            // in this order.
            int position = 0;
            // Without a replyto element the reply address shown is the sender's.
            foreach (string line in new[]
                {
                    "Hostname: 127.0.0.1 (Using Auth: no)", "From: sender@example.com (Reply To: sender@example.com)",
                    "To: rcpt@example.com", "Cc: copy@example.com", "Bcc: hidden@example.com", "Attachments: ",
                    "Subject: Subj", "Body (Html: no):", "Text", "Trying to send Mail..."
                })
            {
                int found = output.IndexOf(line, position, StringComparison.Ordinal);
                Assert.True(found >= position, line + " missing in order: " + output);
                position = found + line.Length;
            }

            (_, output, _) = Run(Settings(mail));

            Assert.Contains("Trying to send Mail...", output);
            Assert.DoesNotContain("Hostname:", output);
            Assert.DoesNotContain("Subject: Subj", output);
        }

        /// <summary>
        /// Shows the about and usage lines without an argument.
        /// </summary>
        [Fact]
        public void ShowsUsageWithoutArgument()
        {
            (int code, string output, _) = Run();

            // Running with no argument exits with 100 after printing the about and usage lines.
            Assert.Equal(100, code);
            Assert.Contains("CommandLine Send Mail", output);
            Assert.Contains("Usage: ", output);
            Assert.Contains(" <xmlfile>", output);
        }

        /// <summary>
        /// Reports each error with its exit code and message.
        /// </summary>
        [Theory]
        [InlineData(null, true, 101, "does not exist!")]
        [InlineData("<to>", true, 102, "is invalid!")]
        [InlineData("<from>sender@example.com</from><to><a></a></to>", true, 199, "No Receiver Addresses specified!")]
        [InlineData("<to><a>rcpt@example.com</a></to>", true, 199, "No From Address specified!")]
        [InlineData("<from>sender@example.com</from><to><a>refused1@example.com</a><a>refused2@example.com</a><a>ok@example.com</a></to>", true, 103, "Could not send mail to")]
        [InlineData(FromAndTo, false, 104, "There is a problem with the server 127.0.0.1!")]
        public void ReportsErrorsByExitCode(string mail, bool listening, int expectedCode, string expectedError)
        {
            // FreePort returns a port nothing listens on, so the connection fails and the exit
            // code is 104.
            int port = listening ? _server.Port : MailServer.FreePort();
            (int code, _, string error) = Run(mail == null ? Path.Combine(_folder, "missing.xml") : Settings(mail, port: port));

            Assert.Equal(expectedCode, code);
            Assert.Contains(expectedError, error);
            // With two refused recipients the message still reaches the accepted one, while the
            // exit code is 103.
            if (expectedCode == 103)
            {
                Assert.Equal(new[] { "ok@example.com" }, Assert.Single(_server.Messages).Recipients);
            }
            else
            {
                Assert.Empty(_server.Messages);
            }
        }

        /// <summary>
        /// Writes a settings file for the test's server.
        /// </summary>
        /// <param name="mail">The children of mail beside host.</param>
        /// <param name="login">The login children of host.</param>
        /// <param name="mailAttributes">The attributes of mail.</param>
        /// <param name="port">The port, else the server's.</param>
        /// <returns>the path of the settings file</returns>
        private string Settings(string mail, string login = "", string mailAttributes = "", int port = 0)
        {
            string path = Path.Combine(_folder, "mail.xml");
            // The file name is always mail.xml, so a second Settings call in the same test
            // overwrites the first.
            File.WriteAllText(path, string.Format(
                CultureInfo.InvariantCulture,
                "<mail{0}><host><address>127.0.0.1</address><port>{1}</port>{2}</host>{3}</mail>",
                mailAttributes,
                port == 0 ? _server.Port : port,
                login,
                mail));
            return path;
        }

        /// <summary>
        /// Runs the program in the test's folder.
        /// </summary>
        /// <param name="args">The arguments.</param>
        /// <returns>the exit code, stdout and stderr</returns>
        private (int Code, string Output, string Error) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = _folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The program's dll sits beside the test assembly and is run through dotnet, as a user
            // would run it.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "cmdsendmail.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            using (Process process = Process.Start(start))
            {
                // Stderr is read asynchronously while stdout is read to the end. Reading both one
                // after the other could block if the child fills the stderr pipe first.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        /// <summary>
        /// Decodes the base64 parts of a raw message and appends them to it.
        /// </summary>
        /// <param name="raw">The raw message.</param>
        /// <returns>the raw message and its decoded parts</returns>
        private static string Decoded(string raw)
        {
            StringBuilder ret = new StringBuilder(raw);
            // The header lines after the encoding header run up to a blank line. The group then
            // captures the base64 lines, whose line breaks are removed before decoding.
            foreach (Match part in Regex.Matches(raw, "Content-Transfer-Encoding: base64\r\n(?:.+\r\n)*\r\n((?:[A-Za-z0-9+/=]+\r\n)+)"))
            {
                // The decoded text is appended rather than substituted, so assertions can match
                // raw headers and decoded content in one string.
                ret.Append(Encoding.UTF8.GetString(Convert.FromBase64String(part.Groups[1].Value.Replace("\r\n", string.Empty))));
            }

            return ret.ToString();
        }
    }
}

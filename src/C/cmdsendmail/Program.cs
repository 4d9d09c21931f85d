/*
 * Reads the single XML settings file named on the command line, builds a mail message and an SMTP
 * client from it, sends the message, and returns an ExitCode value as the process exit code. Main
 * loads the document into the shared static _settingsXml. Every Fetch helper queries that field by
 * XPath, so it must be loaded before BuildMessage or BuildSmtpClient runs. BuildMessage reads
 * recipients, attachments, sender, subject, body, embedded file texts and priority, while
 * BuildSmtpClient reads host, port and credentials. Each failure kind is caught in Main and mapped
 * to its own exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Xml;

namespace elvolio.cmdtools.cmdsendmail
{
    /// <summary>
    /// The exit codes for the program.
    /// </summary>
    public enum ExitCode : byte
    {
        /// <summary>
        /// Everything was ok.
        /// </summary>
        AllOk = 0,

        /// <summary>
        /// The arguments were invalid.
        /// </summary>
        InvalidArguments = 100,

        /// <summary>
        /// The settings xml was not found.
        /// </summary>
        SettingsXmlNotFound = 101,

        /// <summary>
        /// The settings xml was invalid.
        /// </summary>
        SettingsXmlInvalid = 102,

        /// <summary>
        /// The mail could not be sent.
        /// </summary>
        MailNotSentError = 103,

        /// <summary>
        /// An error occured with the mail server.
        /// </summary>
        SmtpError = 104,

        /// <summary>
        /// An unknown error occured.
        /// </summary>
        UnknownError = 199
    }

    /// <summary>
    ///     Send mails.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// The settings xml.
        /// </summary>
        private static XmlDocument _settingsXml;

        /// <summary>
        /// Whether to display verbose data.
        /// </summary>
        private static bool _verbose;

        /// <summary>
        /// Displays the about.
        /// </summary>
        private static void DisplayAbout()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string info = string.Format(
                CultureInfo.InvariantCulture, 
                "CommandLine Send Mail {0}.{1}.{2} · http://www.sendmail-tool.example", 
                version.Major, 
                version.Minor, 
                version.Build);
            Console.WriteLine(info);
            // Underlines the banner with one macron per character of the info line, so the rule is
            // as wide as the text above it.
            Console.WriteLine(string.Empty.PadLeft(info.Length, '¯'));
        }

        /// <summary>
        /// Displays the help.
        /// </summary>
        private static void DisplayHelp()
        {
            // Prints only the running executable's file name, without its directory, so the usage
            // line stays correct if the program is renamed.
            Console.WriteLine(
                string.Format(
                    CultureInfo.InvariantCulture, 
                    "Usage: {0} <xmlfile>", 
                    Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName)));
        }

        /// <summary>
        /// Fetches a node value.
        /// </summary>
        /// <param name="xpath">The xpath.</param>
        /// <returns>the value</returns>
        private static string FetchNodeData(string xpath)
        {
            // Takes the first node matching the XPath and returns its InnerText, which joins all
            // descendant text. A missing node gives null, which lets callers tell a missing
            // element from an empty one.
            XmlNode node = _settingsXml.SelectSingleNode(xpath);
            if (node == null)
            {
                return null;
            }

            return node.InnerText;
        }

        /// <summary>
        /// Fetches a node attribute.
        /// </summary>
        /// <param name="xpath">The xpath.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns>attribute value</returns>
        private static string FetchNodeAttribute(string xpath, string attribute)
        {
            XmlNode node = _settingsXml.SelectSingleNode(xpath);
            // Returns null both when the node is missing and when it lacks the attribute, so
            // callers such as bool.TryParse get the same null in either case.
            if (node != null && node.Attributes[attribute] != null)
            {
                return node.Attributes[attribute].InnerText;
            }

            return null;
        }

        /// <summary>
        /// Fetches a node list data.
        /// </summary>
        /// <param name="xpath">The xpath.</param>
        /// <returns>the values</returns>
        private static List<string> FetchNodesData(string xpath)
        {
            // Always returns a list, empty when nothing matches, so callers can loop over it
            // without a null check.
            List<string> ret = new List<string>();
            XmlNodeList nodes = _settingsXml.SelectNodes(xpath);
            if (nodes != null)
            {
                foreach (XmlNode node in nodes)
                {
                    ret.Add(node.InnerText);
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets mail priority.
        /// </summary>
        /// <returns>the priority</returns>
        private static MailPriority GetPriority()
        {
            string priority;
            // Only the exact strings "0" and "2" change the priority. Anything else, including
            // "1", surrounding whitespace or a missing element, falls through to Normal.
            if ((priority = FetchNodeData("/mail/priority")) != null)
            {
                switch (priority)
                {
                    case "0":
                        return MailPriority.Low;
                    case "2":
                        return MailPriority.High;
                }
            }

            return MailPriority.Normal;
        }

        /// <summary>
        /// Builds the message to send.
        /// </summary>
        /// <returns>the message</returns>
        private static MailMessage BuildMessage()
        {
            MailMessage ret = new MailMessage();
            foreach (string to in FetchNodesData("/mail/to/*"))
            {
                if (!string.IsNullOrEmpty(to))
                {
                    ret.To.Add(new MailAddress(to));
                }
            }

            foreach (string cc in FetchNodesData("/mail/cc/*"))
            {
                if (!string.IsNullOrEmpty(cc))
                {
                    ret.CC.Add(new MailAddress(cc));
                }
            }

            foreach (string bcc in FetchNodesData("/mail/bcc/*"))
            {
                if (!string.IsNullOrEmpty(bcc))
                {
                    ret.Bcc.Add(new MailAddress(bcc));
                }
            }

            // At least one address in To, Cc or Bcc is required. The ArgumentException is not
            // caught here, so it ends in Main's general handler with the UnknownError exit code.
            if (ret.To.Count == 0 && ret.CC.Count == 0 && ret.Bcc.Count == 0)
            {
                throw new ArgumentException("No Receiver Addresses specified!");
            }

            // Attachments
            foreach (string attachment in FetchNodesData("/mail/attachments/*"))
            {
                // Nonexistent attachment paths are skipped silently. An existing file that the
                // Attachment constructor rejects with ArgumentException is reported and skipped,
                // so the mail still goes out with the remaining attachments.
                if (File.Exists(attachment))
                {
                    try
                    {
                        ret.Attachments.Add(new Attachment(attachment));
                    }
                    catch (ArgumentException e)
                    {
                        Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "ERROR: Attachment {0} is invalid! Message: {1}", attachment, e.Message));
                    }
                }
            }

            // From
            string fromAddress = FetchNodeData("/mail/from");
            // Only a missing from element is rejected here. An empty one passes this check and
            // reaches the MailAddress constructor further down.
            if (fromAddress == null)
            {
                throw new ArgumentException("No From Address specified!");
            }

            // Body and subject share this one local-time snapshot, so both show the same date and
            // time even if building the message takes a while.
            DateTime timeStampSnapshot = DateTime.Now;

            // Body
            bool replaceTokensBody;
            // A missing or unparsable replacetokens attribute leaves token replacement off.
            // bool.TryParse accepts "true" or "false" in any letter case.
            if (!bool.TryParse(FetchNodeAttribute("/mail/body", "replacetokens"), out replaceTokensBody))
            {
                replaceTokensBody = false;
            }

            // Subject
            bool replaceTokensSubject;
            if (!bool.TryParse(FetchNodeAttribute("/mail/subject", "replacetokens"), out replaceTokensSubject))
            {
                replaceTokensSubject = false;
            }

            // Replyto
            string replyToAddress = FetchNodeData("/mail/replyto");
            
            // Ishtml
            bool isHtml;
            // When parsing fails, bool.TryParse still sets isHtml to false. The embedded-file
            // formatting below therefore treats a missing html attribute as plain text, while
            // IsBodyHtml keeps its default.
            if (bool.TryParse(FetchNodeAttribute("/mail/body", "html"), out isHtml))
            {
                ret.IsBodyHtml = isHtml;
            }

            ret.From = new MailAddress(fromAddress);
            
            // Embedded Files
            StringBuilder body = new StringBuilder();
            if (replaceTokensBody)
            {
                body.Append(ReplaceTokens(FetchNodeData("/mail/body"), timeStampSnapshot));
            }
            else
            {
                body.Append(FetchNodeData("/mail/body"));
            }

            // Each embedded file is appended after the body as a heading with its short file name,
            // followed by its text. In HTML the heading is underlined and the text is wrapped in
            // pre. In plain text the name is followed by a line of dashes of the same length, so
            // "log.txt" gets seven dashes.
            foreach (string embedFilename in FetchNodesData("/mail/embedfiles/*"))
            {
                string embedFileContent = ReadFile(embedFilename);
                string embedFileShortName = Path.GetFileName(embedFilename);
                
                if (isHtml)
                {
                    body.AppendFormat("<br/><br/><u>{0}</u>", embedFileShortName);
                }
                else
                {
                    body.AppendFormat(
                        "\r\n\r\n{0}\r\n{1}\r\n",
                        embedFileShortName,
                        new string('-', embedFileShortName.Length));
                }

                if (isHtml)
                {
                    body.Append("<pre>");
                }

                // ReadFile returns null for a missing or unreadable file, so the mail still goes
                // out with a placeholder sentence in place of that file's content.
                if (embedFileContent == null)
                {
                    body.Append("File was inaccessible or did not exist.");
                }
                else
                {
                    body.Append(embedFileContent);
                }

                if (isHtml)
                {
                    body.Append("</pre>");
                }
            }

            ret.Body = body.ToString();
            // The subject goes through token replacement only when its replacetokens attribute
            // parsed as true; otherwise the element text is used as is.
            ret.Subject = replaceTokensSubject ? ReplaceTokens(FetchNodeData("/mail/subject"), timeStampSnapshot) : FetchNodeData("/mail/subject");
            // UTF-8 is set for both body and subject so that non-ASCII text from the settings file
            // is encoded consistently in the sent mail.
            ret.BodyEncoding = Encoding.UTF8;
            ret.SubjectEncoding = Encoding.UTF8;

            // Priority
            ret.Priority = GetPriority();

            // A missing or empty replyto falls back to the From address, so ReplyTo is always
            // filled when the message is returned.
            ret.ReplyTo = !string.IsNullOrEmpty(replyToAddress) ? new MailAddress(replyToAddress) : ret.From;

            return ret;
        }

        /// <summary>
        /// Replaces the tokens.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="timeStampSnapshot">The time stamp snapshot.</param>
        /// <returns>The result</returns>
        private static string ReplaceTokens(string input, DateTime timeStampSnapshot)
        {
            // Replace is case-sensitive, so only the exact lowercase tokens change. The invariant
            // culture keeps the output independent of the machine's locale, e.g. ##timenow## at
            // five past two in the afternoon becomes 14:05:00.
            string ret = input;

            ret = ret.Replace("##datenow##", timeStampSnapshot.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            ret = ret.Replace("##timenow##", timeStampSnapshot.ToString("HH:mm:ss", CultureInfo.InvariantCulture));

            return ret;
        }

        /// <summary>
        /// Builds the SMTP client.
        /// </summary>
        /// <returns>the client</returns>
        private static SmtpClient BuildSmtpClient()
        {
            // The port keeps the client's default unless the port element holds text that parses
            // as an integer, e.g. "587" is applied while "smtp" is ignored.
            SmtpClient ret = new SmtpClient();

            // Port
            string smtpPort = FetchNodeData("/mail/host/port");
            int port;
            if (!string.IsNullOrEmpty(smtpPort) && int.TryParse(smtpPort, out port))
            {
                ret.Port = port;
            }

            ret.Host = FetchNodeData("/mail/host/address");

            // Auth
            string username = FetchNodeData("/mail/host/username");
            string password = FetchNodeData("/mail/host/password");
            // Credentials are set only when both username and password are non-empty. Otherwise
            // the client keeps its default credential handling, which the verbose output reports
            // as no authentication.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                ret.UseDefaultCredentials = false;
                ret.Credentials = new NetworkCredential(username, password);
            }

            return ret;
        }

        /// <summary>
        /// Displays the verbose info.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="message">The message.</param>
        private static void DisplayVerboseInfo(SmtpClient client, MailMessage message)
        {
            // Generate Attachments string.
            StringBuilder attachments = new StringBuilder();
            // Joins the attachment names with ", " and leaves out the separator after the last
            // one, e.g. a.txt and b.pdf give "a.txt, b.pdf".
            for (int i = 0; i < message.Attachments.Count; i++)
            {
                attachments.AppendFormat(
                    CultureInfo.InvariantCulture, 
                    "{0}{1}", 
                    message.Attachments[i].Name, 
                    i == message.Attachments.Count - 1 ? string.Empty : ", ");
            }

            StringBuilder sb = new StringBuilder();
            // "Using Auth" reflects only whether Credentials is non-null, which is the case after
            // BuildSmtpClient received both a username and a password.
            sb.AppendFormat(
                CultureInfo.InvariantCulture, 
                "Hostname: {0} (Using Auth: {1}){2}", 
                client.Host, 
                client.Credentials == null ? "no" : "yes", 
                Environment.NewLine);
            sb.AppendFormat(CultureInfo.InvariantCulture, "From: {0} (Reply To: {1}){2}", message.From, message.ReplyTo, Environment.NewLine);
            // The address collections are printed through their own ToString, which lists the
            // addresses separated by commas.
            sb.AppendFormat(CultureInfo.InvariantCulture, "To: {0}{1}", message.To, Environment.NewLine);
            sb.AppendFormat(CultureInfo.InvariantCulture, "Cc: {0}{1}", message.CC, Environment.NewLine);
            sb.AppendFormat(CultureInfo.InvariantCulture, "Bcc: {0}{1}", message.Bcc, Environment.NewLine);
            sb.AppendFormat(CultureInfo.InvariantCulture, "Attachments: {0}{1}", attachments, Environment.NewLine);
            sb.AppendFormat(CultureInfo.InvariantCulture, "Subject: {0}{1}", message.Subject, Environment.NewLine);
            // The format arguments are out of order on purpose: {2} puts the newline between the
            // header and the body text ({1}).
            sb.AppendFormat(CultureInfo.InvariantCulture, "Body (Html: {0}):{2}{1}", message.IsBodyHtml ? "yes" : "no", message.Body, Environment.NewLine);
            sb.Append(Environment.NewLine);

            Console.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Reads a file.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns>the file content</returns>
        private static string ReadFile(string filename)
        {
            string ret = null;
            // A missing file returns null without any message. Only UnauthorizedAccessException is
            // caught here, so other read errors leave BuildMessage and reach Main's general
            // handler.
            if (File.Exists(filename))
            {
                try
                {
                    using (StreamReader sr = File.OpenText(filename))
                    {
                        ret = sr.ReadToEnd();
                        sr.Close();
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "ERROR: Embedded File {0} is invalid! Message: {1}", filename, e.Message));
                    ret = null;
                }
            }

            return ret;
        }

        /// <summary>
        ///     The main.
        /// </summary>
        /// <param name="args">
        ///     The path of the settings xml.
        /// </param>
        private static int Main(string[] args)
        {
            // The banner is printed before the arguments are checked, so it also appears above the
            // usage line and file errors.
            DisplayAbout();
            if (args.Length != 1)
            {
                DisplayHelp();
                return (int)ExitCode.InvalidArguments;
            }

            // A missing settings file returns here, before the try block, so the finally message
            // about finished execution is not printed in this case or for bad arguments.
            if (!File.Exists(args[0]))
            {
                Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "ERROR: File {0} does not exist!", args[0]));
                return (int)ExitCode.SettingsXmlNotFound;
            }

            try
            {
                _settingsXml = new XmlDocument();
                _settingsXml.Load(args[0]);

                // verbose is an attribute on the root mail element. A missing or invalid value
                // parses as false, the same result as the explicit assignment below.
                if (!bool.TryParse(FetchNodeAttribute("/mail", "verbose"), out _verbose))
                {
                    _verbose = false;
                }

                // The message is built before the client, so recipient, sender or attachment
                // errors stop the run before any SMTP settings are read.
                MailMessage message = BuildMessage();
                SmtpClient client = BuildSmtpClient();
                if (_verbose)
                {
                    DisplayVerboseInfo(client, message);
                }

                Console.WriteLine("Trying to send Mail...");
                // Send blocks until the server accepts the message or an exception is thrown, and
                // those exceptions are sorted by the catch blocks below.
                client.Send(message);

                return (int)ExitCode.AllOk;
            }
            catch (XmlException e)
            {
                // XmlException comes from Load when the settings file is not well-formed XML.
                Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "{2}ERROR: File {0} is invalid!{2}Message: {1}", args[0], e.Message, Environment.NewLine));
                return (int)ExitCode.SettingsXmlInvalid;
            }
            catch (SmtpFailedRecipientsException e)
            {
                // SmtpFailedRecipientsException derives from SmtpException, so this handler has to
                // stay ahead of the SmtpException one to be reached. The inner exception's message
                // is shown instead of the outer one when there is one.
                string message = e.Message;
                if (e.InnerException != null)
                {
                    message = e.InnerException.Message;
                }

                Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "{2}ERROR: Could not send mail to {0}!{2}Message: {1}", e.FailedRecipient, message, Environment.NewLine));
                return (int)ExitCode.MailNotSentError;
            }
            catch (SmtpException e)
            {
                string message = e.Message;
                if (e.InnerException != null)
                {
                    message = e.InnerException.Message;
                }

                // The server name in the message is read again from the settings document, which
                // is still loaded at this point.
                Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "{2}ERROR: There is a problem with the server {0}!{2}Message: {1}", FetchNodeData("/mail/host/address"), message, Environment.NewLine));
                return (int)ExitCode.SmtpError;
            }
            catch (Exception e)
            {
                // Catches everything else, including the ArgumentException that BuildMessage
                // throws when there are no receivers or no sender.
                Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "{1}ERROR: Unknown Error!{1}Message: {0}", e.Message, Environment.NewLine));
                return (int)ExitCode.UnknownError;
            }
            finally
            {
                // Runs after every return inside the try block and after each catch, so the
                // finishing timestamp follows both success and the errors handled above.
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{1}Finished execution on {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), Environment.NewLine));
            }
        }
    }
}

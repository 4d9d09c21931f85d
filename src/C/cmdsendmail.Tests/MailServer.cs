using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace elvolio.cmdtools.cmdsendmail.Tests
{
    /// <summary>
    /// An in-process SMTP server on a free loopback port: it keeps what arrives, refuses
    /// recipients whose name starts with "refused" and records the login it is given.
    /// </summary>
    public sealed class MailServer : IMessageStore, IMailboxFilter, IUserAuthenticator
    {
        /// <summary>
        /// Stops the server.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        /// <summary>
        /// Initializes a new instance of the <see cref="MailServer"/> class and starts it.
        /// </summary>
        /// <param name="requireLogin">Whether the server requires a login.</param>
        public MailServer(bool requireLogin = false)
        {
            // The port is fixed before the options are built because the endpoint needs a concrete
            // number, and tests read Port to write it into their settings.
            Port = FreePort();
            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, Port))
                    .AllowUnsecureAuthentication(true)
                    .AuthenticationRequired(requireLogin))
                .Build();
            // The server resolves its store, filter and authenticator from here, so all three
            // callbacks land on this one instance and its recorded state.
            SmtpServer.ComponentModel.ServiceProvider services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add((IMessageStore)this);
            services.Add((IMailboxFilter)this);
            services.Add((IUserAuthenticator)this);
            // The start task is not awaited, so the constructor returns while the server keeps
            // listening until Stop cancels the token.
            new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
        }

        /// <summary>
        /// Gets the port the server listens on.
        /// </summary>
        public int Port { get; }

        /// <summary>
        /// Gets the received messages: envelope recipients and the raw message.
        /// </summary>
        public List<(List<string> Recipients, string Raw)> Messages { get; } = new List<(List<string>, string)>();

        /// <summary>
        /// Gets the user and password of the last login.
        /// </summary>
        public string Login { get; private set; }

        /// <summary>
        /// Finds a loopback port that nothing listens on.
        /// </summary>
        /// <returns>the port</returns>
        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port. Stopping the listener releases it so the
            // caller can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <inheritdoc/>
        public Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            List<string> recipients = new List<string>();
            foreach (IMailbox to in transaction.To)
            {
                recipients.Add(to.AsAddress());
            }

            // Sessions may save from different threads, so additions to the shared list are
            // serialized.
            lock (Messages)
            {
                // The buffer holds the message as sent after DATA. It is kept as UTF-8 text so
                // tests can search headers and parts with string methods.
                Messages.Add((recipients, System.Text.Encoding.UTF8.GetString(buffer.ToArray())));
            }

            return Task.FromResult(SmtpResponse.Ok);
        }

        /// <inheritdoc/>
        public Task<bool> CanAcceptFromAsync(ISessionContext context, IMailbox from, int size, CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }

        /// <inheritdoc/>
        public Task<bool> CanDeliverToAsync(ISessionContext context, IMailbox to, IMailbox from, CancellationToken cancellationToken)
        {
            // The check is per recipient and ordinal, so "Refused1" is accepted. One refused
            // address does not stop delivery to the others.
            return Task.FromResult(!to.User.StartsWith("refused", StringComparison.Ordinal));
        }

        /// <inheritdoc/>
        public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken)
        {
            // Every login is accepted and only the last one is kept, as "user:password".
            Login = user + ":" + password;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Stops the server (not Dispose: the server disposes its handlers after each use).
        /// </summary>
        public void Stop()
        {
            _stop.Cancel();
        }
    }
}

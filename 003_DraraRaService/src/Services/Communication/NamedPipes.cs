/*
 * Publishes service state to local clients over two outbound named pipes, one carrying queued JSON
 * messages and the other a periodic status snapshot. The static SendMessage overloads let any code
 * put serialized PipeMessage objects into a static queue, and MessageSenderLoop drains that queue
 * to whichever client is connected. StatusSenderLoop builds a snapshot from the newest upload
 * record, configuration and stored login settings every five seconds and writes it as one JSON
 * line. Neither loop returns, so each needs its own thread. Each loop creates its pipe when it is
 * entered, and after an error it waits for a new client on that same pipe.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using DraraRa.Service.Model;
using DraraRa.Service.Model.Communication;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace DraraRa.Service.Services.Communication
{
    public class NamedPipes
    {
        /// <summary>
        /// Built from configuration in the constructor; StatusSenderLoop reads it only to fetch the
        /// newest upload row.
        /// </summary>
        private readonly UploadDbService _statusService;
        private readonly IConfiguration _configuration;
        private NamedPipeServerStream statusPipe;
        private NamedPipeServerStream msgPipe;
        /// <summary>
        /// Scoped to the Guid.Empty user, so it reads machine-wide rows such as currentUserId
        /// rather than any one user's settings.
        /// </summary>
        private readonly Settings _globalSettings;
        private readonly ProfileLookupService _profileLookupService;
        /// <summary>
        /// Static and shared by every instance; messages pile up while no client is connected,
        /// because they are only dequeued inside the connected loop.
        /// </summary>
        static ConcurrentQueue<string> _messageQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// Logged in means two lookups succeed: currentUserId from the global rows, then a
        /// non-empty refresh_token stored under that user id. An empty currentUserId returns false
        /// without the second lookup.
        /// </summary>
        bool IsUserLoggedin
        {
            get
            {
                var userId = _globalSettings.Get("currentUserId");
                if (string.IsNullOrEmpty(userId))
                    return false;
                // A second Settings object scoped to the current user reads refresh_token from
                // that user's rows instead of the global ones.
                var refreshToken = new Services.Settings(_configuration)
                {
                    user = new User { Id = userId }
                }.Get("refresh_token");
                return !string.IsNullOrEmpty(refreshToken);
            }
        }

        public NamedPipes(IConfiguration configuration, ProfileLookupService profileLookupService)
        {
            _statusService = new UploadDbService(configuration);
            _configuration = configuration;
            // Guid.Empty as the user id is the key under which machine-wide settings rows are
            // read.
            _globalSettings = new Services.Settings(configuration)
            {
                user = new User { Id = Guid.Empty.ToString() }
            };
            _profileLookupService = profileLookupService;
        }

        public static void SendMessage(PipeMessage message)
        {
            // The message is serialized at enqueue time, so later changes to the object do not
            // reach the queued text.
            _messageQueue.Enqueue(JsonConvert.SerializeObject(message));
        }

        public static void SendMessage(string text)
        {
            // Plain text is wrapped as a PipeMessage of type notification before it is queued.
            _messageQueue.Enqueue(JsonConvert.SerializeObject(new PipeMessage
            {
                type = "notification",
                message = text
            }));
        }

        public void MessageSenderLoop()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows the bare name is used; on other platforms an absolute path under /tmp
                // is passed as the pipe name.
                msgPipe = new NamedPipeServerStream("drararasyncmsgs.pipe", PipeDirection.Out);
            }
            else
            {
                msgPipe = new NamedPipeServerStream("/tmp/drararasyncmsgs.pipe", PipeDirection.Out);
            }

            while (true)
            {
                try
                {
                    // After a caught error and Disconnect the pipe is no longer connected, so the
                    // next pass blocks here until a new client arrives.
                    if (!msgPipe.IsConnected)
                    {
                        msgPipe.WaitForConnection();
                    }

                    // Each queued string is written as one line and flushed at once, so the client
                    // can read message by message without waiting on a buffer.
                    StreamWriter writer = new StreamWriter(msgPipe);
                    while (msgPipe.IsConnected)
                    {
                        // An empty queue is polled every 500 ms rather than waited on.
                        if (!_messageQueue.IsEmpty)
                        {
                            _messageQueue.TryDequeue(out string message);
                            writer.WriteLine(message);
                            writer.Flush();
                        }
                        else
                            Thread.Sleep(500);
                    }
                }
                catch (Exception)
                {
                    // Disconnect resets the server end so WaitForConnection can accept another
                    // client, for example after a write fails because the client went away.
                    msgPipe.Disconnect();
                }

                // Pauses five seconds after a session ends or fails before waiting again.
                Thread.Sleep(5000);
            }
        }

        public void StatusSenderLoop()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                statusPipe = new NamedPipeServerStream("drararasyncstatus.pipe", PipeDirection.Out);
            }
            else
            {
                statusPipe = new NamedPipeServerStream("/tmp/drararasyncstatus.pipe", PipeDirection.Out);
            }

            while (true)
            {
                try
                {
                    if (!statusPipe.IsConnected)
                    {
                        statusPipe.WaitForConnection();
                    }

                    StreamWriter writer = new StreamWriter(statusPipe);
                    while (statusPipe.IsConnected)
                    {
                        // The query has no user filter, so the newest upload of any user is
                        // reported.
                        var latestUpload = _statusService.GetLatestUpload();
                        string lastActivity = "No recent activity.";
                        if (latestUpload != null)
                        {
                            // A failed upload drops its description, e.g. "Uploading file a.txt.
                            // Status: FAILED. 40%. " with nothing after the last period.
                            lastActivity =
                                $"Uploading file {latestUpload.FileName}. Status: {latestUpload.Status}. {latestUpload.PercentDone}%. {(latestUpload.Status.Equals("FAILED") ? "" : latestUpload.Description)}";
                        }

                        // environment is empty when DrararaPAPI is set explicitly, matching
                        // Settings.PAPIUrl where that key overrides the environment lookup.
                        // userName is only fetched when the login check passes.
                        writer.WriteLine(JsonConvert.SerializeObject(new
                        {
                            lastActivity = lastActivity,
                            environment = _configuration.GetSection("DrararaPAPI").Exists()
                                ? string.Empty
                                : _configuration.GetValue<string>("CurrentEnvironment"),
                            isLoggedIn = IsUserLoggedin,
                            userName = IsUserLoggedin
                                ? _profileLookupService.GetUser(_globalSettings.Get("currentUserId")).UserName
                                : string.Empty
                        }));
                        writer.Flush();
                        // One snapshot is sent every five seconds while the client stays
                        // connected.
                        Thread.Sleep(5000);
                    }
                }
                catch (Exception)
                {
                    statusPipe.Disconnect();
                }

                Thread.Sleep(5000);
            }
        }
    }
}

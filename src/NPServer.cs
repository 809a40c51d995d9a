/*
 * Receives text lines from local clients over a named pipe and raises events for them. One task
 * accepts clients one at a time, sends Waiting, reads one line and queues it, and a second task
 * takes queued lines and routes them by prefix. The queue keeps slow event handlers from holding a
 * client connection open. The constructor starts both tasks at once.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;

namespace TSLauncher
{
    public class NPServer
    {
        private readonly string PipeName = string.Empty;

        /// <summary>
        /// Hands lines from the pipe task to the dispatch task in first-in first-out order, and
        /// Take blocks the consumer while the queue is empty.
        /// </summary>
        private readonly BlockingCollection<string> MessageQueue = new BlockingCollection<string>(new System.Collections.Concurrent.ConcurrentQueue<string>());

        private Task EventHandler = null;

        /// <summary>
        /// The dispatch task sets this on a close message, and the pipe loop checks it only after
        /// each exchange ends.
        /// </summary>
        private bool CloseFlag = false;

        public NPServer(string pipename)
        {
            PipeName = pipename;
            RunServer();
            HandleEvents();
        }

        private void RunServer()
        {
            EventHandler = Task.Run(() =>
            {
                // Users may read, write and create instances but may not change permissions, while
                // creator owner and LocalSystem get full control.
                PipeSecurity security = new PipeSecurity();
                SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                SecurityIdentifier creatorowner = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);
                SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                security.AddAccessRule(new PipeAccessRule(users,
                                                          PipeAccessRights.ReadData
                                                          | PipeAccessRights.WriteData
                                                          | PipeAccessRights.ReadAttributes
                                                          | PipeAccessRights.WriteAttributes
                                                          | PipeAccessRights.ReadExtendedAttributes
                                                          | PipeAccessRights.WriteExtendedAttributes
                                                          | PipeAccessRights.CreateNewInstance
                                                          | PipeAccessRights.ReadPermissions,
                                                          AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(creatorowner,
                                                          PipeAccessRights.FullControl,
                                                          AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(system,
                                                          PipeAccessRights.FullControl,
                                                          AccessControlType.Allow));

                // Allows up to ten instances in message mode with 1024-byte buffers, and this task
                // reuses one instance for every client.
                var pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 10, PipeTransmissionMode.Message, PipeOptions.WriteThrough, 1024, 1024, security);
                StreamReader reader = new StreamReader(pipeServer);
                StreamWriter writer = new StreamWriter(pipeServer);
                do
                {
                    // Any error in one exchange is swallowed, so the loop moves on to the next
                    // client.
                    try
                    {
                        pipeServer.WaitForConnection();
                        writer.WriteLine("Waiting");
                        writer.Flush();

                        // Blocks until the client has read Waiting, then reads one line, and a
                        // null line means the client closed without sending.
                        pipeServer.WaitForPipeDrain();
                        string message = reader.ReadLine();
                        if (message != null)
                            MessageQueue.Add(message);
                    }
                    catch { }
                    finally
                    {
                        try
                        {
                            pipeServer.WaitForPipeDrain();
                        }
                        catch (IOException)
                        {
                            pipeServer.Disconnect(); /* The client has closed its end */
                        }
                        // Disconnecting frees this single instance so WaitForConnection can accept
                        // the next client.
                        if (pipeServer.IsConnected)
                            pipeServer.Disconnect();
                    }

                } while (CloseFlag == false);

                if (EventHandler.Status == TaskStatus.Running)
                    EventHandler.Dispose();
            });
        }

        public delegate void LogHandler(string message);
        public event LogHandler LogEvent;

        public delegate void ScheduleHandler(string message);
        public event ScheduleHandler ScheduleEvent;

        private void HandleEvents()
        {
            EventHandler = Task.Run(() =>
            {
                while (true)
                {
                    string message = MessageQueue.Take();
                    // Prefixes are matched case-insensitively but handlers get the original text,
                    // e.g. LOG start reaches LogEvent as LOG start, and any line not starting with
                    // close or log goes to ScheduleEvent.
                    if (message.ToLower().StartsWith("close"))
                    {
                        CloseFlag = true;
                        // Returning ends the dispatch loop, so lines queued after close are not
                        // delivered.
                        if (EventHandler.Status == TaskStatus.Running)
                            return;
                    }
                    else if (message.ToLower().StartsWith("log"))
                        LogEvent(message);
                    else
                        ScheduleEvent(message);
                }
            });
        }
    }
}

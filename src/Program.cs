using System.Threading;

namespace TSLauncher
{
    /// <summary>
    /// "send &lt;words…&gt;" sends the words as one message to a running launcher. Any other start
    /// listens on the pipe, optionally with a remote log folder and a build name.
    /// </summary>
    public class Program
    {
        private const string PipeName = "TSLauncher";

        public static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "send")
            {
                new NPClient(PipeName).SendMessage(string.Join(" ", args, 1, args.Length - 1));
                return;
            }

            Logger logger = new Logger();
            if (args.Length == 2)
                logger.RemoteLogLocation(args[0], args[1]);

            NPServer server = new NPServer(PipeName);
            server.LogEvent += logger.LogVerbose;
            server.ScheduleEvent += message => logger.SendStatus(message, null);

            // Runs until whoever started the launcher ends it.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

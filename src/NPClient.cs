/*
 * Sends one text line to a local named-pipe server using a small handshake: connect, read the
 * server's first line, and write the message and close only if that line reads Waiting.
 */
using System.IO.Pipes;
using System.IO;

namespace TSLauncher
{
    internal class NPClient
    {
        private readonly string PipeName = string.Empty;

        public NPClient(string pipename)
        {
            PipeName = pipename;
        }

        public void SendMessage(string message)
        {
            // Connect without a timeout blocks until the server offers a free instance.
            var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.None);
            if (!pipeClient.IsConnected)
                pipeClient.Connect();

            StreamReader reader = new StreamReader(pipeClient);
            StreamWriter writer = new StreamWriter(pipeClient);
            try
            {
                if (reader.ReadLine() == "Waiting") /* Wait for signal */
                {
                    writer.WriteLine(message);
                    writer.Flush();
                }
            }
            finally
            {
                pipeClient.Close();
            }
        }
    }
}

/*
 * Checks that "send" joins the words after it with spaces and sends them as one line on the
 * "TSLauncher" pipe, after the server side has written its "Waiting" line.
 */
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Xunit;

namespace TSLauncher.Tests
{
    public class SendTests
    {
        // NPServer's pipe needs Windows, so a plain pipe server on the same name plays its part.
        [Fact]
        public void SendPassesItsWordsAsOneMessageAfterTheSignal()
        {
            using (var server = new NamedPipeServerStream("TSLauncher", PipeDirection.InOut))
            {
                // The server side runs on another task, so it can accept the connection and answer
                // while Main runs the client on the test thread.
                Task<string> received = Task.Run(() =>
                {
                    server.WaitForConnection();
                    var writer = new StreamWriter(server);
                    writer.WriteLine("Waiting");
                    writer.Flush();
                    return new StreamReader(server).ReadLine();
                });

                Program.Main(new[] { "send", "log", "hello", "world" });

                Assert.Equal("log hello world", received.Result);
            }
        }
    }
}

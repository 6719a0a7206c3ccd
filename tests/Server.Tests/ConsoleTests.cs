/*
 * Drives a running server through its admin console. ConsoleServer types a command, and WaitFor
 * blocks until the expected text appears in the collected Output. TestClient connections act as
 * logged-in users where a test needs them. The Start helper starts the listener and returns its
 * port, and the other test classes use it too.
 */
using Protocol;
using Xunit;

namespace Server.Tests
{
    //Команды администратора в консоли сервера
    public class ConsoleTests
    {
        /// <summary>
        /// A second start or stop has to answer with the "already" message, so repeating either
        /// command leaves the listener as it was.
        /// </summary>
        [Fact]
        public void StartAndStopAnswerAlreadyWhenRepeated()
        {
            using (ConsoleServer server = new ConsoleServer())
            {
                server.Type("start");
                server.WaitFor("Connection Listener is started");
                server.Type("start");
                server.WaitFor("Connection Listener is already started!");
                server.Type("stop");
                server.WaitFor("Connectiong Listener is stopped");
                server.Type("stop");
                server.WaitFor("Connectiong Listener is already stopped");
            }
        }

        [Fact]
        public void StatusShowsConfigurationListenerAndUsers()
        {
            // The using statements run in order, so Start has already opened the listener when
            // TestClient connects to the port it returns.
            using (ConsoleServer server = new ConsoleServer())
            using (TestClient client = new TestClient(Start(server)))
            {
                client.Login("alice");
                server.Type("status");
                // WaitFor returns once the Games running line is printed, and the assertions below
                // then expect the earlier status lines to be in Output.
                server.WaitFor("Games running");
                Assert.Contains("Configuration loaded : init.txt", server.Output);
                Assert.Contains("Server IP is         : 127.0.0.1", server.Output);
                Assert.Contains("Connection Listener  : Started", server.Output);
                Assert.Contains("Users on server      : 1", server.Output);
            }
        }

        [Fact]
        public void RestartKeepsListenerStartedAndReloadsConfiguration()
        {
            using (ConsoleServer server = new ConsoleServer())
            {
                Start(server);
                // The test passes only if the restarted listener takes the port returned here, so
                // a login on newPort shows that restart read the configuration again instead of
                // keeping the old port.
                int newPort = ConsoleServer.WriteConfig();
                server.Type("restart");
                server.WaitFor("Server is successfully restarted!");
                server.Type("status");
                server.WaitFor("Connection Listener  : Started");
                using (TestClient client = new TestClient(newPort))
                    Assert.True(client.Login("alice") > 0);
            }
        }

        [Fact]
        public void HelpListsTheCommands()
        {
            using (ConsoleServer server = new ConsoleServer())
            {
                server.Type("help");
                server.WaitFor("stop    - stop listening of new connections to the server");
                // PadRight(8) widens each name to eight columns before "- ", so "quit" becomes
                // "quit    - ", the same layout as the stop line waited for above.
                foreach (string command in new[] { "clear", "help", "quit", "restart", "start", "status" })
                    Assert.Contains(command.PadRight(8) + "- ", server.Output);
            }
        }

        [Fact]
        public void ClearPrintsTheServerInfoAgain()
        {
            using (ConsoleServer server = new ConsoleServer())
            {
                server.Type("clear");
                // The banner is already printed once at startup, and the 2 given here refers to
                // its count after clear.
                server.WaitFor("Game server v.1.0 alpha", 2);
            }
        }

        [Fact]
        public void QuitDisconnectsUsersAndEndsTheServer()
        {
            using (ConsoleServer server = new ConsoleServer())
            using (TestClient client = new TestClient(Start(server)))
            {
                client.Login("alice");
                server.Type("quit");
                server.WaitFor("Go in peace!");
                Assert.True(server.WaitForExit());
                // Closed.Wait(5000) gives false if the server has not closed the client's
                // connection within five seconds after quit.
                Assert.True(client.Closed.Wait(5000));
            }
        }

        [Fact]
        public void UnknownCommandAnswersWithTheHintAndEmptyLineWithNothing()
        {
            using (ConsoleServer server = new ConsoleServer())
            {
                // An empty line gets no answer, so the hint appears exactly once, for "dance", and
                // the count of 1 checks both cases.
                server.Type("");
                server.Type("dance");
                server.WaitFor("Type 'help' to view a list of the available commands.");
                Assert.Equal(1, server.Occurrences("Type 'help'"));
            }
        }

        [Fact]
        public void MissingConfigurationGivesTheMessageAndTheDefaults()
        {
            using (ConsoleServer server = new ConsoleServer("missing.txt"))
            {
                server.WaitFor("Exception occurred during loading a configuration file!");
                server.Type("status");
                server.WaitFor("Configuration loaded : Error occurred! Default values were set to configuration.");
                Assert.Contains("Server IP is         : 127.0.0.1", server.Output);
            }
        }

        //Запускает слушатель сервера и возвращает его порт
        internal static int Start(ConsoleServer server)
        {
            server.Type("start");
            server.WaitFor("Connection Listener is started");
            // Port is read only after the started message, so callers get the port the listener
            // actually uses.
            return server.Port;
        }
    }
}

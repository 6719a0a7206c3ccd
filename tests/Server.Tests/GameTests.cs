/*
 * Tests maps, game creation, joining, and the start and end of games against a server process with
 * the maps of init.txt. LoggedIn starts the listener on first use and connects and logs in a new
 * user. CreateGame asks for the map list, creates a game on one of its maps and returns the newest
 * game from the GAMELIST that follows. Map index 0 is Duel with two seats, and index 1 is Four
 * with four.
 */
using System.Linq;
using Protocol;
using Xunit;

namespace Server.Tests
{
    //Карты, создание игры, присоединение к ней, её начало и окончание
    public class GameTests
    {
        [Fact]
        public void MapListAnswersTheMapsOfInitTxt()
        {
            using (ConsoleServer server = new ConsoleServer())
            using (TestClient alice = LoggedIn(server, "alice"))
            {
                alice.Send(Command.GET_MAPLIST, new Identifier());
                MapsList maps = alice.Receive<MapsList>(Command.MAPLIST);
                // The helpers pick maps by these positions, so the order of maps from init.txt
                // matters.
                Assert.Equal(new[] { "Duel:2", "Four:4" }, maps.Maps.Select(map => map.Name + ":" + map.MaxPlayers));
            }
        }

        [Fact]
        public void CreatedGameIsSentToEveryUser()
        {
            using (ConsoleServer server = new ConsoleServer())
            using (TestClient alice = LoggedIn(server, "alice"))
            using (TestClient bob = LoggedIn(server, "bob"))
            {
                // Map 1 is Four, so the new game has four seats and one player, its creator.
                GamesList.Game created = CreateGame(alice, 1);
                server.WaitFor("New game is created! ID = " + created.Id);
                // Bob never asked for the list: it reaches him on its own after alice creates the
                // game, and Single requires that it holds exactly that game.
                GamesList.Game seen = Assert.Single(bob.Receive<GamesList>(Command.GAMELIST).Games);
                Assert.Equal((created.Id, 4, 1), (seen.Id, seen.MaxPlayers, seen.PlayersCount));
                Assert.Equal((4, 1), (created.MaxPlayers, created.PlayersCount));
            }
        }

        [Fact]
        public void CreateGameWithDataThatIsNotAMapMakesNoGameAndKeepsTheConnection()
        {
            using (ConsoleServer server = new ConsoleServer())
            using (TestClient alice = LoggedIn(server, "alice"))
            {
                // SendRaw sends these bytes as they are, without serializing them. The
                // GET_GAMELIST answer that follows shows the connection is still open, and its
                // empty list shows no game was made.
                alice.SendRaw(Command.CREATE_GAME, new byte[] { 0xFF, 0xFF, 0xFF });
                alice.Send(Command.GET_GAMELIST, new Identifier());
                Assert.Empty(alice.Receive<GamesList>(Command.GAMELIST).Games);
                Assert.DoesNotContain("New game is created!", server.Output);
            }
        }

        [Fact]
        public void ChosenGameIsConfirmedWithTheMapAndTheGamers()
        {
            using (ConsoleServer server = new ConsoleServer())
            using (TestClient alice = LoggedIn(server, "alice"))
            using (TestClient bob = LoggedIn(server, "bob"))
            {
                int id = CreateGame(alice, 1).Id;
                bob.Send(Command.CHOSEN_GAME, new Identifier() { Id = id });
                ChooseGameConfirm confirm = bob.Receive<ChooseGameConfirm>(Command.CHOSEN_GAME_CONFIRM);
                // The Map field holds serialized bytes, so it is deserialized a second time to
                // read the map.
                Assert.Equal("Four", ProtoBufSerializer.GetInstance().Deserialize<Logic.Map>(confirm.Map).Name);
                // Ids 1 and 2 follow the login order on the fresh server process each test starts.
                Assert.Equal(new[] { "1 alice", "2 bob" }, confirm.Gamers.Select(gamer => gamer.Id + " " + gamer.Name));
            }
        }

        [Fact]
        public void ChosenGameWithUnknownIdIsConfirmedWithoutMap()
        {
            using (ConsoleServer server = new ConsoleServer())
            using (TestClient alice = LoggedIn(server, "alice"))
            {
                // No game has id -1, yet a confirmation still arrives, with a null Map and no
                // gamers.
                alice.Send(Command.CHOSEN_GAME, new Identifier() { Id = -1 });
                ChooseGameConfirm confirm = alice.Receive<ChooseGameConfirm>(Command.CHOSEN_GAME_CONFIRM);
                Assert.Null(confirm.Map);
                Assert.Empty(confirm.Gamers);
                server.WaitFor("Game not founded!");
            }
        }

        [Fact]
        public void FullGameStartsAndEveryUserGetsTheGameList()
        {
            using (ConsoleServer server = new ConsoleServer())
            using (TestClient alice = LoggedIn(server, "alice"))
            using (TestClient bob = LoggedIn(server, "bob"))
            {
                // Duel has two seats, so bob joining fills it and the game starts. The test then
                // expects both users to get a GAMELIST that no longer lists it.
                int id = CreateGame(alice, 0).Id;
                // This takes the GAMELIST bob got when the game was created; without it, the
                // Receive at the end would return that list, which still holds the game.
                bob.Receive<GamesList>(Command.GAMELIST);
                bob.Send(Command.CHOSEN_GAME, new Identifier() { Id = id });
                server.WaitFor("Game is started! ID = " + id);
                foreach (TestClient user in new[] { alice, bob })
                    Assert.Empty(user.Receive<GamesList>(Command.GAMELIST).Games);
            }
        }

        [Fact]
        public void GameEndsWhenItsLastPlayerDisconnects()
        {
            using (ConsoleServer server = new ConsoleServer())
            {
                // Alice is outside a using because disposing her in mid-test is the disconnect
                // being tested.
                TestClient alice = LoggedIn(server, "alice");
                int id = CreateGame(alice, 0).Id;
                alice.Dispose();
                server.WaitFor("Game is ended! ID = " + id);
                server.Type("status");
                server.WaitFor("Games running        : 0");
                // The disconnect also removes the user, so no users remain.
                Assert.Contains("Users on server      : 0", server.Output);
            }
        }

        [Fact]
        public void GameCreatedAfterAnEndedOneGetsAnIdOfItsOwn()
        {
            using (ConsoleServer server = new ConsoleServer())
            {
                TestClient alice = LoggedIn(server, "alice");
                TestClient bob = LoggedIn(server, "bob");
                TestClient carol = LoggedIn(server, "carol");
                // Both games are on Duel with one player each, so alice leaving ends only the
                // first. An id taken from the number of running games would repeat here: first 1,
                // second 2, and with one game left the third would get 2 again.
                int first = CreateGame(alice, 0).Id;
                int second = CreateGame(bob, 0).Id;
                alice.Dispose();
                server.WaitFor("Game is ended! ID = " + first);
                int third = CreateGame(carol, 0).Id;
                Assert.NotEqual(second, third);
            }
        }

        //Запускает слушатель и авторизует нового пользователя
        private static TestClient LoggedIn(ConsoleServer server, string login)
        {
            // The listener is started only on the first call; on later calls the console would
            // answer that it is already started.
            if (!server.Output.Contains("Connection Listener is started"))
                ConsoleTests.Start(server);
            TestClient client = new TestClient(server.Port);
            client.Login(login);
            return client;
        }

        //Создаёт игру на карте с номером mapIndex из MAPLIST и возвращает её из полученного GAMELIST
        //(ожидание MAPLIST пропускает пакеты GAMELIST, пришедшие раньше)
        private static GamesList.Game CreateGame(TestClient client, int mapIndex)
        {
            client.Send(Command.GET_MAPLIST, new Identifier());
            // The Map object taken from the list is sent back as the CREATE_GAME data.
            client.Send(Command.CREATE_GAME, client.Receive<MapsList>(Command.MAPLIST).Maps[mapIndex]);
            // The list holds every open game, so the one with the highest id is taken as the one
            // just created.
            return client.Receive<GamesList>(Command.GAMELIST).Games.MaxBy(game => game.Id);
        }
    }
}

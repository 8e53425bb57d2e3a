/*
 * Plays the game's jobs end to end against the callback server stub, which the static constructor
 * starts on a free loopback port and points graph.facebook.com URLs at. Each test builds the
 * example's scene, queues clicks and typed text, and calls Player.Frame until the drawn screen
 * lines or the server's in-memory state show the outcome. Scene, frame clock and server data are
 * static and shared, so tests run one at a time and a new scene waits for the last one's
 * coroutines to end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each job of ../shared/JOBS.md played in the example's scene against the callback server stand-in, read
// where a person would see it, or where the server keeps it.
public class JobTests
{
    static readonly string stubs = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/CallbackServer/");
    static readonly string url;

    static JobTests()
    {
        // Binding port 0 lets the system choose a free port; the probe is stopped so the listener
        // can take it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener listener = CallbackServer.Start(new[] { port.ToString(), stubs + "users.json" });
        new Thread(() => CallbackServer.Serve(listener)) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("WWW_REDIRECT", "https://graph.facebook.com/=http://127.0.0.1:" + port + "/");
        url = "http://127.0.0.1:" + port + "/game.unity3d";
    }

    // A new scene, once the routines of the last one have ended.
    static void Build(string query = "", bool editor = false)
    {
        // Coroutines of the last scene would otherwise keep running against the shared static
        // state while the new one starts.
        Play(() => Player.routines == 0);
        Example.BuildScene(url + query, editor);
    }

    static TestUPGraph Start(string query = "", bool editor = false)
    {
        Build(query, editor);
        Play(() => Shows("Score: "));

        return Example.game;
    }

    // Plays frames until the condition holds, for ten seconds at most.
    static void Play(Func<bool> until, int pause = 0)
    {
        // Always plays at least one frame; time is measured on the real clock, and the final
        // assert fails the test if the condition never held.
        Stopwatch clock = Stopwatch.StartNew();

        do
        {
            Player.Frame();
            Thread.Sleep(pause);
        } while (!until() && clock.Elapsed.TotalSeconds < 10);

        Assert.True(until());
    }

    static bool Shows(string text) => Player.screen.Any(line => line.Contains(text));

    static bool PickerShown() => Shows("Window") && !Shows("Loading...");

    /// <summary>
    /// A line such as Toggle (x, y, w, h) Amy Ash True gives Amy Ash True here, and Names cuts the
    /// last word to give Amy Ash.
    /// </summary>
    static IEnumerable<string> Toggles() => Player.screen.Where(line => line.StartsWith("Toggle")).Select(line => line.Substring(line.IndexOf(") ") + 2));

    static IEnumerable<string> Names() => Toggles().Select(toggle => toggle.Substring(0, toggle.LastIndexOf(' ')));

    [Fact]
    public void StartUpShowsTheUserAndAScoreThatIsNotAWholeNumberAsZero()
    {
        // Seeded before Start so the first score read gets 12.5; the checks below expect Score: 0
        // for it.
        CallbackServer.gameData["1001/score"] = "12.5";
        TestUPGraph game = Start();
        Play(() => game.userTex.loaded && game.debugString.Contains("'Sam Sample'"));

        Assert.True(game.graph.initialised);
        Assert.Equal("1001", game.graph.UserFBID);
        Assert.Equal("Pat Player", game.graph.User["name"]);
        foreach (string text in new[] { "Label (10, 0, 50, 50) texture https://graph.facebook.com/1001/picture", "Status:", "Post to wall", "Score: 0", "Get Points", "Flower True", "Cake False", "Star False", "Send Flower to your friends", "Send Flower to your friends who play" })
            Assert.True(Shows(text), text);
    }

    [Fact]
    public void PostToOwnWall()
    {
        Start();
        Player.typed = "Hello wall";
        Player.clicks.Add("Post to wall");
        // Holding the gate keeps the server from answering, so the in-progress label stays on
        // screen until it is seen; the next Play then waits for the answer.
        lock (CallbackServer.gate)
            Play(() => Shows("Posting update..."));
        Play(() => Shows("Update posted"));

        Assert.Contains(CallbackServer.posts, p => p["wall"] == "1001" && p["message"] == "Hello wall" && p["name"] == "Unity Rocks" && p["link"] == "http://www.sample-games.example/" && p["caption"].StartsWith("I've posted"));
        Player.clicks.Add("Post Another");
        Play(() => Shows("Status:"));
    }

    [Fact]
    public void GetPointsSavesTheScoreForTheNextStart()
    {
        // Starting at 20, one Get Points is expected to give 30 on screen and in the server's
        // store, and a fresh scene reads 30 back since the store outlives scenes.
        CallbackServer.gameData["1001/score"] = "20";
        Start();
        Player.clicks.Add("Get Points");
        lock (CallbackServer.gate)
            Play(() => Shows("Saving"));
        Play(() => Shows("Get Points"));

        Assert.True(Shows("Score: 30"));
        Assert.Equal("30", CallbackServer.gameData["1001/score"]);
        Start();
        Assert.True(Shows("Score: 30"));
    }

    [Fact]
    public void SendGiftToAtMostFiveFriendsSortedByName()
    {
        // Gifts from earlier tests stay in the static dictionary; counting them first lets
        // Skip(before) take only this test's gifts.
        int before = CallbackServer.gifts.Count;
        Start();
        // Each label is removed by the control that draws it, so the Star toggle and the send
        // button each take their own click.
        Player.clicks.AddRange(new[] { "Star", "Send Star to your friends" });
        Play(PickerShown);

        Assert.True(Shows("Window (275, 10, 250, 500) Choose up to five friends"));
        Assert.Equal(new[] { "Amy Ash", "Bea Bell", "Dan Dunn", "Kit Kerr", "Liv Lowe", "Max Moss", "Zoe Zed" }, Names());
        // All seven names are clicked; Play waits until every click is used, one more frame draws
        // the result, and only five toggles are expected on.
        Player.clicks.AddRange(Names());
        Play(() => Player.clicks.Count == 0);
        Player.Frame();
        Assert.Equal(5, Toggles().Count(toggle => toggle.EndsWith(" True")));

        Player.clicks.Add("Send Gift");
        lock (CallbackServer.gate)
            Play(() => Shows("Sending..."));
        Play(() => Shows("Gift type:"));
        Dictionary<string, string>[] sent = CallbackServer.gifts.Values.Skip(before).ToArray();
        Assert.Equal(new[] { "1005", "1006", "1007", "1008", "1009" }, sent.Select(g => g["to"]).OrderBy(id => id));
        Assert.All(sent, g => Assert.Equal("Star|A fantastic thing for your collection|http://www.sample-games.example/star.png", g["type"] + "|" + g["name"] + "|" + g["picture"]));
    }

    [Fact]
    public void PickerOfFriendsWhoPlayAndItsCancelSendsNothing()
    {
        int before = CallbackServer.gifts.Count;
        Start();
        Player.clicks.Add("Send Flower to your friends who play");
        Play(PickerShown);

        Assert.Equal(new[] { "Amy Ash", "Kit Kerr", "Zoe Zed" }, Names());
        // Amy Ash is ticked and then Cancel pressed; the gift count must not change.
        Player.clicks.AddRange(new[] { "Amy Ash", "Cancel" });
        Play(() => Shows("Gift type:"));
        Assert.Equal(before, CallbackServer.gifts.Count);
    }

    [Fact]
    public void GiftInfoWithoutAPictureSendsNone()
    {
        Build();
        Hashtable cake = ((UPGiftList)Example.game.graph.GetComponent(typeof(UPGiftList))).gifts[1].ToHashtable();

        Assert.Equal("Cake", cake["giftType"]);
        Assert.False(cake.ContainsKey("picture"));
    }

    [Fact]
    public void ClaimGiftFromTheURLOnlyOnce()
    {
        // A gift seeded unclaimed: the first start with its code is expected to bring a
        // Cake(Clone) into the scene, and the server marks it claimed.
        CallbackServer.gifts["claimtest"] = new Dictionary<string, string> { ["type"] = "Cake", ["name"] = "A cake", ["caption"] = "For you", ["from"] = "1003", ["claimed"] = "0" };
        Start("?giftCode=claimtest");
        Play(() => Player.objects.Any(o => o.name == "Cake(Clone)"));
        Assert.Contains("'A cake'", Example.game.debugString);

        // Build clears Player.objects, so any clone seen now would be new; a claimed gift must not
        // make one.
        Start("?giftCode=claimtest");
        Play(() => Example.game.debugString.Contains("claimed =>   '1'"));
        Assert.DoesNotContain(Player.objects, o => o.name.EndsWith("(Clone)"));
    }

    [Fact]
    public void EditorPickerListsSampleFriendsAndNoFriendsSaysSo()
    {
        Start(editor: true);
        Player.clicks.Add("Send Flower to your friends");
        Play(PickerShown);
        Assert.Equal(Enumerable.Range(0, 10).Select(i => "bob" + i), Names());

        Start();
        UPFriendSelector selector = (UPFriendSelector)Example.game.graph.GetComponent(typeof(UPFriendSelector));
        // Player.Frame calls OnGUI only on enabled behaviours, so the selector is enabled to be
        // drawn while its listing routine is started by hand.
        selector.enabled = true;
        selector.StartCoroutine(selector.ListFriends(Example.game, "SendGift", false, "nobody"));
        Play(() => Shows("No friends..."));
    }

    [Fact]
    public void PostToSeveralWalls()
    {
        UPGraph graph = Start().graph;
        UPGraphCall call = graph.PostToWall(new Boo.Lang.Hash { { "message", "Hello all" } }, new UnityScript.Lang.Array { "1003", "1005" });
        Play(() => call.completed);

        Assert.Equal(new[] { "1003", "1005" }, CallbackServer.posts.Where(p => p["message"] == "Hello all").Select(p => p["wall"]));
    }

    [Fact]
    public void FriendsAllOrKeptToTheIdsGiven()
    {
        UPGraph graph = Start().graph;
        UPGraphCall all = graph.GetFriends();
        UPGraphCall some = graph.GetFriends(false, "1003,1005");
        Play(() => all.completed && some.completed);

        Assert.Equal(7, ((UnityScript.Lang.Array)all.response["data"]).length);
        Assert.Equal(new[] { "1003", "1005" }, ((UnityScript.Lang.Array)some.response["data"]).Cast<Hashtable>().Select(f => (string)f["id"]));
    }

    [Fact]
    public void PicturesLoadAndLoadsPastTheBoundWaitTheirTurn()
    {
        UPGraph graph = Start().graph;
        float started = Time.time;
        // Eight loads: one of 1002's picture and seven of 1001's; the last two are expected to
        // wait and finish no earlier than half a second of game time after they were asked for.
        TextureLoader[] loads = new[] { graph.LoadTexture("https://graph.facebook.com/1002/picture") }.Concat(Enumerable.Range(0, 7).Select(i => graph.LoadProfilePicture("1001"))).ToArray();
        float[] loadedAt = new float[loads.Length];
        Play(() =>
        {
            for (int i = 0; i < loads.Length; i++)
                if (loads[i].loaded && loadedAt[i] == 0)
                    loadedAt[i] = Time.time;

            return loads.All(l => l.loaded);
        }, 5);

        Assert.True(loadedAt[6] >= started + 0.5f && loadedAt[7] >= started + 0.5f);
        Assert.Equal("https://graph.facebook.com/1002/picture", loads[0].texture.name);
        // The stub's texture keeps the downloaded bytes, so they can be compared with the file the
        // server sent.
        Assert.Equal(File.ReadAllBytes(stubs + "picture.png"), loads[0].texture.bytes);
    }

    [Fact]
    public void URLParametersComeFromThePlayersURL()
    {
        Build("?giftCode=none&lang=en");

        Assert.Equal("en", Example.game.graph.GetURLParameter("lang"));
        Assert.Null(Example.game.graph.GetURLParameter("level"));
    }

    [Fact]
    public void CameraFollowsInXAndYAndKeepsZ()
    {
        Build();
        Transform camera = Player.objects.Single(o => o.name == "Camera").transform;
        // Moved once before any frame; each of ten frames must bring the camera closer in x and y
        // while z stays at -10.
        Example.followed.transform.position = new Vector3(10, -5, 0);

        for (int frame = 0; frame < 10; frame++)
        {
            Vector3 before = camera.position;
            Player.Frame();
            Assert.True(Math.Abs(10 - camera.position.x) < Math.Abs(10 - before.x) && Math.Abs(camera.position.y + 5) < Math.Abs(before.y + 5));
            Assert.Equal(-10, camera.position.z);
        }
    }

    [Fact]
    public void SignedCallsAreAnsweredAndAForgedHashIsRefused()
    {
        CallbackServer.gameData["1001/level"] = "3";
        UPGraph graph = Start().graph;
        UPGraphCall call = graph.RawGraphCall("getgamedata", new Boo.Lang.Hash { { "key", "level" } });
        // The server accepts only hashes made with its own user or an empty id, so a call made
        // after this change is expected to be refused.
        graph.UserFBID = "1003";
        UPGraphCall forged = graph.RawGraphCall("me");
        Play(() => call.completed && forged.completed);

        Assert.Equal("3", call.response["level"]);
        Assert.NotNull(forged.response["error"]);
    }
}

// The host of the game's scene, doing the engine's part on its stand-in: it builds the scene, plays about
// 60 frames a second and takes one typed command a frame: click LABEL, type TEXT, move X Y, show, quit.
// Usage: Example PLAYER_URL [--editor]
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

public class Example
{
    public static TestUPGraph game;
    public static GameObject followed;

    public static void BuildScene(string url, bool editor)
    {
        // Each new GameObject adds itself to Player.objects, so clearing first drops the last
        // scene's objects and Player.Frame stops running their scripts.
        Player.objects.Clear();
        Application.srcValue = url;
        Application.isEditor = editor;

        GameObject graph = new GameObject("Graph");
        UPGraph upGraph = graph.AddComponent<UPGraph>();
        graph.AddComponent<UPFriendSelector>();
        graph.AddComponent<UPGiftList>().gifts = new[] { Gift("Flower", null), Gift("Cake", null), Gift("Star", "http://www.sample-games.example/star.png") };

        game = new GameObject("Game").AddComponent<TestUPGraph>();
        game.graph = upGraph;

        followed = new GameObject("Player");
        GameObject camera = new GameObject("Camera");
        camera.transform.position = new Vector3(0, 0, -10);
        camera.AddComponent<SmoothFollow2D>().target = followed.transform;
    }

    private static UPGiftInfo Gift(string name, string picture)
    {
        UPGiftInfo gift = new GameObject(name).AddComponent<UPGiftInfo>();

        // Only a given picture is set; with null the component keeps its own value, as for Flower
        // and Cake.
        if (picture != null)
            gift.picture = picture;

        return gift;
    }

    public static void Main(string[] args)
    {
        // The flag counts only after the URL: at index 0 it would be taken as the URL itself.
        BuildScene(args[0], Array.IndexOf(args, "--editor") > 0);
        BlockingCollection<string> commands = new BlockingCollection<string>();

        // Console.ReadLine blocks, so input is read on a background thread and passed over the
        // thread-safe queue while frames keep running.
        new Thread(() =>
        {
            string line;

            while ((line = Console.ReadLine()) != null)
                commands.Add(line);

            // End of input becomes quit, so the main loop ends.
            commands.Add("quit");
        }) { IsBackground = true }.Start();

        while (true)
        {
            // TryTake does not wait, so a frame takes at most one command and plays on without
            // one.
            if (commands.TryTake(out string command))
            {
                // A count of 2 keeps the rest whole: move 3 4 gives rest 3 4 and a position of (3,
                // 4, 0); an unknown word is ignored.
                string[] words = command.Split(' ', 2);
                string rest = words.Length > 1 ? words[1] : string.Empty;

                if (words[0] == "quit")
                    return;
                else if (words[0] == "click")
                    Player.clicks.Add(rest);
                else if (words[0] == "type")
                    Player.typed = rest;
                else if (words[0] == "move")
                    followed.transform.position = new Vector3(float.Parse(rest.Split(' ')[0]), float.Parse(rest.Split(' ')[1]), 0);
                else if (words[0] == "show")
                    Show();
            }

            Player.Frame();
            // Sleeping 16 ms besides the frame's own work gives roughly 60 frames a second.
            Thread.Sleep(16);
        }
    }

    private static void Show()
    {
        Console.WriteLine("screen:");

        foreach (string line in Player.screen)
            Console.WriteLine("  " + line);

        Console.WriteLine("objects:");

        foreach (GameObject o in Player.objects)
            Console.WriteLine("  " + o.name + " " + o.transform.position);

        Console.WriteLine("debugString: " + game.debugString);
    }
}

// A stand-in for the game's graph callback server (callback.php) and the social graph behind it, not that
// server: it answers UPGraphCall's signed calls for the users of a file, keeps what it is given in memory,
// and serves a blank placeholder picture (picture.png beside the users file) for each user.
// Usage: CallbackServer PORT USERS.json [SALT]   (it listens on 127.0.0.1 only)
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

public class CallbackServer
{
    record User(string Id, string Username, string Name, bool Plays, string[] Friends);

    record UsersFile(string Me, User[] Users);

    static Dictionary<string, User> users;
    static string me;
    static string salt;
    static string picture;
    public static readonly Dictionary<string, string> gameData = new Dictionary<string, string>();
    public static readonly Dictionary<string, Dictionary<string, string>> gifts = new Dictionary<string, Dictionary<string, string>>();
    public static readonly List<Dictionary<string, string>> posts = new List<Dictionary<string, string>>();
    // Held while a call is answered: who holds it holds the answers back and may read the state above.
    public static readonly object gate = new object();

    public static void Main(string[] args) => Serve(Start(args));

    public static HttpListener Start(string[] args)
    {
        UsersFile file = JsonSerializer.Deserialize<UsersFile>(File.ReadAllText(args[1]), JsonSerializerOptions.Web);
        me = file.Me;
        users = file.Users.ToDictionary(u => u.Id);
        salt = args.Length > 2 ? args[2] : "YOUR_HASH_SALT_PHRASE";
        picture = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1])), "picture.png");
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("callback server on http://127.0.0.1:" + args[0] + "/");

        return listener;
    }

    public static void Serve(HttpListener listener)
    {
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string[] path = context.Request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            byte[] body = new byte[0];

            if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/callback.php")
            {
                NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
                context.Response.ContentType = "application/json";

                lock (gate)
                    body = JsonSerializer.SerializeToUtf8Bytes(Answer(form));
            }
            else if (path.Length == 2 && path[1] == "picture" && users.ContainsKey(path[0]))
            {
                context.Response.ContentType = "image/png";
                body = File.ReadAllBytes(picture);
            }
            else
                context.Response.StatusCode = 404;

            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
    }

    static object Answer(NameValueCollection form)
    {
        string command = form["command"] ?? string.Empty;

        if (form["hash"] != Hash(command + "-" + me + "-" + salt) && form["hash"] != Hash(command + "--" + salt))
            return new { error = "the hash does not match" };

        string[] idList = Ids(form["up_idList"]);

        switch (command)
        {
            case "me":
                return Info(users[me]);
            case "me/friends":
                string[] only = Ids(form["up_restrictIDs"]);
                bool appUsers = string.Equals(form["up_onlyAppUsers"], "true", StringComparison.OrdinalIgnoreCase);

                return new { data = users[me].Friends.Select(id => users[id]).Where(u => (u.Plays || !appUsers) && (only.Length == 0 || only.Contains(u.Id))).Select(u => new { id = u.Id, name = u.Name }) };
            case "setgamedata":
                gameData[me + "/" + form["up_key"]] = form["up_value"];

                return new Dictionary<string, string> { [form["up_key"]] = form["up_value"] };
            case "getgamedata":
                Dictionary<string, string> saved = new Dictionary<string, string>();

                if (gameData.TryGetValue(me + "/" + form["up_key"], out string value))
                    saved[form["up_key"]] = value;

                return saved;
            case "sendgift":
                return new { codes = idList.Select(to => Gift(form, to)).ToArray() };
            case "getgift":
                if (!gifts.TryGetValue(form["up_code"] ?? string.Empty, out Dictionary<string, string> gift))
                    return new Dictionary<string, string>();

                Dictionary<string, string> answer = new[] { "type", "name", "caption", "from", "claimed" }.ToDictionary(k => k, k => gift[k]);
                gift["claimed"] = "1";

                return answer;
            case "multiwallpost":
                return new { ids = idList.Select(id => Post(id, form)).ToArray() };
        }

        if (command.EndsWith("/feed") && form["upfb_method"] == "post")
            return new { id = Post(command.Substring(0, command.Length - "/feed".Length), form) };

        User user = users.Values.FirstOrDefault(u => u.Id == command || u.Username == command);

        return user != null ? Info(user) : new { error = "no such command or user: " + command };
    }

    static object Info(User user) => new { id = user.Id, name = user.Name, picture = "https://graph.facebook.com/" + user.Id + "/picture" };

    static string[] Ids(string list) => (list ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);

    static string Hash(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    static string Gift(NameValueCollection form, string to)
    {
        string code = Guid.NewGuid().ToString("N").Substring(0, 10);
        gifts[code] = new Dictionary<string, string>
        {
            ["type"] = form["up_giftType"], ["name"] = form["up_name"], ["caption"] = form["up_caption"],
            ["picture"] = form["up_picture"], ["from"] = me, ["to"] = to, ["claimed"] = "0",
        };
        Console.WriteLine("gift " + code + " for " + to);

        return code;
    }

    static string Post(string wall, NameValueCollection form)
    {
        string id = wall + "_" + posts.Count;
        posts.Add(new Dictionary<string, string>
        {
            ["id"] = id, ["wall"] = wall, ["link"] = form["up_link"], ["name"] = form["up_name"],
            ["caption"] = form["up_caption"], ["message"] = form["up_message"],
        });
        Console.WriteLine("post " + id + " on the wall of " + wall + ": " + form["up_message"]);

        return id;
    }
}

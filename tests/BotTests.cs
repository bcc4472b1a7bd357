/*
 * Drives the whole bot through its service entry points against a loopback IRC listener and an
 * HttpListener serving the working directory. Both are set up once by the Started fixture, which
 * every BotTests case shares. The fixture writes edited settings, seeds a torrent whose data is
 * already complete, starts the service, accepts its IRC connection and sends the channel's name
 * list. Tests then speak as channel users through Say and wait for the bot's replies with
 * HearUntil, which records each line read. They also check the static state of BotTorrent and the
 * files the service writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using MonoTorrent;
using MonoTorrent.Client;
using MonoTorrent.Common;
using TorrentService.Torrents;
using Xunit;

//the service as mono-service runs it
public class Service : tor.Service1
{
    public void Start() { OnStart(null); }
    public void Halt() { OnStop(); }
}

//name: Started
//desc: starts the service once, on the shipped settings pointed at an IRC and a web server of the test's own
public class Started : IDisposable
{
    /// <summary>
    /// Static so that the static Url and MakeTorrent helpers can build links without a fixture
    /// reference; it is set once the web port is chosen.
    /// </summary>
    public static string WebRoot;
    /// <summary>
    /// Holds every line HearUntil has read in any test, so assertions on it also see earlier tests'
    /// traffic.
    /// </summary>
    public readonly List<string> Heard = new List<string>();
    private readonly TcpClient irc;
    private readonly StreamReader reader;

    public Started()
    {
        // Clears what an earlier run left behind, so the service starts with only the seeded
        // torrent and no RSS history.
        foreach (string dir in new[] { "torrents", "downloads", "old", "web" })
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        File.Delete("rsshistory.dat");
        File.Delete("feed.xml");
        Directory.CreateDirectory("web");
        Directory.CreateDirectory("downloads");
        Directory.CreateDirectory("torrents");
        // The data file matches the torrent's single piece hash, so hashing passes that piece and
        // reports 100 percent.
        MakeTorrent("torrents/resumed.torrent", "resumed.txt", "resumed data");
        File.WriteAllText("downloads/resumed.txt", "resumed data");

        // Port 0 lets the system pick a free port; this listener stays open until the service
        // connects.
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        // This second listener only borrows a free port number and is stopped, so that
        // HttpListener can bind the same port for WebRoot.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        WebRoot = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        HttpListener web = new HttpListener();
        web.Prefixes.Add(WebRoot);
        web.Start();
        // A background thread, so the endless Serve loop does not keep the test process alive.
        new Thread(() => Serve(web)) { IsBackground = true }.Start();
        // Points the bot at the fixture's IRC port and feed URL, keeps only feed titles that start
        // with Show, and sets MaxDownloads to 3.
        WriteSettings("//Port", ((IPEndPoint)server.LocalEndpoint).Port.ToString(), "//link", Url("feed.xml"), "//filter", "^Show", "//MaxDownloads", "3");
        new Service().Start();
        // Blocks until the started service connects; the listener is then stopped, since only this
        // one connection is expected.
        irc = server.AcceptTcpClient();
        server.Stop();
        // With a ten-second timeout, a read for text that never comes fails with an IOException
        // instead of hanging.
        irc.GetStream().ReadTimeout = 10000;
        reader = new StreamReader(irc.GetStream());
        // Reads past the login lines, which stay in Heard for the NICK assertion, up to the bot's
        // join.
        HearUntil("JOIN #torrents");
        // Parsed by the client as args torbot, =, #torrents and "@tester guest torbot", so tester
        // is listed as an operator of #torrents and guest is not.
        Send(":irc.local 353 torbot = #torrents :@tester guest torbot");
    }

    //answers each request with the file under the working directory, or 404
    private static void Serve(HttpListener web)
    {
        while (true)
        {
            HttpListenerContext context = web.GetContext();
            // Strips the leading slash, so /web/x.torrent maps to web/x.torrent under the working
            // directory.
            string path = context.Request.Url.AbsolutePath.Substring(1);
            if (File.Exists(path))
            {
                byte[] data = File.ReadAllBytes(path);
                context.Response.OutputStream.Write(data, 0, data.Length);
            }
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    //writes the shipped settings, changed at the given paths, where the service reads them
    public static void WriteSettings(params string[] pathsAndValues)
    {
        // Loads the shipped torrentconfig.xml each time, so every call starts from the shipped
        // values and earlier edits are not carried over.
        XmlDocument doc = new XmlDocument();
        doc.Load("torrentconfig.xml");
        for (int i = 0; i < pathsAndValues.Length; i += 2)
            doc.SelectSingleNode(pathsAndValues[i]).InnerText = pathsAndValues[i + 1];
        doc.Save("C:\\Windows\\torrentconfig.xml");
    }

    //writes a one-piece .torrent for a file of the given name and data; returns its URL
    public static string MakeTorrent(string path, string name, string data)
    {
        // Latin-1 maps each byte from 0 to 255 to one char, so the raw SHA-1 bytes survive the
        // trip through a string into the file.
        Encoding latin = Encoding.GetEncoding(28591);
        string hash = latin.GetString(SHA1.Create().ComputeHash(latin.GetBytes(data)));
        // Lengths are char counts, which equal byte counts for Latin-1 text. With a piece length
        // of 16384, the data is one piece: "fetched" gives length i7e and a single 20-byte hash.
        File.WriteAllBytes(path, latin.GetBytes("d4:infod6:lengthi" + data.Length + "e4:name" + name.Length + ":" + name
            + "12:piece lengthi16384e6:pieces20:" + hash + "ee"));
        return Url(path);
    }

    public static string Url(string path)
    {
        return WebRoot + path;
    }

    //tester is an operator of #torrents, guest is not
    public void Say(string text, string nick = "tester")
    {
        // Builds a channel PRIVMSG as the server would relay it; the client takes the nick from
        // the prefix before the '!'.
        Send(":" + nick + "!t@localhost PRIVMSG #torrents :" + text);
    }

    private void Send(string text)
    {
        byte[] line = Encoding.UTF8.GetBytes(text + "\r\n");
        irc.GetStream().Write(line, 0, line.Length);
    }

    //reads what the bot sends up to the first line that holds the text
    public string HearUntil(string text)
    {
        string line;
        do
        {
            // If the bot closes the connection, ReadLine gives null and the Contains check throws,
            // failing the test.
            line = reader.ReadLine();
            Heard.Add(line);
        } while (!line.Contains(text));
        return line;
    }

    public void Dispose()
    {
        // Closing the socket makes the client's Listen loop reach the end of the stream and close
        // its side.
        irc.Close();
    }
}

/// <summary>
/// IClassFixture makes xUnit build one Started for the class and pass it to each test. All tests
/// therefore share one running service, one IRC connection and the same static state, in an order
/// the tests do not set.
/// </summary>
public class BotTests : IClassFixture<Started>
{
    private readonly Started bot;

    public BotTests(Started bot)
    {
        this.bot = bot;
    }

    [Fact]
    public void StartLogsInAndResumesTheKeptTorrents()
    {
        Assert.Contains("NICK torbot", bot.Heard);
        // At startup resumed.torrent is the only torrent in the folder, so it is listed first.
        Assert.Equal("resumed.txt", BotTorrent.torrents[0].Torrent.Name);
        Assert.Equal(100, BotTorrent.torrents[0].Progress);
    }

    [Fact]
    public void StartWithoutResumeEmptiesTheDownloads()
    {
        // The second start runs in its own AppDomain, so the static BotTorrent state it creates is
        // separate from the fixture's and is discarded on Unload.
        AppDomain domain = AppDomain.CreateDomain("without resume", null, AppDomain.CurrentDomain.SetupInformation);
        domain.DoCallBack(StartWithoutResume);
        AppDomain.Unload(domain);
        // old held leftover.txt before the start, so an empty folder shows that a start without
        // resume clears the downloads path.
        Assert.Empty(Directory.GetFileSystemEntries("old"));
    }

    private static void StartWithoutResume()
    {
        Directory.CreateDirectory("old");
        File.WriteAllText("old/leftover.txt", "");
        // downloadsPath points at old so that this start clears that folder rather than the
        // fixture's downloads; IRC, feed and email are disabled in these settings.
        Started.WriteSettings("//downloadsPath", "old", "//ResumeOnAppStart", "false", "//irc/@enabled", "false", "//feed/@enabled", "false", "//Email/@enabled", "false");
        new Service().Start();
    }

    [Fact]
    public void StopStopsEveryTorrent()
    {
        // A new Service instance acts on the static BotTorrent.torrents shared with the fixture's
        // service, so the check covers every torrent started so far.
        new Service().Halt();
        Assert.NotEmpty(BotTorrent.torrents);
        Assert.All(BotTorrent.torrents, torrent => Assert.Equal(TorrentState.Stopped, torrent.State));
    }

    [Fact]
    public void RssQueueStartsNewMatchingItemsUpToMaxDownloads()
    {
        // Show.0 links to a file the web server answers with 404, Other.3 fails the ^Show filter,
        // and Show.2 is already in the history file.
        string items = "<item><title>Show.0</title><link>" + Started.Url("web/gone.torrent") + "</link></item>";
        foreach (string title in new[] { "Show.1", "Show.2", "Other.3", "Show.4", "Show.5" })
            items += "<item><title>" + title + "</title><link>" + Started.MakeTorrent("web/" + title + ".torrent", title + ".bin", title) + "</link></item>";
        File.WriteAllText("feed.xml", "<rss><channel>" + items + "</channel></rss>");
        File.WriteAllText("rsshistory.dat", "Show.2" + Environment.NewLine);

        BotTorrent.rssFeedManager.DownloadFeeds();
        BotTorrent.rssFeedManager.StartQueue();

        bot.HearUntil("RSS: Started torrent Show.1");
        bot.HearUntil("RSS: Started torrent Show.4");
        Assert.DoesNotContain(bot.Heard, line => line.Contains("Show.0"));
        // The earlier history entry stays first and each started item is appended in feed order;
        // Show.5 matches the filter but is neither recorded nor started.
        Assert.Equal(new[] { "Show.2", "Show.1", "Show.4" }, File.ReadAllLines("rsshistory.dat"));
        Assert.True(File.Exists("torrents/Show.4.torrent"));
        Assert.Contains(BotTorrent.torrents, torrent => torrent.Torrent.Name == "Show.4.bin");
        Assert.DoesNotContain(BotTorrent.torrents, torrent => torrent.Torrent.Name == "Show.5.bin");
    }

    [Fact]
    public void DownloadTorrentSavesAndStartsTheTorrent()
    {
        bot.Say("!downloadtorrent");
        // With no argument the bot answers with its syntax line.
        bot.HearUntil("Syntax: !downloadtorrent <URL>");

        string url = Started.MakeTorrent("web/fetched.torrent", "fetched.bin", "fetched");
        // A file: URI to an existing torrent is refused, and nothing is copied into torrents.
        bot.Say("!downloadtorrent " + new Uri(Path.GetFullPath("web/fetched.torrent")).AbsoluteUri);
        bot.HearUntil("Could not start the torrent: only http and https links are taken");
        Assert.False(File.Exists("torrents/fetched.torrent"));

        bot.Say("!downloadtorrent " + url);
        // No fetched.bin exists under downloads, so its single piece fails and the torrent goes
        // from Hashing to Downloading; the bot says that change in the channel.
        bot.HearUntil("OldState: Hashing NewState: Downloading");
        Assert.True(File.Exists("torrents/fetched.torrent"));
        Assert.Contains(BotTorrent.torrents, torrent => torrent.Torrent.Name == "fetched.bin");
    }

    [Fact]
    public void StatusListsEveryTorrentThenTheTotals()
    {
        bot.Say("!status");
        Assert.Equal("PRIVMSG #torrents :\u00021\u0002) \u0002Name\u0002[resumed.txt] \u0002Progress\u0002[100] \u0002DL\u0002[0K/s]", bot.HearUntil("Name\u0002["));
        int listed = 1;
        string line;
        // Counts the PRIVMSG lines up to the totals line; one line per torrent means the count
        // equals the torrent list's size.
        while (!(line = bot.HearUntil("PRIVMSG")).Contains("Total DL speed"))
            listed++;
        Assert.Equal(BotTorrent.torrents.Count, listed);
        Assert.Equal("PRIVMSG #torrents :Total DL speed: 0. Total Upload Speed: 0Conn: 0", line);
    }

    [Fact]
    public void JoinAndPartReachTheServer()
    {
        bot.Say("!join");
        // guest is not an operator, so its !die and !join #guest must not act: the bot still
        // answers tester's next join, and no line naming #guest is heard.
        bot.Say("!die", "guest");
        bot.Say("!join #guest", "guest");
        bot.Say("!join #x");
        bot.HearUntil("JOIN #x");
        Assert.DoesNotContain(bot.Heard, line => line.Contains("#guest"));
        bot.Say("!part #x");
        bot.HearUntil("PART #x");
    }

    [Fact]
    public void TorrentEventsAreLoggedAndSaid()
    {
        // The hash is of "no data on disk", but there is no events.txt under downloads, so the
        // only piece fails.
        Started.MakeTorrent("torrents/events.torrent", "events.txt", "no data on disk");
        TorrentClient.StartTorrent(Path.GetFullPath("torrents/events.torrent"));

        bot.HearUntil("OldState: Hashing NewState: Downloading");
        StringWriter log = new StringWriter();
        BotTorrent.listener.ExportTo(log);
        // The shared listener holds the failed hash together with the torrent's file name.
        Assert.Contains("Hash Failed: events.txt 0/1", log.ToString());
    }

    [Fact]
    public void Top10ListenerKeepsTheLastLinesInOrder()
    {
        // With capacity 2, after three writes "one" is dropped, and "two" then "three" are
        // exported oldest first, each ended by the writer's NewLine.
        Top10Listener listener = new Top10Listener(2);
        listener.WriteLine("one");
        listener.WriteLine("two");
        listener.WriteLine("three");
        StringWriter output = new StringWriter();
        listener.ExportTo(output);
        Assert.Equal("two" + output.NewLine + "three" + output.NewLine, output.ToString());
    }
}

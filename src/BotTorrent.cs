using System;
using System.Collections.Generic;
using MonoTorrent.Common;
using MonoTorrent.Client;
using MonoTorrent;
using System.Threading;
using Meebey.SmartIrc4net;
using System.ServiceProcess;
using System.IO;

public class BotTorrent
{
    //global classes
    public static tor.Settings settings = new tor.Settings();
    /// <summary>
    /// Built from settings, so settings must stay declared above it: static fields are initialized
    /// in textual order.
    /// </summary>
    public static EngineSettings engineSettings = new EngineSettings(settings.downloadsPath,
        settings.listenPort, settings.MaxConnections, settings.MaxHalfOpenConnections, settings.MaxDownloadSpeed,
        settings.MaxUploadSpeed, EncryptionType.RC4Full, settings.AllowLegacyConnections);
    public static ClientEngine engine;
    /// <summary>
    /// One TorrentSettings object shared by every TorrentManager that TorrentClient creates.
    /// </summary>
    public static TorrentSettings torrentDefaults = new TorrentSettings(4, 150, 5, 10);
    public static List<TorrentManager> torrents;
    public static Top10Listener listener;
    public static List<PeerId> peers; //used for IRC bot
    /// <summary>
    /// Its constructor reads BotTorrent.settings, so it must stay declared after settings.
    /// </summary>
    public static tor.RssFeedManager rssFeedManager = new tor.RssFeedManager();
    public static tor.IrcBot bot = new tor.IrcBot();

    //name: InitTorrentEngine
    //desc: initializes the torrent engine. can only be called once
    public static void InitTorrentEngine()
    {
        //initialize global vars
        torrents = new List<TorrentManager>();
        // Created before the engine so the peer handlers added below always find a list to lock.
        peers = new List<PeerId>();

        //startup engine settings
        engineSettings.AllowLegacyConnections = settings.AllowLegacyConnections;
        engineSettings.GlobalMaxConnections = settings.MaxConnections;
        engineSettings.GlobalMaxDownloadSpeed = settings.MaxDownloadSpeed;
        engineSettings.GlobalMaxHalfOpenConnections = settings.MaxHalfOpenConnections;
        engineSettings.GlobalMaxUploadSpeed = settings.MaxUploadSpeed;
        engineSettings.MinEncryptionLevel = EncryptionType.RC4Full;

        // Must exist before any torrent starts, since the torrent and tracker handlers write to
        // it. It keeps only the last 25 lines.
        listener = new Top10Listener(25);

        //start engine
        engine = new ClientEngine(engineSettings);
        //the engine's peer handlers, added once for all the torrents
        engine.ConnectionManager.PeerMessageTransferred += new EventHandler<PeerMessageEventArgs>(TorrentService.Torrents.TorrentClient.ConnectionManager_PeerMessageTransferred);
        engine.ConnectionManager.PeerConnected += new EventHandler<PeerConnectionEventArgs>(TorrentService.Torrents.TorrentClient.ConnectionManager_PeerConnected);
        engine.ConnectionManager.PeerDisconnected += new EventHandler<PeerConnectionEventArgs>(TorrentService.Torrents.TorrentClient.ConnectionManager_PeerDisconnected);
        GC.KeepAlive(engine);
    }

    //name: Begin
    //desc: starts the torrent bot client
    public static void Begin()
    {
        // The bot runs on its own thread because Listen blocks until the connection ends.
        if (bot.botSettings.ircBotEnabled)
        {
            Thread myThread = new Thread(new ThreadStart(tor.IrcBot.InitIrcBot));
            myThread.IsBackground = true; //the service ends on stop while the bot still listens
            myThread.Start();
        }

        // Must run before the torrents are loaded and the RSS queue starts, as both register with
        // engine and add to torrents.
        InitTorrentEngine();

        //resume old torrents      
        if (settings.ResumeOnAppStart)
        {
            LoadOldTorrents();
        }
        else
        {
            DeleteOldTorrents();
        }

        // Fills RssItemList, which StartQueue reads, so the two calls must stay in this order.
        rssFeedManager.DownloadFeeds();
        rssFeedManager.StartQueue();
    }

    private static void DeleteOldTorrents()
    {
        // Errors from deleting or re-creating the folder are swallowed, so the folder can still be
        // missing after this returns.
        if (Directory.Exists(settings.downloadsPath))
        {
            try
            {
                Directory.Delete(settings.downloadsPath, true);
            }
            catch (Exception e) { }
            try
            {
                Directory.CreateDirectory(settings.downloadsPath);
            }
            catch (Exception e) { }
        }
    }

    private static void LoadOldTorrents()
    {
        // Created on first run so GetFiles has a folder to list.
        if (!Directory.Exists(settings.torrentsPath))
        {
            Directory.CreateDirectory(settings.torrentsPath);
        }
        string[] torrentsInDir = Directory.GetFiles(settings.torrentsPath);
        for (int i = 0; i < torrentsInDir.Length; i++)
        {
            // EndsWith is case-sensitive here, so a file ending in upper-case ".TORRENT" is not
            // loaded.
            if (torrentsInDir[i].EndsWith(".torrent"))
            {
                TorrentService.Torrents.TorrentClient.StartTorrent(Path.GetFullPath(torrentsInDir[i]));
            }
        }
    }

    public static void Exit()
    {
        Console.WriteLine("Exiting...");
        // Ends the whole process from whichever thread calls it, the IRC thread included.
        Environment.Exit(0);
    }
}

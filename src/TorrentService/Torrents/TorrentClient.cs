using System;
using System.Collections.Generic;
using System.Linq;
using MonoTorrent.Common;
using MonoTorrent.Client;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using MonoTorrent;
using MonoTorrent.Client.PeerMessages;
using Meebey.SmartIrc4net;

namespace TorrentService.Torrents
{ 
    /// <summary>
    /// All handlers are static and shared by every torrent and by the engine's connection manager.
    /// </summary>
    public class TorrentClient
    {    
        static DateTime last = DateTime.Now;
        static int messageCount = 0;

        //loads torrent from an rss feed link
        public static void StartTorrent(string filetoload, string torrentname)
        {
            //write torrent to rss history
            StreamWriter sw = File.AppendText("rsshistory.dat");
            // The name goes into rsshistory.dat before the torrent is loaded, so CheckHistory
            // skips this item next time even if the load below throws.
            sw.WriteLine(torrentname);
            sw.Flush();
            sw.Close();

            Torrent torrent = Torrent.Load(filetoload);
            TorrentManager tmanager = new TorrentManager(torrent,BotTorrent.settings.downloadsPath,BotTorrent.torrentDefaults);

            // Registered and added to torrents before Start, so the status command and shutdown
            // already see it.
            BotTorrent.engine.Register(tmanager);
            BotTorrent.torrents.Add(tmanager);
            tmanager.PieceHashed += new System.EventHandler<MonoTorrent.Client.PieceHashedEventArgs>(main_OnPieceHashed);
            tmanager.TorrentStateChanged += new System.EventHandler<MonoTorrent.Client.TorrentStateChangedEventArgs>(main_OnTorrentStateChanged);
            tmanager.TrackerManager.OnTrackerStateChange += new EventHandler<TrackerStateChangedEventArgs>(TrackerManager_OnTrackerStateChange);
            tmanager.Start();
        }

        /// <summary>
        /// Used for resumed files and IRC downloads, which are not written to the RSS history.
        /// </summary>
        public static void StartTorrent(string filetoload)
        {
            Torrent torrent = Torrent.Load(filetoload);
            TorrentManager tmanager = new TorrentManager(torrent, BotTorrent.settings.downloadsPath, BotTorrent.torrentDefaults);

            BotTorrent.engine.Register(tmanager);
            BotTorrent.torrents.Add(tmanager);
            tmanager.PieceHashed += new System.EventHandler<MonoTorrent.Client.PieceHashedEventArgs>(main_OnPieceHashed);
            tmanager.TorrentStateChanged += new System.EventHandler<MonoTorrent.Client.TorrentStateChangedEventArgs>(main_OnTorrentStateChanged);
            tmanager.TrackerManager.OnTrackerStateChange += new EventHandler<TrackerStateChangedEventArgs>(TrackerManager_OnTrackerStateChange);
            tmanager.Start();
        }

        private static void TrackerManager_OnTrackerStateChange(object sender, TrackerStateChangedEventArgs e)
        {
            BotTorrent.listener.WriteLine(e.NewState.ToString());
        }

        internal static void ConnectionManager_PeerDisconnected(object sender, PeerConnectionEventArgs e)
        {
            // Connect and disconnect events can arrive on engine threads, so every access to peers
            // takes this lock.
            lock (BotTorrent.peers)
                BotTorrent.peers.Remove(e.PeerID);
        }

        internal static void ConnectionManager_PeerConnected(object sender, PeerConnectionEventArgs e)
        {
            lock (BotTorrent.peers)
                BotTorrent.peers.Add(e.PeerID);
        }

        internal static void ConnectionManager_PeerMessageTransferred(object sender, PeerMessageEventArgs e)
        {
            // last is moved forward at most once every 3 seconds.
            if ((DateTime.Now - last) > new TimeSpan(0, 0, 3))
            {
                last = DateTime.Now;
            }

            // Only outgoing RequestMessage instances are counted. Incoming and other messages
            // leave the count unchanged.
            if (e.Message is RequestMessage && e.Direction == Direction.Outgoing)
                messageCount++;
        }

        private static void main_OnTorrentStateChanged(object sender, TorrentStateChangedEventArgs e)
        {
            BotTorrent.listener.WriteLine("OldState: " + e.OldState.ToString() + " NewState: " + e.NewState);
            // Sends one IRC line per state change of any torrent.
            BotTorrent.bot.botClient.SendMessage(SendType.Message, BotTorrent.bot.botSettings.ircChannel, "OldState: " + e.OldState.ToString() + " NewState: " + e.NewState);
        }

        private static void main_OnPieceHashed(object sender, PieceHashedEventArgs e)
        {
            TorrentManager manager = (TorrentManager)sender;

            if (e.HashPassed)
                BotTorrent.listener.WriteLine("Hash Passed: " + manager.Torrent.Name + " " + e.PieceIndex + "/" + manager.Torrent.Pieces.Count);
            else
                BotTorrent.listener.WriteLine("Hash Failed: " + manager.Torrent.Name + " " + e.PieceIndex + "/" + manager.Torrent.Pieces.Count);
        }

        public static void shutdown()
        {
            // Stops the torrents one at a time. WaitOne blocks until each stop has completed.
            for (int i = 0; i < BotTorrent.torrents.Count; i++)
                if (BotTorrent.torrents[i].State != TorrentState.Stopped)
                    BotTorrent.torrents[i].Stop().WaitOne();

            // Flushes and closes every listener registered with Debug.
            foreach (TraceListener listener in Debug.Listeners)
            {
                listener.Flush();
                listener.Close();
            }
        }
    
    }
}

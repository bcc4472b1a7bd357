using System;
using System.Threading;
using Meebey.SmartIrc4net;
using System.IO;
using System.Net;
using MonoTorrent.Client;
using System.Text;
using System.ServiceProcess;

namespace tor
{
    
    
    /// <summary>
    /// Its one instance is BotTorrent.bot. The static methods reach the client and settings through
    /// it.
    /// </summary>
    public class IrcBot
    {
        public BotSettings botSettings = new BotSettings();
        public IrcClient botClient = new IrcClient();

        #region triggers

        public static void ProcessChannelMessage(IrcEventArgs e)
        {
            Thread threadDT;
            Thread threadS;

            // Only the first word is matched, exactly and case-sensitively, so "!Join" is ignored.
            switch (e.Data.MessageArray[0])
            {
                case "!downloadtorrent": //this download a torrent url given by the user
                    // The HTTP fetch runs on its own thread so the Listen loop keeps reading the
                    // server.
                    threadDT = new Thread(new ParameterizedThreadStart(botDownloadTorrent));
                    threadDT.Start(e);
                    break;
                case "!join": //joins a channel
                    // Needs the caller to be an operator and a channel name as the second word.
                    // Otherwise nothing happens.
                    if (IsOperator(e) && e.Data.MessageArray.Length > 1)
                        BotTorrent.bot.botClient.RfcJoin(e.Data.MessageArray[1]);
                    break;
                case "!part": //parts a channel
                    if (IsOperator(e) && e.Data.MessageArray.Length > 1)
                        BotTorrent.bot.botClient.RfcPart(e.Data.MessageArray[1]);
                    break;
                case "!die": //exits the program
                    // Ends the whole process, the Windows service included.
                    if (IsOperator(e))
                        BotTorrent.Exit();
                    break;
                // Takes no action.
                case "!raw":
                    break;
                case "!status":
                    // Runs on its own thread because sending one line per torrent is slowed by
                    // SendDelay.
                    threadS = new Thread(new ParameterizedThreadStart(TorrentStatus));
                    threadS.Start(e);
                    break;
            }
        }

        //name: IsOperator
        //desc: only the channel's operators may move or stop the bot
        private static bool IsOperator(IrcEventArgs e)
        {
            // The lookup relies on ActiveChannelSyncing. An unknown user gives null and is treated
            // as a non-operator.
            ChannelUser user = BotTorrent.bot.botClient.GetChannelUser(e.Data.Channel, e.Data.Nick);
            return user != null && user.IsOp;
        }
        #endregion

        #region initIRCBot
        public static void InitIrcBot()
        {
            Thread.CurrentThread.Name = "Main";
            BotTorrent.bot.botClient.Encoding = System.Text.Encoding.UTF8;
            // The client waits 200 ms between sent lines, so a status reply for 10 torrents plus
            // the totals line takes about 2.2 s.
            BotTorrent.bot.botClient.SendDelay = 200;
            BotTorrent.bot.botClient.AutoReconnect = true;
            BotTorrent.bot.botClient.AutoRejoin = true;
            BotTorrent.bot.botClient.AutoRejoinOnKick = true;
            BotTorrent.bot.botClient.AutoRelogin = true;
            BotTorrent.bot.botClient.AutoRetry = true;
            BotTorrent.bot.botClient.AutoNickHandling = false;
            BotTorrent.bot.botClient.CtcpVersion = "BotTorrent 1.0";
            // Keeps the channel user lists that IsOperator reads.
            BotTorrent.bot.botClient.ActiveChannelSyncing = true;
            BotTorrent.bot.botClient.OnQueryMessage += new IrcEventHandler(OnQueryMessage);
            BotTorrent.bot.botClient.OnError += new Meebey.SmartIrc4net.ErrorEventHandler(OnError);
            BotTorrent.bot.botClient.OnRawMessage += new IrcEventHandler(OnRawMessage);
            BotTorrent.bot.botClient.OnChannelMessage += new IrcEventHandler(OnChannelMessage);

            // The configured server is tried first, then the second entry.
            string[] serverlist = new string[] { BotTorrent.bot.botSettings.ircServer, "irc.fallback.example" };
            int port = BotTorrent.bot.botSettings.ircServerPort;
            try
            {
                // A failed connect ends the whole process, not only the bot.
                BotTorrent.bot.botClient.Connect(serverlist, port);
            }
            catch (ConnectionException e)
            {
                Console.WriteLine("couldn't connect! Reason: " + e.Message);
                BotTorrent.Exit();
            }

            BotTorrent.bot.botClient.Login(BotTorrent.bot.botSettings.ircNickPrefix, "torrentbot", 4, "botuser");
            BotTorrent.bot.botClient.RfcJoin(BotTorrent.bot.botSettings.ircChannel, BotTorrent.bot.botSettings.ircKey);
            try
            {
                // Listen blocks until the connection ends. Disconnect runs only after that.
                BotTorrent.bot.botClient.Listen();
                BotTorrent.bot.botClient.Disconnect();
            }
            catch (ConnectionException)
            {
                // Losing the connection ends the whole process.
                BotTorrent.Exit();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error occurred! Message: " + e.Message);
                Console.WriteLine("Exception: " + e.StackTrace);
                BotTorrent.Exit();
            }
        }
        #endregion

        #region publicCommands

        public static void botDownloadTorrent(Object command)
        {
            IrcEventArgs e = (IrcEventArgs)command;
            // The URL must be the second word of the message.
            if (e.Data.MessageArray.Length < 2)
            {
                BotTorrent.bot.botClient.RfcPrivmsg(e.Data.Channel, "Syntax: !downloadtorrent <URL>. The torrent will be added to list of active torrents.");
                return;
            }
            try
            {
                // DownloadFile rethrows its errors, so they are reported to the channel here.
                TorrentService.Torrents.TorrentClient.StartTorrent(DownloadFile(e.Data.MessageArray[1]));
            }
            catch (Exception ex)
            {
                BotTorrent.bot.botClient.RfcPrivmsg(e.Data.Channel, "Could not start the torrent: " + ex.Message);
            }
        }

        public static string DownloadFile(string url)
        {
            // Only the last path segment is kept, so a link ending in a/b/c.torrent is saved as
            // c.torrent.
            string filename = Path.GetFileName(url);
            // File.Create truncates an existing file, so a download with the same name replaces
            // the old one.
            string PathAndFileName = Path.Combine(BotTorrent.settings.torrentsPath, filename);
            int BytesProcessed = 0;
            Stream remoteStream = null;
            Stream localStream = null;
            WebResponse response = null;
            
            try
            {
                WebRequest request = WebRequest.Create(url);
                if (!(request is HttpWebRequest)) //only http and https links are fetched
                    throw new NotSupportedException("only http and https links are taken");
                if (request != null)
                {
                    response = request.GetResponse();
                    if (response != null)
                    {
                        remoteStream = response.GetResponseStream();
                        localStream = File.Create(PathAndFileName);
                        byte[] buffer = new byte[1024];
                        int bytesRead;
                        // The loop ends when Read returns 0. The final 0-byte Write writes
                        // nothing.
                        do
                        {
                            bytesRead = remoteStream.Read(buffer, 0, buffer.Length);
                            localStream.Write(buffer, 0, bytesRead);
                            BytesProcessed += bytesRead;

                        } while (bytesRead > 0);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                if (localStream != null) //no partial file is left as a torrent
                {
                    localStream.Close();
                    File.Delete(PathAndFileName);
                }
                throw;
            }
            finally
            {
                // Also runs after the catch has closed localStream. A second Close on a stream has
                // no effect.
                if (response != null) response.Close();
                if (remoteStream != null) remoteStream.Close();
                if (localStream != null) localStream.Close();
            }
            return PathAndFileName;
        }

        public static void TorrentStatus(object command)
        {

            IrcEventArgs e = (IrcEventArgs)command;
            // The count is read once, so a torrent added while the loop runs is left out of this
            // reply.
            int totalTorrents = BotTorrent.torrents.Count;
            string tstatus = null;
            for (int i = 0; i < totalTorrents; i++)
            {
                tstatus = string.Format("\u0002{0}\u0002) \u0002Name\u0002[{1}] \u0002Progress\u0002[{2}] \u0002DL\u0002[{3}K/s]", i + 1 , BotTorrent.torrents[i].Torrent.Name, BotTorrent.torrents[i].Progress, BotTorrent.torrents[i].Monitor.DownloadSpeed);
                BotTorrent.bot.botClient.SendMessage(SendType.Message, e.Data.Channel, tstatus);
            }
            BotTorrent.bot.botClient.SendMessage(SendType.Message, e.Data.Channel, "Total DL speed: " + BotTorrent.engine.TotalDownloadSpeed + ". Total Upload Speed: " + BotTorrent.engine.TotalUploadSpeed + "Conn: " + BotTorrent.engine.ConnectionManager.OpenConnections);

        }
        #endregion

        #region ircEvents

        /// <summary>
        /// Private messages are ignored.
        /// </summary>
        public static void OnQueryMessage(object sender, IrcEventArgs e)
        {
        }

        public static void OnChannelMessage(object sender, IrcEventArgs e)
        {
            ProcessChannelMessage(e);
        }

        public static void OnError(object sender, Meebey.SmartIrc4net.ErrorEventArgs e)
        {
            Console.WriteLine("Error: " + e.ErrorMessage);
            // Any error reported by the IRC client ends the whole process.
            BotTorrent.Exit();
        }

        public static void OnRawMessage(object sender, IrcEventArgs e)
        {
        }
        #endregion
    }
}

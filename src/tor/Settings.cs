using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Net;
using System.IO;
using Meebey.SmartIrc4net;

namespace tor
{
    /// <summary>
    /// Built during BotTorrent's static initialization. It reads the config file in its
    /// constructor.
    /// </summary>
    public class RssFeedManager
    {
        public List<RssFeed> RssFeeds = new List<RssFeed>();
        public List<RssItem> RssItemList = new List<RssItem>();

        public RssFeedManager()
        {
            string file = BotTorrent.settings.ConfigFile;
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            // Only feed elements whose enabled attribute is exactly the lower-case value "true"
            // are loaded.
            XmlNodeList nodeList = doc.SelectNodes("//settings/feeds/feed[@enabled=\'true\']");

            foreach (XmlNode node in nodeList)
            {
                // Each feed needs link and filter children. A missing one throws here and
                // constructing the manager fails.
                RssFeed newFeed = new RssFeed(node["link"].InnerText, node["filter"].InnerText);
                RssFeeds.Add(newFeed);
            }
        }

        /// <summary>
        /// Each feed has its own try, so one failing feed skips only its own remaining items. Items
        /// already added from it stay in the list.
        /// </summary>
        public void DownloadFeeds()
        {
            foreach (RssFeed feed in RssFeeds)
            {
                string feedXml = null;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        feedXml = client.DownloadString(feed.RssFeedURL);
                    }
                    XmlDocument xmlFeed = new XmlDocument();
                    xmlFeed.LoadXml(feedXml);
                    XmlNodeList nodeList = xmlFeed.SelectNodes("//channel/item");
                    foreach (XmlNode item in nodeList)
                    {
                        string title = item["title"].InnerText;
                        string link = item["link"].InnerText;
                        // The filter is a regular expression matched anywhere in the title, so
                        // "720p" matches "Show 720p x". An invalid pattern throws and skips the
                        // rest of that feed.
                        if (System.Text.RegularExpressions.Regex.IsMatch(title, feed.SelectionFilter) && !(CheckHistory(title)))
                        {
                            RssItem newItem = new RssItem(title, link);
                            RssItemList.Add(newItem);                            
                        }
                    }
                }
                catch (Exception e) { Console.WriteLine(e.Message); }
            }
        }

        private bool CheckHistory(string title)
        {
            // An empty history file is created on first use so OpenText has a file to read.
            if (!File.Exists("rsshistory.dat"))
            {
                File.Create("rsshistory.dat").Close();
            }
            StreamReader sr = File.OpenText("rsshistory.dat");
            string input = null;
            while ((input = sr.ReadLine()) != null)
            {
                // Compares whole lines, exactly and case-sensitively.
                if (input == title)
                {
                    Console.WriteLine("match!");
                    sr.Close();
                    return true;
                }
            }
            sr.Close();
            return false;
        }

        public void StartQueue()
        {
            // Reads the shared BotTorrent.rssFeedManager instance, not this one.
            if (BotTorrent.rssFeedManager.RssItemList.Count == 0)
            {
                return;
            }
            int x = 0;
            // The items are tried in list order, and each is tried once. Failures count toward
            // MaxDownloads: with MaxDownloads 3 and 5 items, items 0 to 2 are tried. A
            // MaxDownloads of 0 or less still tries the first item.
            do
            {
                try
                {
                    string filetodl = IrcBot.DownloadFile(BotTorrent.rssFeedManager.RssItemList[x].RssTorrentUrl);
                    TorrentService.Torrents.TorrentClient.StartTorrent(filetodl, BotTorrent.rssFeedManager.RssItemList[x].RssTorrentName);
                    // x is advanced before the message, so x - 1 is the item just started.
                    x++;
                    if (BotTorrent.bot.botClient.IsConnected)
                    {
                        BotTorrent.bot.botClient.SendMessage(SendType.Message, BotTorrent.bot.botSettings.ircChannel,"RSS: Started torrent " + BotTorrent.rssFeedManager.RssItemList[x - 1].RssTorrentName);
                    }
                }
                catch (Exception e) //an item that fails is passed over, not the rest of the queue
                {
                    Console.WriteLine(e.Message);
                    x++;
                }
            } while (x < BotTorrent.settings.MaxDownloads && x < BotTorrent.rssFeedManager.RssItemList.Count);
        }
    }

    //desc: used for rss feed xml settings
    public class RssFeed
    {
        public string RssFeedURL;
        public string SelectionFilter;

        public RssFeed(string RssFeedURL, string SelectionFilter)
        {
            this.RssFeedURL = RssFeedURL;
            this.SelectionFilter = SelectionFilter;
        }
    }

    //desc: used for each new item
    public class RssItem
    {
        public string RssTorrentName;
        public string RssTorrentUrl;

        public RssItem(string RssTorrentName, string RssTorrentUrl)
        {
            this.RssTorrentName = RssTorrentName;
            this.RssTorrentUrl = RssTorrentUrl;
        }
    }

    public class Settings
    {
        /// <summary>
        /// Settings, BotSettings and EmailSettings each load this same file separately.
        /// </summary>
        public string ConfigFile = "C:\\Windows\\torrentconfig.xml";

        public string downloadsPath, torrentsPath;
        public long MinFreeSpace;
        /// <summary>
        /// short.Parse throws above 32767. That makes the Settings constructor fail, and with it
        /// BotTorrent's static initialization.
        /// </summary>
        public short MaxDownloadSpeed, MaxUploadSpeed, MaxConnections;
        public short MaxDownloads, MaxHalfOpenConnections;
        public bool AllowLegacyConnections;
        /// <summary>
        /// The constructor leaves listenPort and MaxSimultaneousTorrents at their default of 0.
        /// </summary>
        public int listenPort;
        public short MaxSimultaneousTorrents;
        public bool ResumeOnAppStart;
        /// <summary>
        /// Each of these constructors loads the config file again.
        /// </summary>
        public BotSettings bot = new BotSettings();
        public EmailSettings email = new EmailSettings();

        public Settings()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(ConfigFile);
            // Every element read below is required. A missing one makes the indexer return null
            // and the next InnerText throws.
            XmlNode node = doc.SelectSingleNode("//settings");
            downloadsPath = node["downloadsPath"].InnerText;
            torrentsPath = node["torrentsPath"].InnerText;           
            MinFreeSpace = long.Parse(node["MinFreeSpace"].InnerText);
            MaxDownloadSpeed = short.Parse(node["MaxDownloadSpeed"].InnerText);
            MaxUploadSpeed = short.Parse(node["MaxUploadSpeed"].InnerText);
            MaxConnections = short.Parse(node["MaxConnections"].InnerText);
            MaxDownloads = short.Parse(node["MaxDownloads"].InnerText);
            MaxHalfOpenConnections = short.Parse(node["MaxHalfOpenConnections"].InnerText);
            // bool.Parse accepts "true" or "false" in any case. It throws on other text such as
            // "1".
            AllowLegacyConnections = bool.Parse(node["AllowLegacyConnections"].InnerText);
            ResumeOnAppStart = bool.Parse(node["ResumeOnAppStart"].InnerText);           
        }
    }


    public class BotSettings
    {
        public bool ircBotEnabled;
        public string ircServer;
        public int ircServerPort;
        public string ircNickPrefix;
        public string ircChannel;
        public string ircKey;
        public string ircPassword;

        public string ConfigFile = "C:\\Windows\\torrentconfig.xml";

        public BotSettings()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(ConfigFile);
            // Without an irc element whose enabled attribute is "true", the bot is off and the
            // other fields keep their defaults.
            XmlNode node = doc.SelectSingleNode("//settings/irc[@enabled=\'true\']");

            if (node == null)
            {
                ircBotEnabled = false;
            }
            else
            {
                ircServer = node["Server"].InnerText;
                ircServerPort = int.Parse(node["Port"].InnerText);
                ircNickPrefix = node["NickPrefix"].InnerText;
                ircChannel = node["Channel"].InnerText;
                ircKey = node["Key"].InnerText;
                ircPassword = node["BotPassword"].InnerText;
                // Even when the attribute is "true", the Enabled child decides the final value.
                ircBotEnabled = bool.Parse(node["Enabled"].InnerText);
            }
        }
    }

    public class EmailSettings
    {
        public string SmtpServer;
        public string Username;
        public string Password;
        public string Email;

        public string ConfigFile = "C:\\Windows\\torrentconfig.xml";


        public EmailSettings()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(ConfigFile);
            // The element name is matched case-sensitively as "Email". Only SmtpServer is read;
            // the other fields stay null.
            XmlNode node = doc.SelectSingleNode("//settings/Email[@enabled='true']");
            if (node != null)
            {
                SmtpServer = node["SmtpServer"].InnerText;
            }
        }
    }
}

// Stand-in for the SmartIrc4net library, which no registry here serves: a small working IRC client
// with only the members that the bot calls. It sends NICK/USER/JOIN/PART/PRIVMSG/QUIT, answers PING,
// raises events for the lines it reads and keeps the users of its channels and their operator status;
// the Auto* and other tuning properties have no behaviour.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace Meebey.SmartIrc4net
{
    /// <summary>
    /// Opens one TCP connection to the first address that accepts and writes commands as CRLF lines
    /// under a lock. The caller's Listen loop parses each incoming line into the prefix nick,
    /// command, arguments and trailing text. Each line first updates the channel-to-user table,
    /// then raises the raw event and, by command, answers PING, reports ERROR or routes PRIVMSG to
    /// the channel or query event. A write failure or the end of the stream closes the connection,
    /// after which IsConnected is false and writes are dropped.
    /// </summary>
    public enum SendType { Message }

    public delegate void IrcEventHandler(object sender, IrcEventArgs e);
    public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);

    public class ConnectionException : Exception
    {
        public ConnectionException(string message) : base(message) { }
    }

    public class IrcMessageData
    {
        public string Nick;
        public string Channel;
        public string Message;
        public string[] MessageArray;
    }

    public class IrcEventArgs : EventArgs
    {
        public IrcMessageData Data;
    }

    public class ErrorEventArgs : IrcEventArgs
    {
        public string ErrorMessage;
    }

    public class ChannelUser
    {
        public bool IsOp;
    }

    public class IrcClient
    {
        private TcpClient tcp;
        private StreamReader reader;
        private NetworkStream stream;
        private readonly object sendLock = new object();
        private string nickname;
        //channel -> nick -> user, from NAMES, JOIN, PART, KICK, QUIT, NICK and MODE
        private readonly Dictionary<string, Dictionary<string, ChannelUser>> channels = new Dictionary<string, Dictionary<string, ChannelUser>>(StringComparer.OrdinalIgnoreCase);

        public Encoding Encoding = Encoding.UTF8;
        public int SendDelay;
        public bool AutoReconnect, AutoRejoin, AutoRejoinOnKick, AutoRelogin, AutoRetry, AutoNickHandling, ActiveChannelSyncing;
        public string CtcpVersion;

        public event IrcEventHandler OnRawMessage;
        public event IrcEventHandler OnChannelMessage;
        public event IrcEventHandler OnQueryMessage;
        public event ErrorEventHandler OnError;

        public bool IsConnected { get { return stream != null; } }

        //tries each address in turn
        public void Connect(string[] addresses, int port)
        {
            foreach (string address in addresses)
            {
                try
                {
                    tcp = new TcpClient(address, port);
                    stream = tcp.GetStream();
                    reader = new StreamReader(stream, Encoding);
                    return;
                }
                catch (SocketException) { }
            }
            throw new ConnectionException("no server answered on port " + port);
        }

        public void Login(string nick, string realname, int usermode, string username)
        {
            nickname = nick;
            WriteLine("NICK " + nick);
            WriteLine("USER " + username + " " + usermode + " * :" + realname);
        }

        public void RfcJoin(string channel)
        {
            RfcJoin(channel, null);
        }

        public void RfcJoin(string channel, string key)
        {
            WriteLine(string.IsNullOrEmpty(key) ? "JOIN " + channel : "JOIN " + channel + " " + key);
        }

        public void RfcPart(string channel)
        {
            WriteLine("PART " + channel);
        }

        public void RfcPrivmsg(string destination, string text)
        {
            WriteLine("PRIVMSG " + destination + " :" + text);
        }

        public void SendMessage(SendType type, string destination, string text)
        {
            RfcPrivmsg(destination, text);
        }

        //null when the nick is not known in that channel
        public ChannelUser GetChannelUser(string channel, string nick)
        {
            // Users are kept here whether or not ActiveChannelSyncing is set, whereas SmartIrc4net
            // tracks channel users only with that option on.
            lock (channels)
            {
                Dictionary<string, ChannelUser> users;
                ChannelUser user;
                return channel != null && nick != null && channels.TryGetValue(channel, out users) && users.TryGetValue(nick, out user) ? user : null;
            }
        }

        //reads lines until the server closes the connection
        public void Listen()
        {
            string line;
            try
            {
                while ((line = reader.ReadLine()) != null)
                    Handle(line);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            Close();
        }

        public void Disconnect()
        {
            WriteLine("QUIT");
            Close();
        }

        private void Handle(string line)
        {
            //[:prefix] command params [:trailing]
            string prefix = "";
            if (line.StartsWith(":"))
            {
                int space = line.IndexOf(' ');
                prefix = space < 0 ? line.Substring(1) : line.Substring(1, space - 1);
                line = space < 0 ? "" : line.Substring(space + 1);
            }
            int colon = line.IndexOf(" :");
            string trailing = colon < 0 ? null : line.Substring(colon + 2);
            string[] words = (colon < 0 ? line : line.Substring(0, colon)).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0].ToUpperInvariant() : "";
            string target = words.Length > 1 ? words[1] : null;
            string message = trailing ?? (words.Length > 2 ? words[2] : null);

            IrcMessageData data = new IrcMessageData();
            data.Nick = prefix.Split('!')[0];
            data.Message = message;
            data.MessageArray = message == null ? null : message.Split(' ');
            IrcEventArgs e = new IrcEventArgs { Data = data };
            List<string> args = words.Skip(1).ToList();
            if (trailing != null)
                args.Add(trailing);
            lock (channels)
                Sync(command, data.Nick, args);

            if (OnRawMessage != null) OnRawMessage(this, e);
            if (command == "PING")
                WriteLine("PONG :" + (trailing ?? target));
            else if (command == "ERROR" && OnError != null)
                OnError(this, new ErrorEventArgs { Data = data, ErrorMessage = trailing });
            else if (command == "PRIVMSG" && target != null && "#&+!".IndexOf(target[0]) >= 0)
            {
                data.Channel = target;
                if (OnChannelMessage != null) OnChannelMessage(this, e);
            }
            else if (command == "PRIVMSG" && OnQueryMessage != null)
                OnQueryMessage(this, e);
        }

        private Dictionary<string, ChannelUser> Users(string channel)
        {
            Dictionary<string, ChannelUser> users;
            if (!channels.TryGetValue(channel, out users))
                channels[channel] = users = new Dictionary<string, ChannelUser>(StringComparer.OrdinalIgnoreCase);
            return users;
        }

        private void Sync(string command, string nick, List<string> args)
        {
            ChannelUser user;
            if (command == "353" && args.Count >= 4) //me = #channel :@op +voiced plain
            {
                foreach (string name in args[3].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string bare = name.TrimStart('~', '&', '@', '%', '+');
                    Users(args[2])[bare] = new ChannelUser { IsOp = name.Substring(0, name.Length - bare.Length).Contains("@") };
                }
            }
            else if (command == "JOIN" && args.Count >= 1)
            {
                if (nick == nickname)
                    channels.Remove(args[0]);
                Users(args[0])[nick] = new ChannelUser();
            }
            else if ((command == "PART" || command == "KICK") && args.Count >= 1)
            {
                string gone = command == "KICK" && args.Count >= 2 ? args[1] : nick;
                if (gone == nickname)
                    channels.Remove(args[0]);
                else
                    Users(args[0]).Remove(gone);
            }
            else if ((command == "QUIT" || command == "NICK") && nick != "")
            {
                foreach (Dictionary<string, ChannelUser> users in channels.Values)
                    if (users.TryGetValue(nick, out user))
                    {
                        users.Remove(nick);
                        if (command == "NICK" && args.Count >= 1)
                            users[args[0]] = user;
                    }
            }
            else if (command == "MODE" && args.Count >= 2 && channels.ContainsKey(args[0]))
            {
                //each of these modes takes a parameter, l only when it is set
                bool adding = true;
                int next = 2;
                foreach (char mode in args[1])
                {
                    if (mode == '+' || mode == '-')
                        adding = mode == '+';
                    else if ("qaohvbeIk".IndexOf(mode) >= 0 || mode == 'l' && adding)
                    {
                        string target = next < args.Count ? args[next++] : null;
                        if (mode == 'o' && target != null && channels[args[0]].TryGetValue(target, out user))
                            user.IsOp = adding;
                    }
                }
            }
            if (command == "NICK" && nick == nickname && args.Count >= 1)
                nickname = args[0];
        }

        //a line sent while not connected is dropped
        private void WriteLine(string line)
        {
            lock (sendLock)
            {
                if (stream == null) return;
                byte[] bytes = Encoding.GetBytes(line + "\r\n");
                try { stream.Write(bytes, 0, bytes.Length); }
                catch (IOException) { Close(); }
            }
        }

        private void Close()
        {
            lock (sendLock)
            {
                stream = null;
                if (tcp != null) tcp.Close();
            }
        }
    }
}

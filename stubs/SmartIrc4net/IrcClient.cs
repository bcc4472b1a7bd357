// Stand-in for the SmartIrc4net library, which no registry here serves: a small working IRC client
// with only the members that the bot calls. It sends NICK/USER/JOIN/PART/PRIVMSG/QUIT, answers PING
// and raises events for the lines it reads; the Auto* and other tuning properties have no behaviour.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Meebey.SmartIrc4net
{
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

    public class IrcClient
    {
        private TcpClient tcp;
        private StreamReader reader;
        private NetworkStream stream;
        private readonly object sendLock = new object();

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
            WriteLine("NICK " + nick);
            WriteLine("USER " + username + " " + usermode + " * :" + realname);
        }

        public void RfcJoin(string channel)
        {
            WriteLine("JOIN " + channel);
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

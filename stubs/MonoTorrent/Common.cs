// Stand-in for the MonoTorrent library, which no registry here serves: Torrent.Load reads a .torrent
// file's bencoded metainfo. Only the members that the bot calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MonoTorrent.Common
{
    /// <summary>
    /// Parses a .torrent's bencoded metainfo into a name, a piece length, 20-byte piece hashes and
    /// a file list. In that list, multi-file entries are paths under the torrent name, and a
    /// single-file torrent gives one entry named after it. Only these fields are read, and
    /// malformed input comes out as cast, key or parse exceptions.
    /// </summary>
    public enum EncryptionType { RC4Full }
    public enum TorrentState { Stopped, Hashing, Downloading, Seeding }
    public enum TrackerState { }
    public enum Direction { Incoming, Outgoing }

    public class TorrentFile
    {
        public string Path;
        public long Length;
    }

    public class Torrent
    {
        public string Name;
        public long PieceLength;
        public List<byte[]> Pieces = new List<byte[]>();
        public List<TorrentFile> Files = new List<TorrentFile>();

        //throws when the file is not bencoded metainfo
        public static Torrent Load(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            int pos = 0;
            Dictionary<string, object> info = (Dictionary<string, object>)((Dictionary<string, object>)Decode(data, ref pos))["info"];
            Torrent torrent = new Torrent();
            torrent.Name = Encoding.UTF8.GetString((byte[])info["name"]);
            torrent.PieceLength = (long)info["piece length"];
            byte[] pieces = (byte[])info["pieces"];
            for (int i = 0; i < pieces.Length; i += 20)
            {
                byte[] hash = new byte[20];
                Array.Copy(pieces, i, hash, 0, 20);
                torrent.Pieces.Add(hash);
            }
            if (info.ContainsKey("files"))
            {
                foreach (Dictionary<string, object> file in (List<object>)info["files"])
                {
                    string filePath = torrent.Name;
                    foreach (byte[] part in (List<object>)file["path"])
                        filePath = System.IO.Path.Combine(filePath, Encoding.UTF8.GetString(part));
                    torrent.Files.Add(new TorrentFile { Path = filePath, Length = (long)file["length"] });
                }
            }
            else
                torrent.Files.Add(new TorrentFile { Path = torrent.Name, Length = (long)info["length"] });
            return torrent;
        }

        //integers are long, strings byte[], lists List<object>, dictionaries keyed by string
        private static object Decode(byte[] data, ref int pos)
        {
            char type = (char)data[pos];
            if (type == 'i')
            {
                int end = Array.IndexOf(data, (byte)'e', pos);
                long value = long.Parse(Encoding.ASCII.GetString(data, pos + 1, end - pos - 1));
                pos = end + 1;
                return value;
            }
            if (type == 'l' || type == 'd')
            {
                List<object> items = new List<object>();
                for (pos++; data[pos] != 'e'; )
                    items.Add(Decode(data, ref pos));
                pos++;
                if (type == 'l')
                    return items;
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                for (int i = 0; i + 1 < items.Count; i += 2)
                    dictionary[Encoding.UTF8.GetString((byte[])items[i])] = items[i + 1];
                return dictionary;
            }
            int colon = Array.IndexOf(data, (byte)':', pos);
            int length = int.Parse(Encoding.ASCII.GetString(data, pos, colon - pos));
            byte[] text = new byte[length];
            Array.Copy(data, colon + 1, text, 0, length);
            pos = colon + 1 + length;
            return text;
        }
    }
}

namespace MonoTorrent.Client.PeerMessages
{
    public abstract class PeerMessage { }
    public class RequestMessage : PeerMessage { }
}

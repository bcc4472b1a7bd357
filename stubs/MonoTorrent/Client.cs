// Stand-in for the MonoTorrent engine, which no registry here serves: a TorrentManager checks the data
// already under its save path against the torrent's piece hashes and reports its state; no peers
// connect and nothing is downloaded, so the speed and peer members stay at zero and never fire.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using MonoTorrent.Common;
using MonoTorrent.Client.PeerMessages;

#pragma warning disable 0067 //events that need peers or trackers are never raised

namespace MonoTorrent.Client
{
    /// <summary>
    /// Checks the data already under a save path against a torrent's SHA-1 piece hashes inside
    /// Start, raising PieceHashed for each piece and TorrentStateChanged for Hashing and then
    /// Seeding or Downloading; the engine, connection, monitor and tracker members keep no state,
    /// report zero and raise no events.
    /// </summary>
    public class EngineSettings
    {
        public int GlobalMaxConnections { get; set; }
        public int GlobalMaxHalfOpenConnections { get; set; }
        public int GlobalMaxDownloadSpeed { get; set; }
        public int GlobalMaxUploadSpeed { get; set; }
        public EncryptionType MinEncryptionLevel { get; set; }
        public bool AllowLegacyConnections { get; set; }

        /// <summary>
        /// savePath and listenPort are dropped here, while MonoTorrent's EngineSettings keeps them
        /// as SavePath and ListenPort.
        /// </summary>
        public EngineSettings(string savePath, int listenPort, int globalMaxConnections, int globalMaxHalfOpenConnections,
            int globalMaxDownloadSpeed, int globalMaxUploadSpeed, EncryptionType minEncryptionLevel, bool allowLegacyConnections)
        {
            GlobalMaxConnections = globalMaxConnections;
            GlobalMaxHalfOpenConnections = globalMaxHalfOpenConnections;
            GlobalMaxDownloadSpeed = globalMaxDownloadSpeed;
            GlobalMaxUploadSpeed = globalMaxUploadSpeed;
            MinEncryptionLevel = minEncryptionLevel;
            AllowLegacyConnections = allowLegacyConnections;
        }
    }

    public class TorrentSettings
    {
        //the limits need peers, so the stand-in keeps none
        public TorrentSettings(int uploadSlots, int maxConnections, int maxDownloadSpeed, int maxUploadSpeed) { }
    }

    public class PeerId { }

    public class PieceHashedEventArgs : EventArgs
    {
        public int PieceIndex;
        public bool HashPassed;
    }

    public class TorrentStateChangedEventArgs : EventArgs
    {
        public TorrentState OldState, NewState;
    }

    public class TrackerStateChangedEventArgs : EventArgs
    {
        public TrackerState NewState;
    }

    public class PeerConnectionEventArgs : EventArgs
    {
        public PeerId PeerID;
    }

    public class PeerMessageEventArgs : EventArgs
    {
        public PeerMessage Message;
        public Direction Direction;
    }

    public class ConnectionManager
    {
        public event EventHandler<PeerConnectionEventArgs> PeerConnected, PeerDisconnected;
        public event EventHandler<PeerMessageEventArgs> PeerMessageTransferred;
        public int OpenConnections { get { return 0; } }
    }

    public class TrackerManager
    {
        public event EventHandler<TrackerStateChangedEventArgs> OnTrackerStateChange;
    }

    public class ConnectionMonitor
    {
        public int DownloadSpeed { get { return 0; } }
    }

    public class ClientEngine
    {
        public ConnectionManager ConnectionManager = new ConnectionManager();
        public int TotalDownloadSpeed { get { return 0; } }
        public int TotalUploadSpeed { get { return 0; } }

        public ClientEngine(EngineSettings settings) { }

        //no peers to share among the torrents, so nothing to keep
        public void Register(TorrentManager manager) { }
    }

    public class TorrentManager
    {
        private readonly string savePath;
        private int passedPieces;
        public Torrent Torrent { get; private set; }
        public TorrentState State { get; private set; }
        public ConnectionMonitor Monitor = new ConnectionMonitor();
        public TrackerManager TrackerManager = new TrackerManager();
        public event EventHandler<PieceHashedEventArgs> PieceHashed;
        public event EventHandler<TorrentStateChangedEventArgs> TorrentStateChanged;

        //percent of the pieces whose hash passed
        public double Progress { get { return 100.0 * passedPieces / Torrent.Pieces.Count; } }

        public TorrentManager(Torrent torrent, string savePath, TorrentSettings settings)
        {
            Torrent = torrent;
            this.savePath = savePath;
        }

        /// <summary>
        /// Hashing runs on the calling thread, so Start returns already in Seeding or Downloading,
        /// where MonoTorrent's Start only begins the check and returns before it ends.
        /// </summary>
        public void Start()
        {
            ChangeState(TorrentState.Hashing);
            HashPieces();
            ChangeState(passedPieces == Torrent.Pieces.Count ? TorrentState.Seeding : TorrentState.Downloading);
        }

        public WaitHandle Stop()
        {
            ChangeState(TorrentState.Stopped);
            return new ManualResetEvent(true);
        }

        private void ChangeState(TorrentState newState)
        {
            TorrentStateChangedEventArgs e = new TorrentStateChangedEventArgs { OldState = State, NewState = newState };
            State = newState;
            if (TorrentStateChanged != null)
                TorrentStateChanged(this, e);
        }

        //reads the files one after another as the torrent lays them out, a piece at a time
        private void HashPieces()
        {
            byte[] piece = new byte[Torrent.PieceLength];
            int filled = 0, index = 0;
            bool present = true;
            passedPieces = 0;
            foreach (TorrentFile file in Torrent.Files)
            {
                string path = Path.Combine(savePath, file.Path);
                FileStream stream = File.Exists(path) && new FileInfo(path).Length == file.Length ? File.OpenRead(path) : null;
                for (long left = file.Length; left > 0; )
                {
                    int count = (int)Math.Min(left, piece.Length - filled);
                    present &= stream != null && stream.Read(piece, filled, count) == count;
                    filled += count;
                    left -= count;
                    if (filled == piece.Length)
                    {
                        Hashed(index++, present, piece, filled);
                        filled = 0;
                        present = true;
                    }
                }
                if (stream != null)
                    stream.Close();
            }
            if (filled > 0)
                Hashed(index, present, piece, filled);
        }

        private void Hashed(int index, bool present, byte[] piece, int length)
        {
            bool passed = present && SHA1.Create().ComputeHash(piece, 0, length).SequenceEqual(Torrent.Pieces[index]);
            if (passed)
                passedPieces++;
            if (PieceHashed != null)
                PieceHashed(this, new PieceHashedEventArgs { PieceIndex = index, HashPassed = passed });
        }
    }
}

/// <summary>
/// Holds no state. Constructing it has no effect.
/// </summary>
internal class TorrentStuff
{
    public TorrentStuff()
    {
    }
}

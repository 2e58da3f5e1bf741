namespace TorleTor
{
    /// <summary>
    /// Bio devices are reached through their SDK, not through encoded packets, so the base
    /// protocol's defaults stand.
    /// </summary>
    public class ProtocolBio : Protocol
    {
    }
}

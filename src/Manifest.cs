/*
 * Plain property holders for launcher data. A Release carries a version, pack, Java and Forge
 * assets, and a set of mode releases, each with its own server and pack. Assets are pinned by
 * path, byte size and SHA-256, while RuntimeFile entries use SHA-1 and a URL. LocalSettings holds
 * the nick, game version and memory for one run.
 */
using System;

public sealed class Release
{
    public string Project { get; set; }
    public string Version { get; set; }
    public Asset Pack { get; set; }
    public Asset Java { get; set; }
    public Asset Forge { get; set; }
    public ModeRelease[] Modes { get; set; }
}

public sealed class ModeRelease
{
    /// <summary>
    /// Backing field for Server, returned and stored unchanged.
    /// </summary>
    private string server;

    public string Id { get; set; }
    public string Name { get; set; }
    public string Server
    {
        // The game server's host:port as the channel supplied it.
        get { return server; }
        set { server = value; }
    }
    public Asset Pack { get; set; }
}

public sealed class Asset
{
    public string Path { get; set; }
    public long Bytes { get; set; }
    public string Sha256 { get; set; }
}

public sealed class ChannelEnvelope
{
    /// <summary>
    /// Payload and Signature are kept as separate strings, so the signed text stays exactly as it
    /// was received.
    /// </summary>
    public string Payload { get; set; }
    public string Signature { get; set; }
}

public sealed class RuntimeSpec
{
    public string Version { get; set; }
    public string Main { get; set; }
    public string AssetIndex { get; set; }
    public RuntimeFile Client { get; set; }
    public RuntimeFile AssetIndexFile { get; set; }
    public string ForgeInstallerSha1 { get; set; }
    public RuntimeFile[] ForgeFiles { get; set; }
    public string[] Jvm { get; set; }
    public string[] Game { get; set; }
    public RuntimeFile[] Libraries { get; set; }
}

public sealed class RuntimeFile
{
    public string Path { get; set; }
    public string Sha1 { get; set; }
    public string Url { get; set; }
    public long Bytes { get; set; }
}

public sealed class LocalSettings
{
    public string Nick { get; set; }
    public string Minecraft { get; set; }
    /// <summary>
    /// Measured in whole gibibytes; headless runs from EntryPoint always set it to 6.
    /// </summary>
    public int MemoryGiB { get; set; }
}

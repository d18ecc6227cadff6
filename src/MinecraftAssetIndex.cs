using System.Collections.Generic;

public sealed class MinecraftAssetIndex
{
    /// <summary>
    /// Dictionary keys are unique, so each string key maps to exactly one asset.
    /// </summary>
    public Dictionary<string, MinecraftAsset> Objects { get; set; }
}

public sealed class MinecraftAsset
{
    public string Hash { get; set; }
    /// <summary>
    /// Stored as long, so sizes above 2,147,483,647 still fit.
    /// </summary>
    public long Size { get; set; }
}

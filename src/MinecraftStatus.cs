/// <summary>
/// Player counts from a server status reply; Maximum throws when Max is null.
/// </summary>
public sealed class MinecraftStatus
{
    public PlayerCount Players { get; set; }
}

public sealed class PlayerCount
{
    public int? Online { get; set; }
    public int? Max { get; set; }

    internal int Maximum
    {
        get { return Max.Value; }
    }
}

/// <summary>
/// Holds one shared, writable source identifier string.
/// </summary>
public static class Defaults
{
    public static string SrcId = "ralriro";
}

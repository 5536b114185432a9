namespace ElreRo.Hub.Comunication
{
    /// <summary>
    /// Common base of the duplex callback contracts (ISgClient, ISsClient).
    /// </summary>
    public interface IClient
    {
    }
}

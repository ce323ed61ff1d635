namespace DataCollection
{
    /// <summary>
    /// Parameterless callback signalling an update; it carries no payload.
    /// </summary>
    public delegate void OnDataUpdateDelegate();
}

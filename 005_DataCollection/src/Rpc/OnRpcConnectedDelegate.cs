namespace DataCollection.Rpc
{
    /// <summary>
    /// Parameterless callback for when the RPC connection is established.
    /// </summary>
    public delegate void OnRpcConnectedDelegate();
}

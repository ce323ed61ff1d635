/*
 * Hosts the RPC server on an endpoint and hands each incoming request to a fresh MessageDispacher.
 * Start must be called before any request arrives, and every dispatcher receives the one cancel
 * event created with the service.
 */
namespace DataCollection.Rpc;

public class RpcService
{
    private readonly System.Threading.ManualResetEventSlim _rpc_cancel_event = new(false);
    private string _end_point = string.Empty;
    private Evritra.Vantage.RpcServer _rpc_server;


    /// <summary>
    /// Returns false if the server cannot start on the endpoint or construction throws; the default
    /// endpoint is used when the caller passes none.
    /// </summary>
    public bool Start(string endpoint = "1B730CEB-F3EB-4A63-86F5-17FF8841F572")
    {
        Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Start begin");
        var retValue = false;
        try
        {
            _end_point = endpoint;
            _rpc_server = new Evritra.Vantage.RpcServer(endpoint);
            retValue = _rpc_server.Start(RequestMade);
            if (!retValue)
                Evritra.VantageService.Utilities.LogUtil.Logger.Error(
                    "not able to start RPC server, endpoint might be occupied by another process");
        }
        catch (System.Exception exc)
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "Start has exception: " + exc.Message);
        }

        Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"Start end, retValue:{retValue}");
        return retValue;
    }


    /// <summary>
    /// A new dispatcher per request receives the calling client's process id and is disposed as
    /// soon as the reply is built. On exception the response is null and false is returned.
    /// </summary>
    private bool RequestMade(string request, out string response, uint clientPid)
    {
        var retValue = false;
        response = null;
        try
        {
            using (var messageDispacher = new MessageDispacher(_rpc_cancel_event, clientPid))
            {
                retValue = messageDispacher.RequestMade(request, out response);
            }
        }
        catch (System.Exception exc)
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "RequestMade has exception: " + exc.Message);
        }

        return retValue;
    }
}

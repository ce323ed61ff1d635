/*
 * Lists, in lowercase and without duplicates, the names of processes with an active audio session
 * on any active output device, using NAudio's Core Audio wrappers. GetAllOutPutDevices enumerates
 * the render endpoints, and GetAudioProcesses walks each device's sessions, maps active ones to
 * processes by id and disposes each device once read.
 */
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace DataCollection.Rpc.Helper;

public class AudioFlagHelper
{
    /// <summary>
    /// Has a public setter, so the instance AppHandler uses can be replaced.
    /// </summary>
    public static AudioFlagHelper Instance { get; set; } = new();
    public List<string> GetAudioProcesses()
    {
        var allDevices = GetAllOutPutDevices();
        var processList = new List<string>();

        foreach (var deviceItem in allDevices)
        {
            try
            {
                // A failure reading one device's sessions is logged and the loop moves on to the
                // next device.
                var sessionCollection = deviceItem.AudioSessionManager.Sessions;

                for (var i = 0; i < sessionCollection.Count; ++i)
                {
                    var session = sessionCollection[i];

                    if (session.State == AudioSessionState.AudioSessionStateActive)
                    {
                        try
                        {
                            using var process = System.Diagnostics.Process.GetProcessById((int)session.GetProcessID);
                            // Lowercased, so these names can differ in case from the ones
                            // AppHandler reports for the same process.
                            processList.Add(process.ProcessName.ToLower());
                        }
                        catch (System.Exception exc)
                        {
                            // The session's process has exited: the device's other sessions are still read.
                            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "IsProcessInAudio DataProvider has exception: " + exc.Message);
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "IsProcessInAudio DataProvider has exception: " + exc.Message);
            }
            // Outside the try, so the device is disposed even when reading its sessions failed.
            deviceItem.Dispose();
        }

        // A process playing through two sessions or on two devices appears once.
        processList = processList.Distinct().ToList();

        Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
            "IsProcessInAudio DataProvider AudioProcessList: " + string.Join(",", processList));

        return processList;
    }

    /// <summary>
    /// Returns an empty list if enumeration fails, so GetAudioProcesses then reports no processes;
    /// the caller disposes each returned device.
    /// </summary>
    private List<MMDevice> GetAllOutPutDevices()
    {
        var devices = new List<MMDevice>();
        try
        {
            using (var enumerator = new MMDeviceEnumerator())
            {
                //Get All Output Devices
                foreach (var wasapi in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                {
                    devices.Add(wasapi);
                }
            }
        }
        catch (System.Exception exc)
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                "GetAllOutPutDevices has exception: " + exc.Message);
        }
        return devices;
    }
}

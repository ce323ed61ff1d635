// Stand-in for the vendor's contract and serialization utilities
// (Evritra.VantageService.Utilities.Contract, .SerializeUtil, Serializer, DisposeAction).
using System;
using System.IO;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.Contract
{
    public class Request
    {
        public string Contract { get; set; }

        public string Command { get; set; }

        public string Payload { get; set; }
    }

    public class Response
    {
        public uint ErrorCode { get; set; }

        public string ErrorDesc { get; set; }

        public string Payload { get; set; }

        public ResponseType Type { get; set; }

        public string ToJson() => JsonConvert.SerializeObject(this);
    }

    public enum ResponseType
    {
        MqttOnly,
        Request,
        Final,
    }

    public enum ErrorCodes : uint
    {
        Succeeded = 0,
    }
}

namespace Evritra.VantageService.Utilities
{
    public static class Serializer
    {
        public static T Deserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}

namespace Evritra.VantageService.Utilities.UpgradeHelper
{
    public sealed class DisposeAction : IDisposable
    {
        private readonly Action _action;

        public DisposeAction(Action action)
        {
            _action = action;
        }

        public void Dispose() => _action();
    }
}

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    public static class Serialization<T>
    {
        public static T FromJson(string json) => JsonConvert.DeserializeObject<T>(json);
    }

    public static class JsonUtil
    {
        public static string Prettify(string json) => JToken.Parse(json).ToString(Formatting.Indented);
    }
}

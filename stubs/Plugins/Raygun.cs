// Stands in for Mindscape.Raygun4Net: crash reports go to the Serilog log instead of the Raygun service.
using System;
using Mindscape.Raygun4Net.Messages;

namespace Mindscape.Raygun4Net.Messages
{
    public class RaygunIdentifierMessage
    {
        public RaygunIdentifierMessage(string user) { Identifier = user; }
        public string Identifier { get; }
    }
}

namespace Mindscape.Raygun4Net
{
    public class RaygunClient
    {
        RaygunClient(string apiKey) { ApiKey = apiKey; }

        /// <summary>The started client; a keyless one until the app starts it.</summary>
        public static RaygunClient Current { get; private set; } = new RaygunClient("");

        /// <summary>Starts the client with the app's key and makes it Current.</summary>
        public static RaygunClient Initialize(string apiKey) => Current = new RaygunClient(apiKey);

        public string ApiKey { get; }
        public RaygunIdentifierMessage UserInfo { get; set; }

        public void Send(Exception exception) =>
            Serilog.Log.Error(exception, "Raygun report for user {User}", UserInfo?.Identifier);
    }
}

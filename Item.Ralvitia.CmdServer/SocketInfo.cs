using System;
using System.Collections.Generic;
using Item.Ralvitia.ObjectService;

namespace Item.Ralvitia.CmdServer
{
    public class SocketInfo
    {
        public int SocketID;

        public bool IsVerified;

        // Input and script mode of this connection alone, so clients don't mix their lines.
        public string CommandBuild = "";
        public bool ScriptEntryMode = false;
        public bool DeleteQueue = false;
        public UInt32 ScriptRALVITIASerial = 0;
        public string ScriptCode = "";

        /// <summary>
        /// Keyed by object type, so this connection holds at most one subscription request per
        /// ComObjectType.
        /// </summary>
        public Dictionary<ComObjectType, SubscriptionRequest> SubscribedComObjects = new Dictionary<ComObjectType, SubscriptionRequest>();
    }
}

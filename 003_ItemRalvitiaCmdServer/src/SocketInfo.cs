using System.Collections.Generic;
using Item.Ralvitia.ObjectService;

namespace Item.Ralvitia.CmdServer
{
    public class SocketInfo
    {
        public int SocketID;

        public bool IsVerified;

        public Dictionary<ComObjectType, SubscriptionRequest> SubscribedComObjects = new Dictionary<ComObjectType, SubscriptionRequest>();
    }
}

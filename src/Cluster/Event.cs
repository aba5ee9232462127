/*
 * Describes what goes onto the cluster's queues. A MessageEventArgs carries either a record for
 * users or contacts, or a mail for the gateway, and an EventLog holds one row of the event log.
 */
using System;
using PELDEBEX.ServerCluster.Server;

namespace PELDEBEX.ServerCluster.Event
{
    public enum MessageType
    {
        UserMessage
    }

    /// <summary>A message for the message server (a record for users or contacts) or for the e-mail gateway (a mail).</summary>
    [Serializable]
    public class MessageEventArgs : EventArgs
    {
        public MessageType MessageType;
        public object Record;
        public MailMsgShort MailMsg;
        public Guid[] ToUserIds;
        public Guid[] ToContactIds;

        /// <summary>
        /// Leaves MailMsg, ToUserIds and ToContactIds null until they are set.
        /// </summary>
        public MessageEventArgs(MessageType messageType, object record)
        {
            MessageType = messageType;
            Record = record;
        }

        /// <summary>
        /// Leaves MessageType at its default, UserMessage, which is the enum's only member, and
        /// leaves Record null.
        /// </summary>
        public MessageEventArgs(MailMsgShort mailMsg)
        {
            MailMsg = mailMsg;
        }
    }
}

namespace PELDEBEX.ServerCluster.Event.EventLog
{
    public enum EventLogType
    {
        Project
    }

    /// <summary>One row of the cluster's event log.</summary>
    [Serializable]
    public class EventLog
    {
        public EventLogType Type;
        public string Action;
        public Guid UserId;
        public string UserName;
        public string ActionKey;
        public string EntityKey;
        public string EntityName;

        /// <summary>
        /// Takes all seven fields in their declared order. The four string parameters after userId
        /// share a type, so passing them in the wrong order still compiles.
        /// </summary>
        public EventLog(EventLogType type, string action, Guid userId, string userName, string actionKey, string entityKey, string entityName)
        {
            Type = type;
            Action = action;
            UserId = userId;
            UserName = userName;
            ActionKey = actionKey;
            EntityKey = entityKey;
            EntityName = entityName;
        }
    }
}

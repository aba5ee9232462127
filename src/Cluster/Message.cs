using PELDEBEX.ServerCluster.Event;
using PELDEBEX.ServerCluster.Stubs;

namespace PELDEBEX.ServerCluster.Message.Delegate
{
    public class ProcessMessage
    {
        /// <summary>Puts the message on the queue at that path.</summary>
        public static void SendMessage(string queuePath, string label, MessageEventArgs message)
        {
            new FolderQueue(queuePath).Send(label, message);
        }
    }
}

/*
 * Holds process-wide static settings, which the ProjectRequest constructor sets from the values
 * passed to instanceOf.
 */
namespace PELDEBEX.ServerCluster.Project
{
    public class Constants
    {
        public static bool SendNotifyEmail;
        public static string ContactEmail;
        public static string ToMsgServerQueuePath;
        public static string ToEmailGatewayQueuePath;
        public static bool SendUserNotifyEmail;
    }
}

namespace PELDEBEX.ServerCluster.Database
{
    /// <summary>
    /// Names of the connectionStrings entries in the host's config file.
    /// </summary>
    public static class Const
    {
        public const string AccessMsgManage = "MsgManage";

        public const string AccessMsgServer = "MsgServer";
    }
}

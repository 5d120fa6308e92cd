/*
 * Connection states reported by RemoteClient.Status for a remote client.
 */
namespace MediaMonkey_Remote_Library.Communication.Client
{
    public enum RemoteClientStatus
    {
        Offline,
        Blocked,
        Online,
        OnlineIssue
    }
}

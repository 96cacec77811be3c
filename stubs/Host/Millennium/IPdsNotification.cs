// Stand-in for the host's plug-in notification contract: the host calls Notification on its events
// (event name, event data as XML, custom text) and uses the returned text.
namespace Millennium.PDS.Contract
{
    public interface IPdsNotification
    {
        string Notification(string evento, string datiXml, string custom);
    }
}

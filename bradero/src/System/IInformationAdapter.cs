/*
 * Abstracts host queries for the IP address, operating system details and file properties.
 */
namespace bradero.System
{
    public interface IInformationAdapter {
        string GetIpAddress ();
        OSInformation GetOsInformation ();
        FileProperties GetFileProperties (string path);
    }
}

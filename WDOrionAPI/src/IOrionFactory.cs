/*
 * Builds an IOrion connection to the device at a given IP address string.
 */
namespace WDOrionAPI
{
    public interface IOrionFactory
    {
        IOrion Create(string ipAddress);
    }
}

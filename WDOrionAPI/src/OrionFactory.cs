/*
 * Creates a full Orion client for an IP address.
 */
namespace WDOrionAPI
{
    public class OrionFactory : IOrionFactory
    {
        public IOrion Create(string ipAddress)
        {
            return new Orion(ipAddress);
        }
    }
}

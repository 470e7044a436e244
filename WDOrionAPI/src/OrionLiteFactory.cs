using WDLog;

namespace WDOrionAPI
{
    /// <summary>
    /// Each OrionLite gets this factory's logger and timeout. An unset RestCallTimeout is infinite.
    /// </summary>
    public class OrionLiteFactory : IOrionFactory
    {
        public Logger Logger { get; set; }

        public int RestCallTimeout { get; set; } = System.Threading.Timeout.Infinite;

        public IOrion Create(string ipAddress)
        {
            return new OrionLite(ipAddress) { Logger = this.Logger, Timeout = this.RestCallTimeout };
        }
    }
}

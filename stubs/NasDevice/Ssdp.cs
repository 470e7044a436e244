// Stand-in for the NAS device: its SSDP side (M-SEARCH answers, NOTIFY alive/byebye) and the UPnP
// description document. Runs only when the stand-in is started with --ssdp.
using Microsoft.AspNetCore.Builder;

namespace NasDevice
{
    public class Ssdp
    {
        private readonly NasState _State;

        public Ssdp(NasState state)
        {
            _State = state;
        }

        public void Map(WebApplication app)
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}

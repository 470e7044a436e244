/*
 * Describes one discoverable device model for the discovery engines. The engines' Init methods
 * collect its model number and UPnP discovery URN from each DiscoverableDevice. The other
 * overrides return fixed names, links, a drive slot count and a minimum firmware version.
 */
using System;

namespace BriroTor
{
    public class MyBookLive : DiscoverableDevice
    {
        public override eDeviceModels Model
        {
            get { return eDeviceModels.MyBookLive; }
        }

        public override bool IsMyBookLive
        {
            get { return true; }
        }

        public override bool IsMinimumFirmwareVersionRequired
        {
            get { return true; }
        }

        public override Version MinimumFirmwareVersionRequired
        {
            get
            {
                // Parsed on first read and kept in the base field, so later reads return the same
                // Version object.
                if (_MinimumFirmwareVersionRequired == null)
                {
                    _MinimumFirmwareVersionRequired = new Version("2.32.0.0");
                }
                return _MinimumFirmwareVersionRequired; 
            }
        }

        public override string Name
        {
            get { return "My Book Live"; }
        }

        public override string ModelNumber
        {
            // Sent to both engines at Init; PingRestDiscoveryEngine passes only this value to its
            // discovery object.
            get { return "AP1NC"; }    
        }

        public override string ModelName
        {
            get { return "MyBookLive"; }
        }

        public override string UPnPDisoveryUri
        {
            // Paired by position with ModelNumber in the arrays that EnhancedDiscoveryEngine.Init
            // passes to the native side.
            get { return "urn:schemas-upnp-org:device:WdNAS:1"; }
        }

        public override string ShortName
        {
            get { return "mbl"; }
        }

        public override int DriveSlotCount
        {
            get { return 1; }
        }

        public override string UserManualURL
        {
            get { return @"http://products.vendor.example/?type=um&id=fmb_live";}
        }

        public override string WDSupportURL
        {
            get { return @"http://support.vendor.example/product/install.asp?groupid=902";}
        }

        public override string PrivacyPolicyURL
        {
            get { return @"http://products.vendor-store.example/?id=fmb_live&type=privacypolicy";}
        }

        public override string WDStoreURL
        {
            get { return @"http://products.vendor-store.example/?id=fmb_live&type=wdstore"; }
        }
    }
}

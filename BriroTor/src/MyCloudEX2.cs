/*
 * Declares a two-slot device model that requires a minimum firmware version. The engines gather
 * its model number and discovery URN at Init, and the other overrides return constant text.
 */
using System;

namespace BriroTor
{
    public class MyCloudEX2 : DiscoverableDevice
    {
        public override eDeviceModels Model
        {
            get { return eDeviceModels.MyCloudEX2; }
        }

        public override bool IsMyCloudEX2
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
                if (_MinimumFirmwareVersionRequired == null)
                {
                    _MinimumFirmwareVersionRequired = new Version("1.0.0");
                }
                return _MinimumFirmwareVersionRequired; 
            }
        }

        public override string Name
        {
            get { return "My Cloud EX2"; }
        }

        public override string ModelNumber
        {
            get { return "KC2A"; }
        }

        public override string ModelName
        {
            get { return "WDMyCloudEX2"; }
        }

        public override string UPnPDisoveryUri
        {
            // Matched with ModelNumber by position when EnhancedDiscoveryEngine builds its arrays.
            get { return "urn:schemas-wd-com:device:WdNAS-DEV_0092:1"; }
        }

        public override string ShortName
        {
            // Not read by either discovery engine.
            get { return "mcp2"; }
        }

        public override int DriveSlotCount
        {
            get { return 2; }
        }

        public override string UserManualURL
        {
            get { return @"http://products.vendor.example/?id=fmycloud_ex2&type=um"; }
        }

        public override string WDSupportURL
        {
            get { return @"http://support.vendor.example/?id=fmycloud_ex2&type=support"; }
        }

        public override string PrivacyPolicyURL
        {
            get { return @"http://products.vendor-store.example/?id=fmycloudex2&type=privacypolicy"; }
        }

        public override string WDStoreURL
        {
            get{ return @"http://products.vendor-store.example/?id=fmycloudex2&type=wdstore"; }
        }
    }
}

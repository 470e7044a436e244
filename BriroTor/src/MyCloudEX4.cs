/*
 * Supplies the constants for a four-slot device model. Its model number and discovery URN feed the
 * engines' Init, and its firmware floor is built lazily and marked as required because
 * IsMinimumFirmwareVersionRequired returns true.
 */
using System;

namespace BriroTor
{
    public class MyCloudEX4 : DiscoverableDevice
    {
        public override eDeviceModels Model
        {
            get { return eDeviceModels.MyCloudEX4; }
        }

        public override bool IsMyCloudEX4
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
                    // A four-part string, so Major, Minor, Build and Revision are all set; the
                    // Version is created once and then returned from the base field.
                    _MinimumFirmwareVersionRequired = new Version("1.2.7.0");
                }
                return _MinimumFirmwareVersionRequired; 
            }
        }

        public override string Name
        {
            get { return "My Cloud EX4"; }
        }

        public override string ModelNumber
        {
            // The only value PingRestDiscoveryEngine takes from this type.
            get { return "LT4A"; }
        }

        public override string ModelName
        {
            get { return "WDMyCloudEX4"; }
        }

        public override string UPnPDisoveryUri
        {
            // Handed to the native engine at the same index as ModelNumber.
            get { return "urn:schemas-wd-com:device:WdNAS-DEV_0083:1"; }    
        }

        public override string ShortName
        {
            get { return "mcp4"; }
        }

        public override int DriveSlotCount
        {
            // The largest slot count among the models in these files.
            get { return 4; }
        }

        public override string UserManualURL
        {
            get { return @"http://products.vendor.example/?id=fmycloud_ex4&type=um";}
        }

        public override string WDSupportURL
        {
            get { return @"http://products.vendor-store.example/?id=fmycloudex4&type=support";}
        }

        public override string PrivacyPolicyURL
        {
            get { return @"http://products.vendor-store.example/?id=fmycloudex4&type=privacypolicy";}
        }

        public override string WDStoreURL
        {
            get {return @"http://products.vendor-store.example/?id=fmycloudex4&type=wdstore";}
        }
    }
}

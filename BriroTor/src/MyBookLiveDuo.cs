/*
 * Supplies the fixed identity of a two-slot device model. EnhancedDiscoveryEngine.Init reads its
 * model number and discovery URN, and PingRestDiscoveryEngine.Init reads only its model number.
 * The remaining overrides return constant names, links and a firmware floor, and
 * IsMinimumFirmwareVersionRequired returns true for that floor.
 */
using System;

namespace BriroTor
{
    public class MyBookLiveDuo : DiscoverableDevice
    {
        public override eDeviceModels Model
        {
            get { return eDeviceModels.MyBookLiveDuo; }
        }

        public override bool IsMyBookLiveDuo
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
                // Created on first read and then reused from the base field on every later read.
                if (_MinimumFirmwareVersionRequired == null)
                {
                    _MinimumFirmwareVersionRequired = new Version("2.32.0.0");
                }
                return _MinimumFirmwareVersionRequired; 
            }
        }

        public override string Name
        {
            get { return "My Book Live Duo"; }
        }

        public override string ModelNumber
        {
            // Each DiscoverableDevice contributes one model number, so this model appears once in
            // the lists the engines build at Init.
            get { return "AP2NC"; }
        }

        public override string ModelName
        {
            get { return "MyBookLiveDuo"; }
        }

        public override string UPnPDisoveryUri
        {
            // Differs from the single-slot model's URN, so the native engine receives a separate
            // entry for this model.
            get { return "urn:schemas-upnp-org:device:WdNAS-AP2NC:1"; }
        }

        public override string ShortName
        {
            get { return "mbld"; }
        }

        public override int DriveSlotCount
        {
            get { return 2; }
        }

        public override string UserManualURL
        {
            get { return @"http://products.vendor.example/?type=um&id=fmb_liveduo";}
        }

        public override string WDSupportURL
        {
            get { return @"http://support.vendor.example/product/install.asp?groupid=903";}
        }

        public override string PrivacyPolicyURL
        {
            get { return @"http://products.vendor-store.example/?id=fmb_liveduo&type=privacypolicy";}
        }

        public override string WDStoreURL
        {
            get { return @"http://products.vendor-store.example/?id=fmb_liveduo&type=wdstore"; }
        }
    }
}

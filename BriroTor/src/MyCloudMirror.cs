/*
 * Defines a two-slot device model for discovery. Its model number and URN go to the engines at
 * Init, and it requires a minimum firmware version that is built lazily from a three-part string.
 */
using System;

namespace BriroTor
{
    public class MyCloudMirror : DiscoverableDevice
    {
        public override eDeviceModels Model
        {
            get { return eDeviceModels.MyCloudMirror; }
        }

        public override bool IsMyCloudMirror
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
                    // A three-part string, so Revision is -1; the Version is built on first read
                    // and reused afterwards.
                    _MinimumFirmwareVersionRequired = new Version("1.0.0");
                }
                return _MinimumFirmwareVersionRequired; 
            }
        }

        public override string Name
        {
            get { return "My Cloud Mirror"; }
        }

        public override string ModelNumber
        {
            // Goes into the model-number list of both engines, in the order the device types are
            // given to Init.
            get { return "BZVM"; }
        }

        public override string ModelName
        {
            get { return "WDMyCloudMirror"; }
        }

        public override string UPnPDisoveryUri
        {
            // Paired by index with ModelNumber in the native engine's arrays, so the two must
            // describe the same model.
            get { return "urn:schemas-wd-com:device:WdNAS-DEV_0094:1"; }
        }

        public override string ShortName
        {
            // A fixed label that neither discovery engine reads.
            get { return "mcm"; }
        }

        public override int DriveSlotCount
        {
            get { return 2; }
        }

        public override string UserManualURL
        {
            get { return @"http://products.vendor.example/?id=fmycloud_Mirror&type=um"; }
        }

        public override string WDSupportURL
        {
            get { return @"http://support.vendor.example/?id=fmycloud_Mirror&type=support"; }
        }

        public override string PrivacyPolicyURL
        {
            get { return @"http://products.vendor-store.example/?id=fmycloud_Mirror&type=privacypolicy"; }
        }

        public override string WDStoreURL
        {
            get { return @"http://products.vendor-store.example/?id=fmycloud_Mirror&type=wdstore"; }
        }
    }
}

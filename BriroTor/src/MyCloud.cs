/*
 * Gives the fixed identity of a single-slot device model to the discovery engines, which read its
 * model number and discovery URN at Init; its names and links are constants.
 */
namespace BriroTor
{
    public class MyCloud : DiscoverableDevice
    {
        public override eDeviceModels Model
        {
            get { return eDeviceModels.MyCloud; }
        }

        public override bool IsMyCloud
        {
            get { return true; }
        }

        /// <summary>
        /// Returns false here, and unlike most models in these files this class does not override
        /// MinimumFirmwareVersionRequired, so whatever the base class returns applies.
        /// </summary>
        public override bool IsMinimumFirmwareVersionRequired
        {
            get { return false; }
        }

        public override string Name
        {
            get { return "Vendor My Cloud"; }
        }

        public override string ModelNumber
        {
            // Lower case, unlike the other model numbers here; it goes to the engines exactly as
            // written.
            get { return "sq"; }
        }

        public override string ModelName
        {
            get { return "WDMyCloud"; }
        }

        public override string UPnPDisoveryUri
        {
            get { return "urn:schemas-wd-com:device:WdNAS-DEV_0064:1"; }
        }

        public override string ShortName
        {
            get { return "mc"; }
        }

        public override int DriveSlotCount
        {
            get { return 1;}
        }

        public override string UserManualURL
        {
            get { return @"http://products.vendor.example/?id=fmycloud&type=um"; }
        }

        public override string WDSupportURL
        {
            get { return @"http://products.vendor.example/?id=fmycloud&type=support";}
        }

        public override string PrivacyPolicyURL
        {
            get { return @"http://products.vendor-store.example/?id=fmycloud&type=privacypolicy";}
        }

        public override string WDStoreURL
        {
            get { return @"http://products.vendor-store.example/?id=fmycloud&type=wdstore";}
        }
    }
}

/*
 * Describes a single-slot device model with no firmware requirement. The engines take its model
 * number and discovery URN at Init, and the rest are fixed names and links.
 */
namespace BriroTor
{
    public class MyPassportWireless : DiscoverableDevice
    {
        public override eDeviceModels Model
        {
            get { return eDeviceModels.MyPassportWireless; }
        }

        public override bool IsMyPassportWireless
        {
            get { return true; }
        }

        /// <summary>
        /// Returns false, and this class does not override MinimumFirmwareVersionRequired.
        /// </summary>
        public override bool IsMinimumFirmwareVersionRequired
        {
            get { return false; }
        }

        public override string Name
        {
            get { return "Vendor My Passport Wireless"; }
        }

        public override string ModelNumber
        {
            // The only value PingRestDiscoveryEngine.Init reads from this type.
            get { return "AV1W"; }
        }

        public override string ModelName
        {
            // Contains spaces, unlike the other model names here.
            get { return "My Passport Wireless"; }
        }

        public override string UPnPDisoveryUri
        {
            // Passed to the native engine at the same index as ModelNumber.
            get { return "urn:schemas-wd-com:device:WdWifi-DEV_083C:1"; }
        }

        public override string ShortName
        {
            get { return "mpw"; }
        }

        public override int DriveSlotCount
        {
            get { return 1; }
        }

        public override string UserManualURL
        {
            get { return @"http://products.vendor.example/?id=fmypassportwireless&type=um"; }
        }

        public override string WDSupportURL
        {
            get { return @"http://products.vendor.example/?id=fmypassportwireless&type=support"; }
        }

        public override string PrivacyPolicyURL
        {
            get{ return @"http://products.vendor-store.example/?id=fmypassportwireless&type=privacypolicy"; }
        }

        public override string WDStoreURL
        {
            get { return @"http://products.vendor-store.example/?id=fmypassportwireless&type=wdstore"; }
        }

    }
}

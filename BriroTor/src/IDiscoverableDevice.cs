using System;
using System.Linq;

namespace BriroTor
{
    /// <summary>
    /// None is 0, the default value. The others number upward from 1 in order, so inserting or
    /// reordering shifts the value of every later member.
    /// </summary>
    public enum eDeviceModels { None = 0, MyBookLive, MyBookLiveDuo, MyCloud, MyCloudEX2, MyCloudEX4, MyCloudMirror, MyPassportWireless};
    /// <summary>
    /// Describes one device model: its capabilities, its identifiers for discovery matching and its
    /// dashboard links.
    /// </summary>
    public interface IDiscoverableDevice
    {
        eDeviceModels Model { get; }
        bool IsMyBookLive { get; }
        bool IsMyBookLiveDuo { get; }
        bool IsMyCloud { get; }
        bool IsMyCloudEX2 { get; }
        bool IsMyCloudEX4 { get; }
        bool IsMyCloudMirror { get; }
        bool IsMyPassportWireless { get; }
        bool IsFirstGeneration { get; }
        // raid configuration settings for the web ui device info setting
        bool IsSupportsRaidConfiguration { get; }
        int DriveSlotCount { get; }
        bool IsMinimumFirmwareVersionRequired { get; }
        Version MinimumFirmwareVersionRequired { get; }
        // public folder sharing path
        string PublicSharePath { get; }
        // name and model number values from the device info setting
        string Name { get; }
        /// <summary>
        /// Compared case-insensitively with a discovered device's model number as an alternative to
        /// the discovery URI.
        /// </summary>
        string ModelNumber { get; }

        // discovery tag to add or match when the UPnP.Device is created
        string UPnPDisoveryUri { get; }

        // short name for use in printf
        string ShortName { get; }

        // server param and culture name for creating the various web ui urls
        string OLCServer { get; set; }
        /// <summary>
        /// Settable together with OLCServer, because both feed into the web UI URLs below.
        /// </summary>
        string CultureName { get; set; }

        // urls used by the dashboard
        string OnlineLearningCenterURL { get; }
        string UserManualURL { get; }
        string WDSupportURL { get; }
        string WDSoftwareURL { get; }
        string WDStoreURL { get; }
        string PrivacyPolicyURL { get; }
        string UploadContent { get; }
        string BackUpMyFilesURL { get; }
        string AccessMobileURL { get; }
        string DownloadWDSoftwareURL { get; }
    }
}

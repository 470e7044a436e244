/*
 * Base for one kind of discoverable device. Subclasses supply names, model numbers, URLs and slot
 * counts, and override the matching Is… flag. This class derives generation and RAID support from
 * those flags and builds help and download links from OLCServer, ShortName and CultureName.
 * OLCServer and CultureName get defaults in the constructor and can be set afterwards.
 */
using System;

namespace BriroTor
{
    public abstract class DiscoverableDevice : IDiscoverableDevice
    {
        protected Version _MinimumFirmwareVersionRequired;

        public DiscoverableDevice()
        {
            OLCServer = "http://setup.example";
            CultureName = "en-US";
        }
        public abstract string Name { get; }
        public abstract string ModelNumber { get; }
        public abstract string ModelName { get; }
        public virtual eDeviceModels Model { get { return eDeviceModels.None; } }

        public virtual bool IsMyBookLive { get { return false; } }
        public virtual bool IsMyBookLiveDuo { get { return false; } }
        public virtual bool IsMyCloud { get { return false; } }
        public virtual bool IsMyCloudEX2 { get { return false; } }
        public virtual bool IsMyCloudEX4 { get { return false; } }
        public virtual bool IsMyCloudMirror { get { return false; } }
        public virtual bool IsMyPassportWireless { get { return false; } }
        public virtual bool IsMinimumFirmwareVersionRequired { get { return true; } }
        public virtual Version MinimumFirmwareVersionRequired
        {
            get
            {
                if (_MinimumFirmwareVersionRequired == null)
                {
                    _MinimumFirmwareVersionRequired = new Version("0.0.0.0");
                }
                return _MinimumFirmwareVersionRequired;
            }
        }
        public abstract string UPnPDisoveryUri { get; }
        public abstract string ShortName { get; }
        public abstract int DriveSlotCount { get; }

        public virtual string PublicSharePath { get { return "Public"; } }

        public string DeviceImagePath_Selected { get; set; }
        public string DeviceImagePath_NotSelected { get; set; }
        public string DeviceImagePath_Pressed { get; set; }
        public string DeviceImagePath_Rollover { get; set; }


        /// <summary>
        /// True only for subclasses that override IsMyBookLive or IsMyBookLiveDuo to return true;
        /// IsSupportsRaidConfiguration likewise depends on the EX2, EX4 and Mirror flags.
        /// </summary>
        public bool IsFirstGeneration
        {
            get { return this.IsMyBookLive || this.IsMyBookLiveDuo;  }
        }
        public bool IsSupportsRaidConfiguration
        {
            get { return this.IsMyCloudEX2 || IsMyCloudEX4 || this.IsMyCloudMirror;  }
        }

        public string OLCServer { get; set; }
        public string CultureName { get; set; }

        public abstract string UserManualURL { get; }

        public abstract string WDSupportURL { get; }

        /// <summary>
        /// Built on each read from the current OLCServer, ShortName and CultureName. With ShortName
        /// "abc" and the default culture, the part after OLCServer is
        /// "/?mod=product&amp;device=abc&amp;language=en-US".
        /// </summary>
        public virtual string OnlineLearningCenterURL
        {
            get { return OLCServer + "/?mod=product&" + DeviceParameter + "&" + LanguageParameter; }
        }

        public abstract string PrivacyPolicyURL { get; }

        public abstract string WDStoreURL { get; }

        /// <summary>
        /// Produces the same string as DownloadWDSoftwareURL below.
        /// </summary>
        public virtual string WDSoftwareURL
        {
            get { return OLCServer + "/?mod=download&" + DeviceParameter + "&" + LanguageParameter; }
        }

        /// <summary>
        /// Unlike the other links, this one carries no language parameter.
        /// </summary>
        public virtual string UploadContent
        {
            get { return OLCServer + "/?mod=faqs&faq=uploadMedia&" + DeviceParameter; }
        }

        public virtual string BackUpMyFilesURL
        {
            get { return OLCServer + "/?mod=faqs&faq=backItUp&" + DeviceParameter + "&" + LanguageParameter; }
        }

        public virtual string AccessMobileURL
        {
            get { return OLCServer + "/?mod=faqs&faq=accessContent&" + DeviceParameter + "&" + LanguageParameter; }
        }

        public virtual string DownloadWDSoftwareURL
        {
            get { return OLCServer + "/?mod=download&" + DeviceParameter + "&" + LanguageParameter; }
        }

        protected string DeviceParameter
        {
            get { return "device=" + ShortName; }
        }

        protected string LanguageParameter
        {
            get { return "language=" + CultureName; }
        }
    }
}

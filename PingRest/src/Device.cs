/*
 * Holds one discovered network device as an IP address plus an optional REST system-information
 * record, and exposes selected fields of that record as read-only string properties. When the
 * record is null, RESTFailed is true and every field property returns an empty string instead of
 * null. The copy constructor builds an independent record so the copy and its source can be
 * changed separately.
 */
using System;

namespace PingRest
{
    /// <summary>
    /// Encapsulates a device with REST information and IP information
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ipAddress">IP Address</param>
        /// <param name="restSysInfo">REST system information</param>
        public Device(string ipAddress, WDOrionAPI.Serializable.SystemInformation restSysInfo)
        {
            // Both values are stored as given; passing a null restSysInfo is how a device whose
            // REST lookup failed is represented.
            _IPAddress = ipAddress;
            _RestSysInfo = restSysInfo;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="device">Device to copy</param>
        public Device(Device device)
        {
            _IPAddress = CopyOrNull(device._IPAddress);
            // A null source record stays null, so the copy keeps the source's RESTFailed state.
            if (device._RestSysInfo != null)
            {
                // A fresh record is built rather than sharing the source's, and only the seven
                // fields this class reads are carried across.
                _RestSysInfo = new WDOrionAPI.Serializable.SystemInformation();
                _RestSysInfo.SerialNumber = CopyOrNull(device._RestSysInfo.SerialNumber);
                _RestSysInfo.ModelDescription = CopyOrNull(device._RestSysInfo.ModelDescription);
                _RestSysInfo.Manufacturer = CopyOrNull(device._RestSysInfo.Manufacturer);
                _RestSysInfo.ModelNumber = CopyOrNull(device._RestSysInfo.ModelNumber);
                _RestSysInfo.ModelName = CopyOrNull(device._RestSysInfo.ModelName);
                _RestSysInfo.MacAddress = CopyOrNull(device._RestSysInfo.MacAddress);
                _RestSysInfo.HostName = CopyOrNull(device._RestSysInfo.HostName);
            }
        }

        /// <summary>
        /// Copies a string, keeping null as null
        /// </summary>
        /// <param name="value">String to copy</param>
        /// <returns>Copy of the string or null</returns>
        private static string CopyOrNull(string value)
        {
            // String.Copy throws on null, so null is passed through unchanged instead of being
            // copied.
            return (value == null) ? null : String.Copy(value);
        }

        // Maps the rest system information keys to various more useful properties
        private string _IPAddress;
        public string IPAddress
        {
            get { return _IPAddress; }
        }

        /// <summary>
        /// Every property below checks this field for null before reading it.
        /// </summary>
        private WDOrionAPI.Serializable.SystemInformation _RestSysInfo;

        public string SerialNumber
        {
            get
            {
                // The empty-string fallback applies only when the whole record is missing; a
                // record whose SerialNumber is null still returns null here.
                if (_RestSysInfo != null)
                {
                    return _RestSysInfo.SerialNumber;
                }

                return "";
            }
        }

        public bool RESTFailed
        {
            get
            {
                // This is true only when no record exists, not when individual fields of the
                // record are empty.
                return (_RestSysInfo == null);
            }
        }

        public string ModelDescription
        {
            get
            {
                if (_RestSysInfo != null)
                {
                    return _RestSysInfo.ModelDescription;
                }

                return "";
            }
        }

        public string Manufacturer
        {
            get
            {
                if (_RestSysInfo != null)
                {
                    return _RestSysInfo.Manufacturer;
                }

                return "";
            }
        }

        public string ModelNumber
        {
            get
            {
                if (_RestSysInfo != null)
                {
                    return _RestSysInfo.ModelNumber;
                }

                return "";
            }
        }       

        public string HostName
        {
            get
            {
                if (_RestSysInfo != null)
                {
                    return _RestSysInfo.HostName;
                }

                return "";
            }
        }

        public string Type
        {
            get
            {
                if (_RestSysInfo != null)
                {
                    // Type is taken from the record's ModelName field, not its ModelNumber.
                    return _RestSysInfo.ModelName;
                }

                return "";
            }
        }

        public string MacAddress
        {
            get
            {
                if (_RestSysInfo != null)
                {
                    return _RestSysInfo.MacAddress;
                }

                return "";
            }
        }
    }
}

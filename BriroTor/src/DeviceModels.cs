/*
 * Maps model-name strings to the device classes that represent them, so a reported model can be
 * checked and its type looked up.
 */
using System.Collections.Generic;
using System;

namespace BriroTor
{
    public class DeviceModels
    {
        public static Dictionary<string, Type> ModelNames = new Dictionary<string, Type>()
        {
            { "MyBookLive", typeof(MyBookLive ) },
            { "MyBookLiveDuo", typeof(MyBookLiveDuo ) },
            { "WDMyCloud", typeof(MyCloud ) },
            { "WDMyCloudEX2", typeof(MyCloudEX2 ) },
            { "WDMyCloudEX4", typeof(MyCloudEX4 ) },
            { "WDMyCloudMirror", typeof(MyCloudMirror ) },
            { "MyPassportWireless", typeof(MyPassportWireless) }
        };

        public static bool IsKnownDeviceModel(string modelName)
        {
            return (!string.IsNullOrEmpty(modelName) && DeviceModels.ModelNames.ContainsKey(modelName));
        }

        /// <summary>
        /// Null or empty gives typeof(Object). A non-empty name not in the map gives null, because
        /// Dictionary.TryGetValue sets the out value to its default on a miss.
        /// </summary>
        public static Type GetDeviceType(string modelName)
        {
            Type deviceType = typeof(Object);
            if (!string.IsNullOrEmpty(modelName))
                DeviceModels.ModelNames.TryGetValue(modelName, out deviceType);

            return deviceType;
        }
    }
}

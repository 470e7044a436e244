// Stand-in for the NAS device: the device's identity and the state its REST API works on (in
// memory, and the files and folders under the storage folder; shares are its sub-folders).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace NasDevice
{
    public class NasUser
    {
        public string UserId;
        public string UserName;
        public string FullName;
        public string Password = string.Empty;
        public bool IsAdmin;
    }

    public class DeviceUser
    {
        public string Id;
        public string AuthCode;
        public string UserId;
        public string Email = string.Empty;
        public string Type = string.Empty;
        public string Name = string.Empty;
        public string Application = string.Empty;
        public string Dac;
        public long RegDate;
        public long DacExpiration;
        public bool Active;
    }

    public class ShareInfo
    {
        public string Description = string.Empty;
        public bool Public = true;
        public bool Remote = true;
        public string MediaServing = "none";
        public Dictionary<string, string> Access = new Dictionary<string, string>();
    }

    public class NasState
    {
        public const string SessionCookie = "nas_session";
        private int _NextId = 1;

        public NasState(string address, string storage, string modelName, string modelNumber)
        {
            Address = address;
            Storage = Path.GetFullPath(storage);
            Directory.CreateDirectory(Path.Combine(Storage, "Public"));
            ModelName = modelName ?? "WDMyCloudEX2";
            ModelNumber = modelNumber ?? "KC2A";
            // Identity derived from the address, so two stand-ins on two addresses differ.
            byte[] ip = System.Net.IPAddress.Parse(address).GetAddressBytes();
            SerialNumber = "WX" + BitConverter.ToString(ip).Replace("-", "");
            MacAddress = "00:90:a9:" + ip[1].ToString("x2") + ":" + ip[2].ToString("x2") + ":" + ip[3].ToString("x2");
            Udn = "uuid:" + new Guid(ip[0], (short)ip[1], (short)ip[2], 0, 0, 0, 0, 0, 0, 0, ip[3]);
            DeviceId = ((ip[1] << 16) | (ip[2] << 8) | ip[3]).ToString();
            Started = Now;
            // The drive count is inferred only from the model name ("Duo" or "EX2" gives 2, "EX4"
            // gives 4, anything else gives 1), whereas a real device reports the drives it
            // actually holds.
            Drives = (ModelName.EndsWith("Duo") || ModelName.Contains("EX2")) ? 2 : ModelName.Contains("EX4") ? 4 : 1;
            RaidMode = (Drives > 1) ? 1 : 0;
            Users.Add(new NasUser { UserId = NewId(), UserName = "admin", FullName = "Administrator", IsAdmin = true });
            foreach (string name in new[] { "WDSAFE", "alert", "data_volume_write", "firmware_update", "share", "system_state", "usb" })
            {
                Counts[name + "_update_count"] = 0;
            }
        }

        public string Address { get; private set; }
        public string Storage { get; private set; }
        public string ModelName { get; private set; }
        public string ModelNumber { get; private set; }
        public string HostName { get; set; } = "NasStandIn";
        public string Manufacturer { get; } = "NAS stand-in";
        public string SerialNumber { get; private set; }
        public string MacAddress { get; private set; }
        public string Udn { get; private set; }
        public string DeviceId { get; private set; }
        public long Started { get; private set; }
        public int Drives { get; private set; }

        public string Description = string.Empty;
        public string Wd2goServer = string.Empty;
        public bool EulaAccepted;
        public bool RemoteAccess;
        public Dictionary<string, string> Registration;
        public List<NasUser> Users = new List<NasUser>();
        public List<DeviceUser> DeviceUsers = new List<DeviceUser>();
        public Dictionary<string, string> Sessions = new Dictionary<string, string>();
        public Dictionary<string, ShareInfo> Shares = new Dictionary<string, ShareInfo>();
        public Dictionary<string, long> Counts = new Dictionary<string, long>();

        public string Firmware = "2.10.302";
        public string OfferedFirmware;
        public long LastUpgrade;
        public DateTime? UpdateStarted;
        public string UpdateVersion;
        public string AutoInstall = "disable";
        public ulong AutoInstallDay;
        public ulong AutoInstallHour;

        public int RaidMode;
        public DateTime? RaidStarted;
        public long RaidElapsed;

        public long ClockOffset;
        public bool Ntp = true;
        public string NtpServer0 = string.Empty;
        public string NtpServer1 = string.Empty;
        public string NtpServerUser = string.Empty;
        public string TimeZone = "UTC";

        /// <summary>
        /// Paths (relative to storage) that REST calls deleted or moved away, with the time, for metadb_info.
        /// </summary>
        public List<(string Path, long Time, bool IsDir)> Deleted = new List<(string Path, long Time, bool IsDir)>();

        /// <summary>
        /// Paths that REST calls wrote, with the time, for metadb_info.
        /// </summary>
        public Dictionary<string, long> Touched = new Dictionary<string, long>();
        public long LastDbUpdate;

        public static long Now
        {
            get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        }

        public static long Unix(DateTime utc)
        {
            return new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeSeconds();
        }

        public string NewId()
        {
            return (_NextId++).ToString();
        }

        public static string Random(int bytes)
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        }

        public void Count(string name)
        {
            Counts[name + "_update_count"]++;
        }

        public NasUser FindUser(string idOrName)
        {
            return Users.Find(u => u.UserId == idOrName) ?? Users.Find(u => u.UserName == idOrName);
        }

        public NasUser Admin
        {
            get { return Users.Find(u => u.IsAdmin); }
        }

        public DeviceUser AddDeviceUser(NasUser user, string email)
        {
            DeviceUser d = new DeviceUser { Id = NewId(), AuthCode = Random(16), UserId = user.UserId, Email = email ?? string.Empty, RegDate = Now };
            d.Dac = (BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4), 0) % 1000000000).ToString("D9");
            d.DacExpiration = d.RegDate + 48 * 3600;
            DeviceUsers.Add(d);
            return d;
        }

        /// <summary>
        /// The share names: the folders directly under the storage folder.
        /// </summary>
        public IEnumerable<string> ShareNames
        {
            get { return new DirectoryInfo(Storage).GetDirectories().Select(d => d.Name).Where(n => !n.StartsWith(".")).OrderBy(n => n, StringComparer.Ordinal); }
        }

        public bool HasShare(string name)
        {
            return !string.IsNullOrEmpty(name) && !name.Contains('/') && !name.StartsWith(".") && Directory.Exists(Full(name));
        }

        public ShareInfo Share(string name)
        {
            ShareInfo info;
            if (!Shares.TryGetValue(name, out info))
            {
                Shares[name] = info = new ShareInfo();
            }
            return info;
        }

        /// <summary>
        /// The absolute path of a path relative to storage ("Public/a/b.txt"); never outside storage.
        /// </summary>
        public string Full(string rel)
        {
            string full = Path.GetFullPath(Path.Combine(Storage, rel.Trim('/')));
            if (full != Storage && !full.StartsWith(Storage + Path.DirectorySeparatorChar))
            {
                throw new UnauthorizedAccessException(rel + " is outside the storage");
            }
            return full;
        }

        public string Rel(string full)
        {
            string rel = Path.GetRelativePath(Storage, full).Replace(Path.DirectorySeparatorChar, '/');
            return (rel == ".") ? string.Empty : rel;
        }

        /// <summary>
        /// The device's form of a path: "Public/a" is "/Public/a"; the storage root is "".
        /// </summary>
        public static string DevicePath(string rel)
        {
            rel = rel.Trim('/');
            return (rel.Length == 0) ? string.Empty : "/" + rel;
        }

        /// <summary>
        /// True when rel names something inside an existing share (not a share itself).
        /// </summary>
        public bool InShare(string rel)
        {
            string[] parts = rel.Trim('/').Split('/');
            return parts.Length > 1 && HasShare(parts[0]);
        }

        public void Written(string rel)
        {
            LastDbUpdate = Now;
            Touched[rel.Trim('/')] = LastDbUpdate;
            Count("data_volume_write");
        }

        public void Removed(string rel, bool isDir)
        {
            LastDbUpdate = Now;
            Deleted.Add((rel.Trim('/'), LastDbUpdate, isDir));
            Count("data_volume_write");
        }

        public static long MTime(string full)
        {
            return Unix(Directory.Exists(full) ? Directory.GetLastWriteTimeUtc(full) : File.GetLastWriteTimeUtc(full));
        }

        public static void SetMTime(string full, long mtime)
        {
            DateTime time = DateTimeOffset.FromUnixTimeSeconds(mtime).UtcDateTime;
            if (Directory.Exists(full))
            {
                Directory.SetLastWriteTimeUtc(full, time);
            }
            else
            {
                File.SetLastWriteTimeUtc(full, time);
            }
        }

        public static void Remove(string full)
        {
            if (Directory.Exists(full))
            {
                Directory.Delete(full, true);
            }
            else
            {
                File.Delete(full);
            }
        }

        public static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(from))
            {
                CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// Bytes of the files under a folder; with a category, only the files of that kind.
        /// </summary>
        public ulong Usage(string full, string category = null)
        {
            return (ulong)new DirectoryInfo(full).EnumerateFiles("*", SearchOption.AllDirectories)
                .Where(f => category == null || Category(f.Extension) == category).Sum(f => f.Length);
        }

        private static string Category(string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case ".mp4": case ".mkv": case ".avi": case ".mov": case ".wmv": case ".mpg":
                    return "video";
                case ".jpg": case ".jpeg": case ".png": case ".gif": case ".bmp": case ".tif":
                    return "photos";
                case ".mp3": case ".wav": case ".flac": case ".aac": case ".wma": case ".ogg":
                    return "music";
                default:
                    return "other";
            }
        }

        public DriveInfo Drive
        {
            get { return new DriveInfo(Storage); }
        }

        /// <summary>
        /// Percent of the running firmware update; at 100 the new version is installed.
        /// </summary>
        public int FirmwareProgress()
        {
            if (UpdateStarted == null)
            {
                return 0;
            }
            int percent = (int)Math.Min(100, (DateTime.UtcNow - UpdateStarted.Value).TotalMilliseconds / 30);
            if (percent == 100 && UpdateVersion != null)
            {
                Firmware = UpdateVersion;
                UpdateVersion = null;
                OfferedFirmware = null;
                LastUpgrade = Now;
                Count("firmware_update");
            }
            return percent;
        }

        /// <summary>
        /// Percent of the running RAID configuration; null when none runs.
        /// </summary>
        public int? RaidProgress()
        {
            if (RaidStarted == null)
            {
                return null;
            }
            RaidElapsed = (long)(DateTime.UtcNow - RaidStarted.Value).TotalSeconds;
            // As with firmware, the RAID job finishes after 3000 milliseconds, and only when this
            // method is called, while a real device's RAID configuration runs far longer and
            // completes on its own.
            int percent = (int)Math.Min(100, (DateTime.UtcNow - RaidStarted.Value).TotalMilliseconds / 30);
            if (percent == 100)
            {
                RaidStarted = null;
                Count("system_state");
                return null;
            }
            return percent;
        }

        public bool IsMyBookLive
        {
            get { return ModelName.StartsWith("MyBookLive"); }
        }
    }
}

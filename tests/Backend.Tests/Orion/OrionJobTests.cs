/*
 * Drives the Orion REST client and its factories against a NasStandIn process on one fixed
 * address, covering system facts, provisioning, sign-in, files, file contents, users, shares,
 * firmware, RAID and date and time. Each test starts its own device in a using block, so disposing
 * it stops the process and the next test sees fresh state and storage. Tests that need a signed-in
 * device user get one from DeviceUser, which asks a local client for device-user credentials and
 * builds a second client from them; the others use Orion.Create, which picks the client class from
 * the device model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using WDOrionAPI;
using WDOrionAPI.Concrete;
using WDOrionAPI.Serializable;
using Xunit;

namespace Backend.Tests.Orion
{
    using Orion = WDOrionAPI.Orion;

    /// <summary>
    /// Jobs 7-16: the device REST client against the NAS stand-in, a fresh device per test.
    /// </summary>
    public class OrionJobTests
    {
        private const string Ip = "10.99.0.10";
        private static readonly Uri Url = new Uri("http://" + Ip + "/");

        private static NasStandIn Start(string model = null)
        {
            // A null model passes no option, so the NasStandIn default model is used; any other
            // value becomes a --model argument.
            return new NasStandIn(Ip, (model == null) ? string.Empty : "--model " + model);
        }

        /// <summary>
        /// A client signed in as a fresh device user (GetDAC on the provisioned device).
        /// </summary>
        private static Orion DeviceUser()
        {
            // The local client serves only GetDAC and is disposed here, while the returned client
            // belongs to the caller.
            using (Orion local = new Orion(Ip))
            {
                DeviceUserDAC dac = local.GetDAC();
                return new Orion(Url, dac.DeviceUserId, dac.DeviceUserAuth);
            }
        }

        [Fact]
        public void Job7_SystemFacts()
        {
            using (Start())
            using (Orion o = Orion.Create(Ip))
            {
                // For the default model Create returns plain Orion; the MyBookLive model below
                // yields OrionMBL.
                Assert.Equal(typeof(Orion), o.GetType());
                SystemInformation info = o.GetSystemInformation();
                Assert.False(string.IsNullOrEmpty(info.ModelName));
                // The factories and OrionLite must read the same facts from the same device as the
                // full client.
                Assert.Equal(info.ModelName, new OrionLiteFactory() { RestCallTimeout = 5000 }.Create(Ip).GetSystemInformation().ModelName);
                Assert.Equal(info.ModelName, new OrionLite(Ip).GetSystemInformation().ModelName);
                Assert.Equal(info.SerialNumber, new OrionFactory().Create(Ip).GetSystemInformation().SerialNumber);
                Assert.NotNull(o.GetFirmwareVersion());
                Assert.False(string.IsNullOrEmpty(o.GetSystemState().Status));
                StorageUsage usage = o.GetStorageUsage();
                Assert.True(usage.Size > 0 && usage.Usage <= usage.Size);
                // GetInternetAccess reports access when given the device address and none when
                // called without one.
                Assert.True(o.GetInternetAccess(Ip));
                Assert.False(o.GetInternetAccess());
                Assert.False(string.IsNullOrEmpty(o.GetOwnerConfiguration().OwnerName));
                Assert.False(string.IsNullOrEmpty(o.GetDeviceID(Url)));
                Assert.NotNull(o.GetUpdateCounts().ShareCount);
                // CreateInstanceById maps the WdNAS device URN to OrionMBL and falls back to plain
                // Orion for an unknown id.
                Assert.IsType<OrionMBL>(Orion.CreateInstanceById("urn:schemas-upnp-org:device:WdNAS:1", Ip));
                Assert.Equal(typeof(Orion), Orion.CreateInstanceById("no such id", Url).GetType());
            }
            using (Start("MyBookLive"))
            {
                Assert.IsType<OrionMBL>(Orion.Create(Ip));
            }
        }

        [Fact]
        public void Job8_Provisioning()
        {
            foreach (string model in new[] { null, "MyBookLive" })
            {
                using (Start(model))
                using (Orion o = Orion.Create(Ip))
                {
                    using (Orion other = new Orion(Ip))
                    {
                        // A second client on the same device sees the change, so acceptance is
                        // held by the device, not by the client.
                        Assert.False(other.IsEULAAccepted());
                        o.AcceptEULA();
                        // Accepting a second time must not throw.
                        o.AcceptEULA();
                        Assert.True(other.IsEULAAccepted());
                    }
                    o.SetRemoteAccess(true);
                    Assert.True(o.IsRemoteAccessEnabled());
                    o.SetRemoteAccess(false);
                    Assert.False(o.IsRemoteAccessEnabled());

                    Assert.False(o.IsDeviceRegistered());
                    // RegisterDevice needs six fields; with three it throws ArgumentException.
                    Assert.Throws<ArgumentException>(() => o.RegisterDevice(new List<string>() { "GB", "en", "Ann" }));
                    o.RegisterDevice(new List<string>() { "GB", "en", "Ann", "Lee", "ann@example.com", "1" });
                    // A repeated registration must succeed as well.
                    o.RegisterDevice(new List<string>() { "GB", "en", "Ann", "Lee", "ann@example.com", "1" });
                    Assert.True(o.IsDeviceRegistered());

                    // The ampersand in the description has to survive the request and come back
                    // unchanged.
                    o.RenameHostname("admin", "", "nas2", "Second NAS & more");
                    DeviceDescription description = o.GetDeviceDescription("admin", "");
                    Assert.Equal("nas2", description.MachineName);
                    Assert.Equal("Second NAS & more", description.MachineDescription);
                    Assert.Equal("nas2", o.GetSystemInformation().HostName);
                    // A wrong password surfaces as a WebException rather than an empty result.
                    Assert.ThrowsAny<WebException>(() => o.GetDeviceDescription("admin", "wrong"));
                }
            }
        }

        [Fact]
        public void Job9_SignInAndDeviceUsers()
        {
            using (Start())
            {
                Orion local = new Orion(Ip);
                Assert.ThrowsAny<Exception>(() => local.LocalLogin("admin", "wrong"));
                Assert.False(local.LoginSuccess);
                // The failed sign-in above left LoginSuccess false; here the spaces around the
                // user name are trimmed, as LocalUsername shows.
                local.LocalLogin(" admin ", "");
                Assert.True(local.LoginSuccess);
                Assert.Equal("admin", local.LocalUsername);

                Orion user = DeviceUser();
                StringWriter metrics = new StringWriter();
                Assert.False(string.IsNullOrEmpty(user.Login(metrics)));
                // Login writes its request to the metrics writer, with the auth code as a query
                // parameter.
                Assert.Contains("device_user_auth_code=" + user.DeviceUserAuthCode, metrics.ToString());
                user.SetDeviceUser(1, "Laptop", "tests");
                Assert.Equal(Orion.CreateRemoteUserAccountResult.NewAccountCreated, user.CreateWD2goDeviceUser("ann@example.com", "", "Ann Lee"));
                // The device user is listed with the name set by SetDeviceUser and the admin user
                // name.
                Assert.Contains(user.GetDeviceUsers(), u => u.DeviceUserId == user.DeviceUserID && u.Name == "Laptop" && u.UserName == "admin");
                Assert.Contains(user.GetDeviceUserInfoList(), u => u.Email == "ann@example.com");
                DeviceUserInfo me = user.GetDeviceUserInfo();
                Assert.Equal("Laptop", me.Name);
                Assert.Equal("tests", me.Application);
                Assert.Equal("admin", me.UserName);

                // Cookie mode: the session cookie replaces the query credentials.
                using (Orion cookie = new Orion(Url, user.DeviceUserID, user.DeviceUserAuthCode) { UseCookies = true })
                {
                    metrics = new StringWriter();
                    Assert.NotNull(cookie.GetDirListing("Public", false, metrics));
                    // GetDirListing alone signs the cookie client in, so LoginSuccess is true
                    // without a Login call.
                    Assert.True(cookie.LoginSuccess);
                    Assert.DoesNotContain("device_user_auth_code", metrics.ToString());
                }

                // Disposing a client clears LoginSuccess.
                user.Dispose();
                Assert.False(user.LoginSuccess);
                local.Dispose();
                Assert.False(local.LoginSuccess);

                using (Orion stranger = new Orion(Url, user.DeviceUserID, "wrong"))
                {
                    Assert.ThrowsAny<WebException>(() => stranger.GetStorageUsage());
                    // The rejected request still records its HTTP status in LastHttpStatusCode.
                    Assert.True((int)stranger.LastHttpStatusCode >= 400);
                }
            }
        }

        [Fact]
        public void Job10_FilesAndFolders()
        {
            using (Start())
            using (Orion o = DeviceUser())
            {
                // Leading and trailing slashes are optional in paths, and creating an existing
                // folder again does not throw.
                o.CreateDirectory("/Public/docs/");
                o.CreateDirectory("Public/docs");
                byte[] data = Encoding.UTF8.GetBytes("hello");
                o.PutRange("Public/docs/a.txt", 0, data, data.Length);

                FileComponent listed = Assert.Single(o.GetDirListing("Public/docs").Files);
                Assert.Equal("a.txt", listed.Name);
                Assert.Equal(5UL, listed.Size);
                // UpdateFileModifiedTime returns the time the device stored.
                Assert.Equal(1000000u, o.UpdateFileModifiedTime("/Public/docs/a.txt", 1000000));
                MetaFileInfo info = o.GetFileInfo("Public/docs/a.txt");
                Assert.Equal("a.txt", info.Name);
                Assert.Equal(1000000u, info.Modified);

                o.CopyFile("Public/docs/a.txt", "Public/docs/b.txt");
                o.MoveFile("Public/docs/b.txt", "Public/c.txt");
                // GetFileInfo gives null for a missing file rather than throwing, as GetDirListing
                // does for a missing folder.
                Assert.Null(o.GetFileInfo("Public/docs/b.txt"));
                Assert.Equal(5UL, o.GetFileInfo("Public/c.txt").Size);
                o.DeleteFile("Public/c.txt");
                // Deleting an already deleted file must not throw; the same holds for folders
                // further down.
                o.DeleteFile("Public/c.txt");
                Assert.Null(o.GetFileInfo("Public/c.txt"));

                o.CopyDirectory("Public/docs", "Public/copy");
                o.MoveDirectory("Public/copy", "Public/moved");
                Assert.Null(o.GetDirListing("Public/copy"));
                Assert.Equal("a.txt", Assert.Single(o.GetDirListing("/Public/moved/").Files).Name);
                Assert.Contains(o.GetDirListing("Public").Directories, d => d.Name == "moved");
                Assert.Equal(2000000u, o.UpdateDirectoryModifiedTime("Public/moved", 2000000));
                Assert.Equal(2000000u, o.GetDirInfo("Public/moved").Modified);

                MetaDbInfo db = o.GetInfo("Public");
                // GetInfo walks subfolders: a.txt is counted once under docs and once under moved.
                Assert.Equal(2, db.Files.Count(f => f.Name == "a.txt"));
                Assert.Contains(db.Directories, d => d.Name == "moved");
                // LastPollTime takes the GeneratedTime of the latest GetInfo result.
                Assert.Equal((uint)db.GeneratedTime, o.LastPollTime);

                o.DeleteDirectory("Public/moved");
                o.DeleteDirectory("Public/moved");
                Assert.Null(o.GetDirListing("Public/moved"));
            }
        }

        [Fact]
        public void Job11_FileContents()
        {
            using (Start())
            using (Orion o = DeviceUser())
            {
                byte[] data = new byte[10000];
                new Random(11).NextBytes(data);
                // The file is written in two ranges, 6000 bytes at offset 0 and 4000 at offset
                // 6000; the last argument of the second call sets the modified time.
                o.PutRange("Public/big.bin", 0, data, 6000);
                o.PutRange("Public/big.bin", 6000, data.Skip(6000).ToArray(), 4000, 1234567);
                Assert.Equal(1234567u, o.GetFileInfo("Public/big.bin").Modified);

                byte[] back = new byte[10000];
                // GetRange returns the number of bytes read, here all 10000.
                Assert.Equal(10000, o.GetRange("Public/big.bin", 0, back, 10000));
                Assert.Equal(data, back);
                byte[] part = new byte[3];
                Assert.Equal(3, o.GetRange("/Public/big.bin", 100, part, 3));
                Assert.Equal(data.Skip(100).Take(3).ToArray(), part);
                // Reading at offset 20000, past the 10000-byte end, returns 0 and leaves status
                // 416 in LastHttpStatusCode.
                Assert.Equal(0, o.GetRange("Public/big.bin", 20000, part, 3));
                Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, o.LastHttpStatusCode);
            }
        }

        [Fact]
        public void Job12_Users()
        {
            using (Start())
            using (Orion o = DeviceUser())
            {
                Assert.Equal(Orion.CreateOrRenameUserResult.Successful, o.CreateUser("bob", "Bob"));
                Assert.Equal(Orion.CreateOrRenameUserResult.FailedBecauseUsernameAlreadyExists, o.CreateUser("bob", "Bob"));
                Assert.Equal(Orion.CreateOrRenameUserResult.Successful, o.UpdateUser("bob", "rob", "Rob"));
                // An empty new name keeps the user name and changes only the full name.
                Assert.Equal(Orion.CreateOrRenameUserResult.Successful, o.UpdateUser("rob", "", "Robert"));
                Assert.Equal(Orion.CreateOrRenameUserResult.FailedBecauseUsernameAlreadyExists, o.UpdateUser("rob", "admin", "Admin"));
                // A user that does not exist maps to the unknown-error result, not to a dedicated
                // one.
                Assert.Equal(Orion.CreateOrRenameUserResult.FailedBecauseUnknownError, o.UpdateUser("nobody", "", "No One"));

                Assert.Contains(o.GetUsers(), u => u.UserName == "admin" && u.IsAdmin);
                User rob = o.GetUserInfo("rob");
                Assert.Equal("Robert", rob.FullName);
                Assert.Equal(Orion.CreateOrRenameUserResult.Successful, o.CreateUser("tom", "Tom & Jerry"));
                // The ampersand in the full name round-trips too.
                Assert.Equal("Tom & Jerry", o.GetUserInfo("tom").FullName);
                Assert.False(rob.IsAdmin);
                // GetUserInfo accepts either a user name or a user id.
                Assert.Equal("rob", o.GetUserInfo(rob.UserId).UserName);
            }
        }

        [Fact]
        public void Job13_Shares()
        {
            using (Start())
            using (Orion o = DeviceUser())
            {
                Assert.Contains(o.GetShareNames(), s => s.ShareName == "Public");
                o.CreateUser("bob", "Bob");
                // The share count is read before creating a share so the increase can be checked.
                long? shareCount = o.GetUpdateCounts().ShareCount;

                o.CreateShare("Media #1", "admin", true, "Films");
                Share media = o.GetShare("Media #1");
                Assert.True(media.PublicAccess && media.RemoteAccess);
                Assert.Equal("Films", media.Description);
                Assert.True(o.GetUpdateCounts().ShareCount > shareCount);

                // Access given as lower-case ro comes back as RO, so the device upper-cases it.
                o.CreateShare("Bob", "bob", false, null, "ro");
                ShareAccess bob = Assert.Single(o.GetShareAccess("Bob").ShareAccesses);
                Assert.Equal("bob", bob.UserName);
                Assert.Equal("RO", bob.Access);
                // A null access level grants read-write.
                o.SetShareAccess("Bob", o.GetUserInfo("admin").UserId, null);
                Assert.Contains(o.GetShareAccess("Bob").ShareAccesses, a => a.UserName == "admin" && a.Access == "RW");
                o.SetShareAccess("Bob", o.GetUserInfo("bob").UserId, "rw");
                Assert.Equal("RW", o.GetShare("Bob").ShareAccesses.Single(a => a.UserName == "bob").Access);

                string[] names = o.GetShares().Select(s => s.ShareName).ToArray();
                Assert.Contains("Media #1", names);
                Assert.Contains("Bob", names);
                o.DeleteShare("Media #1");
                // Deleting a missing share must not throw, and both share lookups return null
                // afterwards.
                o.DeleteShare("Media #1");
                Assert.Null(o.GetShare("Media #1"));
                Assert.Null(o.GetShareAccess("Media #1"));
            }
        }

        [Fact]
        public void Job14_Firmware()
        {
            foreach (string model in new[] { null, "MyBookLive" })
            {
                using (Start(model))
                using (Orion o = Orion.Create(Ip))
                {
                    Version version = o.GetFirmwareVersion();
                    Assert.True(o.RetrieveFirmwareUpdateInformationFromUpdateServer());
                    FirmwareUpdateInformation info = o.GetCachedFirmwareUpdateInformation();
                    // ToString(3) keeps major, minor and build, so the package version only has to
                    // start with those three parts.
                    Assert.StartsWith(version.ToString(3), info.CurrentFirmware.Package.Version);
                    Assert.True(o.StartFirmwareUpdate("http://10.99.0.1/firmware.deb"));
                    Assert.False(string.IsNullOrEmpty(o.GetFirmwareUpdateProgress().Status));

                    // Day and hour go in as strings and come back as unsigned numbers.
                    o.SetAutoUpdateFirmware(true, "admin", "", "3", "4");
                    FirmwareUpdateConfig config = o.GetAutoUpdateFirmware();
                    Assert.Equal("enable", config.AutoInstall);
                    Assert.Equal(3UL, config.AutoInstallDay);
                    Assert.Equal(4UL, config.AutoInstallHour);
                }
            }
        }

        [Fact]
        public void Job15_Raid()
        {
            using (Start())
            using (Orion o = DeviceUser())
            {
                Assert.False(string.IsNullOrEmpty(o.GetRaidConfiguration().Status));
                Assert.True(o.SetRaidConfiguration(1));
                RaidDrivesStatus drives = o.GetRaidDrivesStatus();
                Assert.NotEmpty(drives.Drives);
                Assert.All(drives.Drives, d => Assert.False(string.IsNullOrEmpty(d.SerialNumber)));
                Assert.False(string.IsNullOrEmpty(o.GetUserRaidStatus().Stage));
            }
        }

        [Fact]
        public void Job16_DateAndTime()
        {
            foreach (string model in new[] { null, "MyBookLive" })
            {
                using (Start(model))
                using (Orion o = Orion.Create(Ip))
                {
                    TimeZones zones = o.GetTimeZones("admin", "");
                    // At least two zones are needed because the test switches to the second one.
                    Assert.True(zones.Count > 1);
                    DateTimeConfiguration config = o.GetDateTimeConfiguration("admin", "");
                    config.NtpService = "false";
                    config.NtpServer0 = "ntp.test";
                    config.TimeZoneName = zones[1].Name;
                    o.SetDateTimeConfiguration(config, "admin", "");

                    // The change is checked on a configuration read back from the device, not on
                    // the object just sent.
                    DateTimeConfiguration back = o.GetDateTimeConfiguration("admin", "");
                    Assert.Equal("false", back.NtpService);
                    Assert.Equal("ntp.test", back.NtpServer0);
                    Assert.Equal(zones[1].Name, back.TimeZoneName);
                }
            }
        }
    }
}

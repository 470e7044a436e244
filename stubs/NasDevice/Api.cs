// Stand-in for the NAS device: its REST API under /api/1.0/rest/, one route table over NasState,
// answering in the XML element order the client reads, or JSON where it asks format=json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace NasDevice
{
    /// <summary>
    /// One REST call: the verb (rest_method overrides the HTTP one), the decoded path after the
    /// resource name, the query and form values, an uploaded file and who makes the call.
    /// </summary>
    public class Call
    {
        public HttpContext Context;
        public string Resource;
        public string Verb;
        public string Path;
        public Dictionary<string, string> Args = new Dictionary<string, string>();
        public byte[] Upload;
        public NasUser User;
        public DeviceUser DeviceUser;
        public string Session;

        public string this[string name]
        {
            get { string value; return Args.TryGetValue(name, out value) ? value : null; }
        }
    }

    public class Api
    {
        private const string Prefix = "/api/1.0/rest/";
        private readonly NasState _State;
        private readonly Dictionary<string, Func<Call, IResult>> _Routes;

        public Api(NasState state)
        {
            NasState s = _State = state;
            _Routes = new Dictionary<string, Func<Call, IResult>>
            {
                ["GET version"] = c => { s.FirmwareProgress(); return Xml("version", X("firmware", s.Firmware)); },
                ["GET system_information"] = c => SystemInformation(),
                ["GET system_state"] = c => SystemState(),
                ["GET internet_access"] = c => Xml("internet_access", X("connectivity", c.Path == s.Address || c.Path == "127.0.0.1")),
                ["GET owner_configuration"] = c => Xml("owner_configuration", X("owner_name", s.Admin.UserName), X("fullname", s.Admin.FullName), X("empty_passwd", s.Admin.Password.Length == 0)),
                ["GET storage_usage"] = c => StorageUsage(),
                ["GET port_test"] = c => Xml("port_test", X("deviceid", s.DeviceId)),
                ["GET update_counts"] = c => Json(new { update_counts = s.Counts }),
                ["GET eula_acceptance"] = c => s.EulaAccepted ? Xml("eula_acceptance", X("accepted", "yes")) : Error(404, "eula_acceptance", "EULA not accepted"),
                ["POST eula_acceptance"] = c => Set("eula_acceptance", "system_state", () => s.EulaAccepted = Yes(c["accepted"], "yes") ?? throw Bad("accepted must be yes")),
                ["GET device"] = c => Device(),
                ["PUT device"] = c => Set("device", "system_state", () => s.RemoteAccess = Yes(c["remote_access"], "true", "false") ?? throw Bad("remote_access must be true or false")),
                ["GET device_description"] = c => Xml("device_description", X("machine_name", s.HostName), X("machine_desc", s.Description)),
                ["PUT device_description"] = c => Set("device_description", "system_state", () => { s.HostName = Required(c, "machine_name"); s.Description = c["machine_desc"] ?? s.Description; }),
                ["GET device_registration"] = c => Xml("device_registration", X("registered", (s.Registration != null) ? "yes" : "no")),
                ["POST device_registration"] = Register,
                ["GET local_login"] = LocalLogin,
                ["GET login"] = Login,
                ["GET logout"] = Logout,
                ["POST device_user"] = AddDeviceUser,
                ["GET device_user"] = DeviceUsers,
                ["PUT device_user"] = SetDeviceUser,
                ["GET users"] = Users,
                ["POST users"] = AddUser,
                ["PUT users"] = SetUser,
                ["GET share_names"] = c => Xml("share_names", s.ShareNames.Select(n => X("share", X("share_name", n), X("usb_handle", string.Empty)))),
                ["GET shares"] = Shares,
                ["POST shares"] = AddShare,
                ["DELETE shares"] = DeleteShare,
                ["GET share_access"] = c => s.HasShare(c.Path) ? Json(new { share_access_list = new { share_name = c.Path, share_access = Access(c.Path) } }) : Error(404, "share_access", "No share " + c.Path),
                ["POST share_access"] = SetShareAccess,
                ["PUT share_access"] = SetShareAccess,
                ["GET dir"] = ListDir,
                ["POST dir"] = MakeDir,
                ["PUT dir"] = Change,
                ["DELETE dir"] = Delete,
                ["GET file"] = FileInfo,
                ["PUT file"] = Change,
                ["DELETE file"] = Delete,
                ["GET file_contents"] = ReadFile,
                ["PUT file_contents"] = WriteFile,
                ["GET metadb_info"] = MetaDb,
                ["GET firmware_info"] = c => FirmwareInfo(),
                ["PUT firmware_info"] = c => Set("firmware_info", "firmware_update", () => s.OfferedFirmware = s.OfferedFirmware ?? NextVersion(s.Firmware)),
                ["GET firmware_update"] = c => FirmwareUpdate(),
                ["PUT firmware_update"] = StartUpdate,
                ["GET firmware_update_configuration"] = c => Xml("firmware_update_configuration", X("auto_install", s.AutoInstall), X("auto_install_day", s.AutoInstallDay), X("auto_install_hour", s.AutoInstallHour)),
                ["PUT firmware_update_configuration"] = SetAutoUpdate,
                ["GET raid_configuration"] = c => RaidConfiguration(),
                ["POST raid_configuration"] = SetRaid,
                ["GET raid_drives_status"] = c => RaidDrivesStatus(),
                ["GET user_raid_status"] = c => { int? p = s.RaidProgress(); return Xml("user_raid_status", X("raid_status", (p == null) ? "GOOD" : "REBUILDING"), X("raid_rebuilding_progress", p ?? 100)); },
                ["GET date_time_configuration"] = c => DateTimeConfiguration(),
                ["PUT date_time_configuration"] = SetDateTime,
                ["GET time_zones"] = c => Xml("time_zones", TimeZoneInfo.GetSystemTimeZones().Select(z => X("time_zone", X("name", z.Id), X("description", z.DisplayName)))),
            };
        }

        public void Map(WebApplication app)
        {
            app.Map(Prefix + "{**rest}", Handle);
        }

        private async Task Handle(HttpContext context)
        {
            HttpRequest request = context.Request;
            Call c = new Call { Context = context };
            foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> q in request.Query)
            {
                c.Args[q.Key] = q.Value.ToString();
            }
            if (request.HasFormContentType)
            {
                IFormCollection form = await request.ReadFormAsync();
                foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> f in form)
                {
                    c.Args[f.Key] = f.Value.ToString();
                }
                if (form.Files.Count > 0)
                {
                    using (MemoryStream upload = new MemoryStream())
                    {
                        await form.Files[0].CopyToAsync(upload);
                        c.Upload = upload.ToArray();
                    }
                }
            }
            // The raw target keeps %2F, so "file/Public%2Fa.txt" is resource "file", path "Public/a.txt".
            string raw = context.Features.Get<IHttpRequestFeature>().RawTarget.Split('?')[0].Substring(Prefix.Length);
            int slash = raw.IndexOf('/');
            string resource = c.Resource = (slash < 0) ? raw : raw.Substring(0, slash);
            c.Path = (slash < 0) ? string.Empty : Uri.UnescapeDataString(raw.Substring(slash + 1)).Trim('/');
            c.Verb = (c["rest_method"] ?? request.Method).ToUpperInvariant();

            IResult result;
            lock (_State)
            {
                try
                {
                    result = Authenticate(c, resource) ?? Route(c, resource);
                }
                catch (ArgumentException e)
                {
                    result = Error(400, resource, e.Message);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    result = Error(500, resource, e.Message);
                }
            }
            await result.ExecuteAsync(context);
        }

        /// <summary>
        /// Refuses a call whose device user, owner password or session cookie does not match one
        /// the device knows; calls without any of them are let through (semi-private mode).
        /// </summary>
        private IResult Authenticate(Call c, string resource)
        {
            if (c["device_user_id"] != null)
            {
                c.DeviceUser = _State.DeviceUsers.Find(d => d.Id == c["device_user_id"] && d.AuthCode == c["device_user_auth_code"]);
                if (c.DeviceUser == null)
                {
                    return Error(401, resource, "Device user " + c["device_user_id"] + " is not authorized");
                }
                c.User = _State.FindUser(c.DeviceUser.UserId);
            }
            if (c["owner"] != null)
            {
                NasUser owner = _State.Users.Find(u => u.UserName == c["owner"] && u.IsAdmin);
                string password = null;
                try
                {
                    password = Encoding.ASCII.GetString(Convert.FromBase64String(c["pw"] ?? string.Empty));
                }
                catch (FormatException)
                {
                }
                if (owner == null || owner.Password != password)
                {
                    return Error(401, resource, "Owner name or password is wrong");
                }
                c.User = c.User ?? owner;
            }
            string session = c.Context.Request.Cookies[NasState.SessionCookie];
            string userId;
            if (session != null && _State.Sessions.TryGetValue(session, out userId))
            {
                c.Session = session;
                c.User = c.User ?? _State.FindUser(userId);
            }
            else if (session != null && c.DeviceUser == null)
            {
                return Error(401, resource, "Session has ended");
            }
            return null;
        }

        private IResult Route(Call c, string resource)
        {
            Func<Call, IResult> route;
            if (_Routes.TryGetValue(c.Verb + " " + resource, out route))
            {
                return route(c);
            }
            bool known = _Routes.Keys.Any(k => k.EndsWith(" " + resource));
            return Error(known ? 405 : 404, resource, "No " + c.Verb + " " + resource);
        }

        #region Replies

        private static XElement X(string name, params object[] content)
        {
            return new XElement(name, content);
        }

        private static IResult Xml(string root, params object[] content)
        {
            return Reply(200, X(root, content));
        }

        private static IResult Reply(int status, XElement root)
        {
            return Results.Content("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root, "application/xml", Encoding.UTF8, status);
        }

        private static IResult Success(string root, int status = 200, params object[] more)
        {
            return Reply(status, X(root, X("status", "success"), more));
        }

        private static IResult Error(int status, string root, string message)
        {
            return Reply(status, X(root, X("error_code", status), X("error_message", message)));
        }

        private static IResult Json(object value)
        {
            return Results.Content(JsonSerializer.Serialize(value), "application/json", Encoding.UTF8);
        }

        /// <summary>
        /// Changes state, counts the change under its update count and answers success.
        /// </summary>
        private IResult Set(string root, string count, Action change)
        {
            change();
            _State.Count(count);
            return Success(root);
        }

        private static ArgumentException Bad(string message)
        {
            return new ArgumentException(message);
        }

        private static string Required(Call c, string name)
        {
            return string.IsNullOrEmpty(c[name]) ? throw Bad(name + " is required") : c[name];
        }

        /// <summary>
        /// True for the yes word, false for the no word (case-insensitive), null for anything else.
        /// </summary>
        private static bool? Yes(string value, string yes, string no = null)
        {
            return string.Equals(value, yes, StringComparison.OrdinalIgnoreCase) ? true : (no != null && string.Equals(value, no, StringComparison.OrdinalIgnoreCase)) ? false : (bool?)null;
        }

        private static bool IsTrue(string value)
        {
            return Yes(value, "true") == true;
        }

        private static long Number(Call c, string name)
        {
            long value;
            return long.TryParse(c[name], out value) && value >= 0 ? value : throw Bad(name + " must be a number");
        }

        #endregion Replies

        #region System

        private IResult SystemInformation()
        {
            NasState s = _State;
            return Xml("system_information", X("manufacturer", s.Manufacturer), X("manufacturer_url", string.Empty),
                X("model_description", "Network storage, " + s.Drives + " drive(s)"), X("model_name", s.ModelName), X("model_url", string.Empty),
                X("model_number", s.ModelNumber), X("host_name", s.HostName), X("capacity", s.Drive.TotalSize),
                X("serial_number", s.SerialNumber), X("master_drive_serial_number", s.SerialNumber + "-1"), X("mac_address", s.MacAddress),
                X("uuid", s.Udn.Substring(5)), X("wd2go_server", s.Wd2goServer),
                X("dlna_server", s.Shares.Values.Any(i => i.MediaServing != "none") ? s.HostName : string.Empty));
        }

        private IResult SystemState()
        {
            NasState s = _State;
            string status = (s.FirmwareProgress() is int p && p > 0 && s.UpdateVersion != null) ? "upgrading" : (s.RaidProgress() != null) ? "configuring" : "ready";
            DriveInfo drive = s.Drive;
            return Xml("system_state", X("status", status), X("temperature", "good"), X("smart", "good"), X("volume", "good"),
                X("free_space", (drive.AvailableFreeSpace * 20 < drive.TotalSize) ? "low" : "good"), X("reported_status", status));
        }

        private IResult StorageUsage()
        {
            NasState s = _State;
            string[] categories = { "video", "photos", "music", "other" };
            return Xml("storage_usage", X("size", s.Drive.TotalSize), X("usage", s.Usage(s.Storage)),
                categories.Select(k => X(k, s.Usage(s.Storage, k))),
                X("shares", s.ShareNames.Select(n => X("share", X("sharename", n), X("usage", s.Usage(s.Full(n))), categories.Select(k => X(k, s.Usage(s.Full(n), k)))))));
        }

        private IResult Device()
        {
            NasState s = _State;
            return Xml("device", X("device_id", s.DeviceId), X("device_type", s.ModelNumber), X("communication_status", s.RemoteAccess ? "enabled" : "disabled"),
                X("remote_access", s.RemoteAccess), X("local_ip", s.Address), X("default_ports_only", true), X("manual_port_forward", false),
                X("manual_external_http_port", string.Empty), X("manual_external_https_port", string.Empty), X("internal_port", 80), X("internal_ssl_port", 443));
        }

        private IResult Register(Call c)
        {
            if (_State.Registration != null)
            {
                return Error(403, "device_registration", "Device already registered");
            }
            Required(c, "email");
            _State.Registration = new[] { "country", "lang", "first", "last", "email", "option" }.ToDictionary(k => k, k => c[k] ?? string.Empty);
            _State.Count("system_state");
            return Success("device_registration", 201);
        }

        #endregion System

        #region Sign-in and device users

        private void StartSession(Call c, NasUser user)
        {
            string session = NasState.Random(16);
            _State.Sessions[session] = user.UserId;
            c.Context.Response.Cookies.Append(NasState.SessionCookie, session, new CookieOptions { Path = "/", HttpOnly = true });
        }

        private IResult LocalLogin(Call c)
        {
            NasUser user = _State.Users.Find(u => u.UserName == c["username"] && u.Password == (c["password"] ?? string.Empty));
            if (user == null)
            {
                return Error(401, "local_login", "User name or password is wrong");
            }
            StartSession(c, user);
            return Success("local_login", 200, X("wd2go_server", _State.Wd2goServer));
        }

        private IResult Login(Call c)
        {
            if (c.DeviceUser == null)
            {
                return Error(401, "login", "device_user_id and device_user_auth_code are required");
            }
            c.DeviceUser.Active = true;
            StartSession(c, c.User);
            return Success("login", 200, X("user_id", c.DeviceUser.UserId));
        }

        private IResult Logout(Call c)
        {
            if (c.Session != null)
            {
                _State.Sessions.Remove(c.Session);
                c.Context.Response.Cookies.Delete(NasState.SessionCookie, new CookieOptions { Path = "/" });
            }
            return Success("logout");
        }

        /// <summary>
        /// With an email, adds a device user for that email (403 when it has one); without, issues a
        /// new device user and its activation code (DAC) for the caller.
        /// </summary>
        private IResult AddDeviceUser(Call c)
        {
            string email = c["email"];
            NasUser user = string.IsNullOrEmpty(c["user_id"]) ? (c.User ?? _State.Admin) : _State.FindUser(c["user_id"]);
            if (user == null)
            {
                return Error(404, "device_user", "No user " + c["user_id"]);
            }
            if (!string.IsNullOrEmpty(email) && _State.DeviceUsers.Any(d => d.Email == email))
            {
                return Error(403, "device_user", "A device user for " + email + " already exists");
            }
            DeviceUser added = _State.AddDeviceUser(user, email);
            if (string.IsNullOrEmpty(email))
            {
                return Reply(201, X("device_user", X("device_user_id", added.Id), X("device_user_auth", added.AuthCode), X("dac", added.Dac), X("dac_expiration", added.DacExpiration)));
            }
            return Success("device_user", 201, X("device_user_id", added.Id), X("device_user_auth_code", added.AuthCode));
        }

        private List<KeyValuePair<string, object>> Fields(DeviceUser d)
        {
            NasUser user = _State.FindUser(d.UserId);
            return new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("device_user_id", d.Id), new KeyValuePair<string, object>("device_user_auth_code", d.AuthCode),
                new KeyValuePair<string, object>("username", (user != null) ? user.UserName : string.Empty), new KeyValuePair<string, object>("device_reg_date", d.RegDate.ToString()),
                new KeyValuePair<string, object>("type", d.Type), new KeyValuePair<string, object>("name", d.Name), new KeyValuePair<string, object>("active", d.Active.ToString().ToLower()),
                new KeyValuePair<string, object>("email", d.Email), new KeyValuePair<string, object>("dac", d.Dac), new KeyValuePair<string, object>("dac_expiration", d.DacExpiration.ToString()),
                new KeyValuePair<string, object>("type_name", string.Empty), new KeyValuePair<string, object>("application", d.Application),
                new KeyValuePair<string, object>("enable_wan_access", _State.RemoteAccess.ToString().ToLower()), new KeyValuePair<string, object>("user_id", d.UserId),
            };
        }

        private IResult DeviceUsers(Call c)
        {
            bool json = c["format"] == "json";
            if (c.Path.Length > 0)
            {
                DeviceUser one = _State.DeviceUsers.Find(d => d.Id == c.Path);
                if (one == null)
                {
                    return Error(404, "device_user", "No device user " + c.Path);
                }
                return json ? Json(new { device_user = Fields(one).ToDictionary(f => f.Key, f => f.Value) }) : Xml("device_user", Fields(one).Select(f => X(f.Key, f.Value)));
            }
            IEnumerable<List<KeyValuePair<string, object>>> all = _State.DeviceUsers.Select(Fields)
                .Where(f => c["username"] == null || (string)f[2].Value == c["username"]).ToList();
            if (json)
            {
                return Json(new { device_users = new { device_user = all.Select(f => f.ToDictionary(p => p.Key, p => p.Value)) } });
            }
            return Xml("device_users", all.Select(f => X("device_user", f.Select(p => X(p.Key, p.Value)))));
        }

        private IResult SetDeviceUser(Call c)
        {
            DeviceUser d = _State.DeviceUsers.Find(u => u.Id == c.Path);
            if (d == null)
            {
                return Error(404, "device_user", "No device user " + c.Path);
            }
            d.Type = c["type"] ?? d.Type;
            d.Name = c["name"] ?? d.Name;
            d.Application = c["application"] ?? d.Application;
            return Success("device_user");
        }

        #endregion Sign-in and device users

        #region Users

        private IResult Users(Call c)
        {
            IEnumerable<NasUser> users = _State.Users;
            if (c.Path.Length > 0)
            {
                NasUser one = _State.FindUser(c.Path);
                if (one == null)
                {
                    return Error(404, "users", "No user " + c.Path);
                }
                users = new[] { one };
            }
            return Xml("users", users.Select(u => X("user", X("user_id", u.UserId), X("username", u.UserName), X("fullname", u.FullName),
                X("is_admin", u.IsAdmin), X("is_password", u.Password.Length > 0))));
        }

        private IResult AddUser(Call c)
        {
            string name = Required(c, "username");
            if (_State.FindUser(name) != null)
            {
                return Error(403, "users", "User name " + name + " already exists");
            }
            NasUser user = new NasUser { UserId = _State.NewId(), UserName = name, FullName = c["fullname"] ?? string.Empty, Password = c["password"] ?? string.Empty };
            _State.Users.Add(user);
            return Success("users", 201, X("user_id", user.UserId));
        }

        private IResult SetUser(Call c)
        {
            NasUser user = _State.FindUser(c.Path);
            if (user == null)
            {
                return Error(404, "users", "No user " + c.Path);
            }
            string name = c["username"];
            if (!string.IsNullOrEmpty(name) && name != user.UserName && _State.FindUser(name) != null)
            {
                return Error(400, "users", "User name " + name + " already exists");
            }
            user.UserName = string.IsNullOrEmpty(name) ? user.UserName : name;
            user.FullName = c["fullname"] ?? user.FullName;
            user.Password = c["password"] ?? user.Password;
            return Success("users");
        }

        #endregion Users

        #region Shares

        private object Access(string share)
        {
            Dictionary<string, string> access = _State.Share(share).Access;
            if (access.Count == 0)
            {
                return null;
            }
            return access.Select(a => new { user_id = a.Key, username = (_State.FindUser(a.Key) ?? new NasUser()).UserName, access = a.Value }).ToArray();
        }

        private IResult Shares(Call c)
        {
            if (c.Path.Length > 0 && !_State.HasShare(c.Path))
            {
                return Error(404, "shares", "No share " + c.Path);
            }
            DriveInfo drive = _State.Drive;
            IEnumerable<string> names = (c.Path.Length > 0) ? new[] { c.Path } : _State.ShareNames;
            return Json(new
            {
                shares = new
                {
                    share = names.Select(n => new
                    {
                        share_name = n, description = _State.Share(n).Description, size = _State.Usage(_State.Full(n)), remote_access = _State.Share(n).Remote,
                        public_access = _State.Share(n).Public, media_serving = _State.Share(n).MediaServing, volume_id = drive.Name, dynamic_volume = "false",
                        capacity = drive.TotalSize.ToString(), read_only = "false", usb_handle = string.Empty, file_system_type = drive.DriveFormat, share_access = Access(n),
                    }).ToArray(),
                },
            });
        }

        private IResult AddShare(Call c)
        {
            string name = c.Path;
            if (name.Length == 0 || name.Contains('/') || name.StartsWith(".") || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return Error(400, "shares", "Invalid share name " + name);
            }
            if (_State.HasShare(name))
            {
                return Error(403, "shares", "Share " + name + " already exists");
            }
            Directory.CreateDirectory(_State.Full(name));
            _State.Shares[name] = new ShareInfo
            {
                Description = c["description"] ?? string.Empty, Public = IsTrue(c["public_access"]), Remote = IsTrue(c["remote_access"]), MediaServing = c["media_serving"] ?? "none",
            };
            _State.Count("share");
            return Success("shares", 201);
        }

        private IResult DeleteShare(Call c)
        {
            if (!_State.HasShare(c.Path))
            {
                return Error(404, "shares", "No share " + c.Path);
            }
            if (c.Path == "Public")
            {
                return Error(403, "shares", "The Public share cannot be deleted");
            }
            Directory.Delete(_State.Full(c.Path), true);
            _State.Shares.Remove(c.Path);
            _State.Removed(c.Path, true);
            _State.Count("share");
            return Success("shares");
        }

        /// <summary>
        /// POST adds the user's access (403 when it has one), PUT sets it; NA removes it.
        /// </summary>
        private IResult SetShareAccess(Call c)
        {
            string share = Required(c, "share_name");
            NasUser user = _State.Users.Find(u => u.UserId == Required(c, "user_id"));
            string access = Required(c, "access").ToUpperInvariant();
            if (!_State.HasShare(share) || user == null)
            {
                return Error(404, "share_access", "No share " + share + " or no user " + c["user_id"]);
            }
            if (access != "RW" && access != "RO" && access != "NA")
            {
                return Error(400, "share_access", "access must be RW, RO or NA");
            }
            Dictionary<string, string> entries = _State.Share(share).Access;
            if (c.Verb == "POST" && entries.ContainsKey(user.UserId))
            {
                return Error(403, "share_access", "Access for " + user.UserName + " already exists");
            }
            if (access == "NA")
            {
                entries.Remove(user.UserId);
            }
            else
            {
                entries[user.UserId] = access;
            }
            _State.Count("share");
            return Success("share_access", (c.Verb == "POST") ? 201 : 200);
        }

        #endregion Shares

        #region Files and folders

        private XElement Entry(FileSystemInfo i)
        {
            return X("entry", X("is_dir", i is DirectoryInfo), X("size", (i as System.IO.FileInfo)?.Length ?? 0), X("path", NasState.DevicePath(Path.GetDirectoryName(_State.Rel(i.FullName)))),
                X("name", i.Name), X("mtime", NasState.Unix(i.LastWriteTimeUtc)), X("ctime", NasState.Unix(i.CreationTimeUtc)));
        }

        private IResult ListDir(Call c)
        {
            string full = _State.Full(c.Path);
            if (!Directory.Exists(full))
            {
                return Error(404, "dir", "No folder " + c.Path);
            }
            if (IsTrue(c["single_dir"]))
            {
                return Xml("dir", X("entry", X("is_dir", true), X("path", NasState.DevicePath(c.Path)), X("mtime", NasState.MTime(full))));
            }
            bool hidden = IsTrue(c["include_hidden"]);
            return Xml("dir", new DirectoryInfo(full).GetFileSystemInfos().Where(i => hidden || !i.Name.StartsWith(".")).OrderBy(i => i.Name, StringComparer.Ordinal).Select(Entry));
        }

        private IResult FileInfo(Call c)
        {
            string full = _State.Full(c.Path);
            if (!File.Exists(full) && !Directory.Exists(full))
            {
                return Error(404, "file", "No file " + c.Path);
            }
            XElement entry = Entry(File.Exists(full) ? new System.IO.FileInfo(full) : (FileSystemInfo)new DirectoryInfo(full));
            return Xml("file", entry.Element("is_dir"), entry.Element("size"), X("path", NasState.DevicePath(c.Path)), entry.Element("mtime"), entry.Element("ctime"));
        }

        private IResult MakeDir(Call c)
        {
            string full = _State.Full(c.Path);
            if (File.Exists(full) || Directory.Exists(full))
            {
                return Error(403, "dir", c.Path + " already exists");
            }
            if (!_State.InShare(c.Path))
            {
                return Error(404, "dir", "No share for " + c.Path);
            }
            Directory.CreateDirectory(full);
            _State.Written(c.Path);
            return Success("dir", 201, X("mtime", NasState.MTime(full)));
        }

        /// <summary>
        /// PUT file/ or dir/: moves or copies to new_path, and/or sets mtime.
        /// </summary>
        private IResult Change(Call c)
        {
            string root = c.Resource;
            string full = _State.Full(c.Path);
            if (!((root == "dir") ? Directory.Exists(full) : File.Exists(full)) || !_State.InShare(c.Path))
            {
                return Error(404, root, "No " + root + " " + c.Path);
            }
            string to = (c["new_path"] ?? string.Empty).Trim('/');
            if (to.Length > 0 && to != c.Path)
            {
                string target = _State.Full(to);
                if (!_State.InShare(to) || !Directory.Exists(Path.GetDirectoryName(target)) || target.StartsWith(full + "/"))
                {
                    return Error(404, root, "No folder for " + to);
                }
                if (File.Exists(target) || Directory.Exists(target))
                {
                    if (!IsTrue(c["overwrite"]))
                    {
                        return Error(403, root, to + " already exists");
                    }
                    NasState.Remove(target);
                }
                if (IsTrue(c["copy"]))
                {
                    if (root == "dir")
                    {
                        NasState.CopyDirectory(full, target);
                    }
                    else
                    {
                        File.Copy(full, target);
                    }
                }
                else if (root == "dir")
                {
                    Directory.Move(full, target);
                }
                else
                {
                    File.Move(full, target);
                }
                if (!IsTrue(c["copy"]))
                {
                    _State.Removed(c.Path, root == "dir");
                }
                full = target;
                _State.Written(to);
            }
            if (c["mtime"] != null)
            {
                NasState.SetMTime(full, Number(c, "mtime"));
                _State.Written(_State.Rel(full));
            }
            return Success(root, 200, X("mtime", NasState.MTime(full)));
        }

        private IResult Delete(Call c)
        {
            string root = c.Resource;
            string full = _State.Full(c.Path);
            if (!((root == "dir") ? Directory.Exists(full) : File.Exists(full)) || !_State.InShare(c.Path))
            {
                return Error(404, root, "No " + root + " " + c.Path);
            }
            if (root == "dir" && !IsTrue(c["recursive"]) && Directory.EnumerateFileSystemEntries(full).Any())
            {
                return Error(400, root, c.Path + " is not empty");
            }
            NasState.Remove(full);
            _State.Removed(c.Path, root == "dir");
            return Success(root);
        }

        private IResult ReadFile(Call c)
        {
            string full = _State.Full(c.Path);
            if (!File.Exists(full))
            {
                return Error(404, "file_contents", "No file " + c.Path);
            }
            return Results.File(full, "application/octet-stream", enableRangeProcessing: true);
        }

        /// <summary>
        /// Writes the uploaded bytes at the start of http_range ("START-END", END = START + count),
        /// or replaces the whole file without one.
        /// </summary>
        private IResult WriteFile(Call c)
        {
            string full = _State.Full(c.Path);
            if (!_State.InShare(c.Path) || !Directory.Exists(Path.GetDirectoryName(full)) || Directory.Exists(full))
            {
                return Error(404, "file_contents", "No folder for " + c.Path);
            }
            if (c.Upload == null)
            {
                return Error(400, "file_contents", "No file part in the body");
            }
            long start = 0;
            if (c["http_range"] != null)
            {
                Match range = Regex.Match(c["http_range"], @"^(\d+)-(\d+)$");
                if (!range.Success || long.Parse(range.Groups[2].Value) - (start = long.Parse(range.Groups[1].Value)) != c.Upload.Length)
                {
                    return Error(400, "file_contents", "http_range " + c["http_range"] + " does not match " + c.Upload.Length + " bytes");
                }
            }
            else if (File.Exists(full) && !IsTrue(c["overwrite"]))
            {
                return Error(403, "file_contents", c.Path + " already exists");
            }
            using (FileStream file = new FileStream(full, (c["http_range"] != null) ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write))
            {
                file.Position = start;
                file.Write(c.Upload, 0, c.Upload.Length);
            }
            if (c["mtime"] != null)
            {
                NasState.SetMTime(full, Number(c, "mtime"));
            }
            _State.Written(c.Path);
            return Success("file_contents");
        }

        /// <summary>
        /// The metadata database view: recursive lists everything under the path changed since
        /// start_time (deletions included), single_dir the folder itself, otherwise its children.
        /// </summary>
        private IResult MetaDb(Call c)
        {
            string full = _State.Full(c.Path);
            if (!Directory.Exists(full))
            {
                return Error(404, "metadb_info", "No folder " + c.Path);
            }
            bool recursive = IsTrue(c["recursive"]);
            long since = (c["start_time"] != null) ? Number(c, "start_time") : 0;
            DirectoryInfo dir = new DirectoryInfo(full);
            IEnumerable<FileSystemInfo> items = recursive ? dir.EnumerateFileSystemInfos("*", SearchOption.AllDirectories)
                : IsTrue(c["single_dir"]) ? new FileSystemInfo[] { dir } : dir.EnumerateFileSystemInfos();
            var live = items.Select(i => new { Rel = _State.Rel(i.FullName), IsDir = i is DirectoryInfo, Size = (i as System.IO.FileInfo)?.Length ?? 0, Modified = NasState.Unix(i.LastWriteTimeUtc) })
                .Select(i => new { i.Rel, i.IsDir, i.Size, i.Modified, Updated = Math.Max(i.Modified, _State.Touched.GetValueOrDefault(i.Rel)), Deleted = false });
            string under = c.Path.Trim('/');
            var gone = _State.Deleted.Where(d => !IsTrue(c["single_dir"]) && !File.Exists(_State.Full(d.Path)) && !Directory.Exists(_State.Full(d.Path))
                    && (recursive ? d.Path.StartsWith(under + "/") : Path.GetDirectoryName(d.Path) == under))
                .Select(d => new { Rel = d.Path, d.IsDir, Size = 0L, Modified = d.Time, Updated = d.Time, Deleted = true });
            var all = live.Concat(gone).Where(i => i.Updated >= since).ToList();
            return Json(new
            {
                metadb_info = new
                {
                    generated_time = NasState.Now, last_updated_db_time = (_State.LastDbUpdate > 0) ? _State.LastDbUpdate : _State.Started, last_purge_time = _State.Started,
                    files = all.Where(i => !i.IsDir).Select(i => new { deleted = i.Deleted, path = NasState.DevicePath(Path.GetDirectoryName(i.Rel)), name = Path.GetFileName(i.Rel), size = i.Size, modified = i.Modified, last_updated = i.Updated }),
                    dirs = all.Where(i => i.IsDir).Select(i => new { deleted = i.Deleted, path = NasState.DevicePath(Path.GetDirectoryName(i.Rel)), name = Path.GetFileName(i.Rel), modified = i.Modified, last_updated = i.Updated }),
                },
            });
        }

        #endregion Files and folders

        #region Firmware, RAID, date and time

        private static string NextVersion(string version)
        {
            string[] parts = version.Split('.');
            parts[parts.Length - 1] = (int.Parse(parts[parts.Length - 1]) + 1).ToString();
            return string.Join(".", parts);
        }

        private XElement Package(string version, long upgraded)
        {
            return X("package", X("name", _State.ModelName), X("version", version), X("description", _State.ModelName + " firmware " + version),
                X("package_build_time", string.Empty), X("last_upgrade_time", (upgraded > 0) ? upgraded.ToString() : string.Empty));
        }

        private IResult FirmwareInfo()
        {
            NasState s = _State;
            s.FirmwareProgress();
            string offered = s.OfferedFirmware;
            return Xml("firmware_info", X("current_firmware", Package(s.Firmware, s.LastUpgrade)),
                X("firmware_update_available", X("available", offered != null), (offered != null) ? Package(offered, 0) : null),
                X("upgrades", X("available", offered != null), X("message", (offered != null) ? "Firmware " + offered + " is available" : "Firmware is up to date"),
                    (offered != null) ? X("upgrade", X("version", offered), X("image", s.ModelName + "-" + offered + ".deb"), X("filesize", string.Empty), X("releasenotes", string.Empty), X("message", string.Empty)) : null));
        }

        private IResult FirmwareUpdate()
        {
            NasState s = _State;
            int percent = s.FirmwareProgress();
            string status = (s.UpdateStarted == null) ? "idle" : (s.UpdateVersion != null) ? "upgrading" : "completed";
            return Xml("firmware_update", X("status", status), X("completion_percent", percent), X("error_code", string.Empty), X("error_description", string.Empty));
        }

        /// <summary>
        /// Installs the version the image name carries, else the one offered, else the next one.
        /// </summary>
        private IResult StartUpdate(Call c)
        {
            NasState s = _State;
            string image = Required(c, "image");
            s.FirmwareProgress();
            if (s.UpdateVersion != null)
            {
                return Error(403, "firmware_update", "An update to " + s.UpdateVersion + " is running");
            }
            Match version = Regex.Match(Path.GetFileName(image), @"\d+(\.\d+){2,}");
            s.UpdateVersion = version.Success ? version.Value : s.OfferedFirmware ?? NextVersion(s.Firmware);
            s.UpdateStarted = DateTime.UtcNow;
            s.Count("firmware_update");
            return Success("firmware_update");
        }

        private IResult SetAutoUpdate(Call c)
        {
            NasState s = _State;
            bool enable = Yes(c["auto_install"], "enable", "disable") ?? throw Bad("auto_install must be enable or disable");
            ulong day = (ulong)Number(c, "auto_install_day");
            ulong hour = (ulong)Number(c, "auto_install_hour");
            return Set("firmware_update_configuration", "firmware_update", () =>
            {
                s.AutoInstall = enable ? "enable" : "disable";
                s.AutoInstallDay = day;
                s.AutoInstallHour = hour;
            });
        }

        private IResult RaidConfiguration()
        {
            NasState s = _State;
            int? percent = s.RaidProgress();
            return Xml("raid_configuration", X("stage", (percent == null) ? "completed" : "configuring"), X("status", (percent == null) ? "success" : "in_progress"),
                X("status_desc", "RAID mode " + s.RaidMode + " on " + s.Drives + " drive(s)"), X("progress", percent ?? 100), X("elapsed_time", s.RaidElapsed));
        }

        private IResult SetRaid(Call c)
        {
            NasState s = _State;
            int mode = (c["raid_mode"] != null) ? (int)Number(c, "raid_mode") : s.RaidMode;
            if (mode > 5 || (mode > 0 && s.Drives < 2))
            {
                return Error(400, "raid_configuration", "RAID mode " + mode + " is not possible on " + s.Drives + " drive(s)");
            }
            return Set("raid_configuration", "system_state", () =>
            {
                s.RaidMode = mode;
                s.RaidStarted = DateTime.UtcNow;
                s.RaidElapsed = 0;
            });
        }

        private IResult RaidDrivesStatus()
        {
            NasState s = _State;
            bool busy = s.RaidProgress() != null;
            IEnumerable<int> drives = Enumerable.Range(1, s.Drives);
            long size = s.Drive.TotalSize / s.Drives;
            return Xml("raid_drives_status", X("status", busy ? "busy" : "ready"), X("status_desc", busy ? "RAID is being configured" : "Drives are ready"),
                X("busy_drive_location", busy ? drives.Select(i => X("location", i)) : null),
                X("drives", X("partition_uuid", s.Udn.Substring(5)), drives.Select(i => X("drive", X("location", i), X("model", "Drive " + (size >> 30) + " GB"),
                    X("serial_number", s.SerialNumber + "-" + i), X("drive_size", size), X("valid_drive_list", true), X("smart_status", "good"), X("raid_mode", s.RaidMode), X("removable", false)))));
        }

        private IResult DateTimeConfiguration()
        {
            NasState s = _State;
            string ntp = s.IsMyBookLive ? (s.Ntp ? "on" : "off") : (s.Ntp ? "true" : "false");
            return Xml("date_time_configuration", X("datetime", NasState.Now + s.ClockOffset), X("ntpservice", ntp), X("ntpsrv0", s.NtpServer0),
                X("ntpsrv1", s.NtpServer1), X("ntpsrv_user", s.NtpServerUser), X("time_zone_name", s.TimeZone));
        }

        private IResult SetDateTime(Call c)
        {
            NasState s = _State;
            long? time = (c["datetime"] != null) ? Number(c, "datetime") : (long?)null;
            bool? ntp = (c["ntpservice"] != null) ? (Yes(c["ntpservice"], "true", "false") ?? Yes(c["ntpservice"], "on", "off") ?? throw Bad("ntpservice must be true/false or on/off")) : (bool?)null;
            string zone = c["time_zone_name"];
            if (zone != null && !TimeZoneInfo.GetSystemTimeZones().Any(z => z.Id == zone))
            {
                return Error(400, "date_time_configuration", "No time zone " + zone);
            }
            return Set("date_time_configuration", "system_state", () =>
            {
                s.ClockOffset = (time != null) ? time.Value - NasState.Now : s.ClockOffset;
                s.Ntp = ntp ?? s.Ntp;
                s.NtpServer0 = c["ntpsrv0"] ?? s.NtpServer0;
                s.NtpServer1 = c["ntpsrv1"] ?? s.NtpServer1;
                s.NtpServerUser = c["ntpsrv_user"] ?? s.NtpServerUser;
                s.TimeZone = zone ?? s.TimeZone;
            });
        }

        #endregion Firmware, RAID, date and time
    }
}

// Stand-in for the central account server (the cloud service OrionCentralServer calls), not the
// service itself: answers its four calls over HTTPS on port 443 from the accounts file it is
// given at start, refusing unknown accounts, wrong passwords and wrong auth codes.
// Usage: CentralServer <address> <accounts.json> <certificate.pem> <key.pem>
// Stops when its standard input closes or on Ctrl+C.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CentralServer
{
    public class Account
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public List<DeviceUser> DeviceUsers { get; set; } = new List<DeviceUser>();
    }

    public class DeviceUser
    {
        public string Id { get; set; }
        public string AuthCode { get; set; }
        public string ActivationCode { get; set; }
        public Device Device { get; set; }
    }

    public class Device
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SerialNo { get; set; }
        public string UserSubDomain { get; set; }
        public string ServerDomain { get; set; }
        public int HttpPort { get; set; }
        public int HttpsPort { get; set; }
        public string LocalIp { get; set; }
        public int Connection { get; set; }
        public string Type { get; set; }
        public string TypeName { get; set; }
        public int LocalHttpPort { get; set; }
        public int LocalHttpsPort { get; set; }
    }

    public static class Program
    {
        private const string Api = "/api/1.0/rest/";

        public static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Usage: CentralServer <address> <accounts.json> <certificate.pem> <key.pem>");
                Environment.Exit(2);
            }

            List<Account> accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(args[1]), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(args[2], args[3]);

            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Parse(args[0]), 443, l => l.UseHttps(certificate)));
            WebApplication app = builder.Build();

            app.MapGet(Api + "device_user_activation/{code}", (string code) =>
            {
                DeviceUser user = accounts.SelectMany(a => a.DeviceUsers).FirstOrDefault(u => u.ActivationCode == code);
                if (user == null)
                {
                    return Results.NotFound();
                }
                return Xml(new XElement("device_user_activation",
                    new XElement("device_id", user.Device.Id),
                    new XElement("device_user_id", user.Id),
                    new XElement("device_user_auth", user.AuthCode),
                    new XElement("device_subdomain", user.Device.UserSubDomain),
                    new XElement("status", "success")));
            });

            app.MapGet(Api + "device_user/{id}", (string id, HttpRequest request) =>
            {
                DeviceUser user = accounts.SelectMany(a => a.DeviceUsers).FirstOrDefault(u => u.Id == id);
                if (user == null)
                {
                    return Results.NotFound();
                }
                if (user.AuthCode != request.Query["device_user_auth"])
                {
                    return Results.StatusCode(StatusCodes.Status401Unauthorized);
                }
                return Xml(new XElement("device_user",
                    new XElement("status", "success"),
                    new XElement("device_user_id", user.Id),
                    DeviceElement(user.Device)));
            });

            app.MapGet(Api + "device_users", (HttpRequest request) =>
            {
                Account account = SignedIn(accounts, request);
                if (account == null)
                {
                    return Results.StatusCode(StatusCodes.Status401Unauthorized);
                }
                return Xml(new XElement("device_users", account.DeviceUsers.Select(u => new XElement("device_user",
                    new XElement("status", "success"),
                    new XElement("device_user_id", u.Id),
                    new XElement("device_user_auth_code", u.AuthCode),
                    DeviceElement(u.Device)))));
            });

            app.MapGet(Api + "user_auth", (HttpRequest request) =>
            {
                Account account = SignedIn(accounts, request);
                if (account == null)
                {
                    return Results.StatusCode(StatusCodes.Status401Unauthorized);
                }
                return Xml(new XElement("user_auth", new XElement("status", "success")));
            });

            app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Central server stand-in listening on https://" + args[0] + "/"));
            Task.Run(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                app.Lifetime.StopApplication();
            });
            app.Run();
        }

        private static Account SignedIn(List<Account> accounts, HttpRequest request)
        {
            return accounts.FirstOrDefault(a => a.Email == request.Query["email"] && a.Password == request.Query["password"]);
        }

        private static XElement DeviceElement(Device device)
        {
            return new XElement("device",
                new XElement("name", device.Name),
                new XElement("serial_no", device.SerialNo),
                new XElement("user_sub_domain", device.UserSubDomain),
                new XElement("server_domain", device.ServerDomain),
                new XElement("http_port", device.HttpPort),
                new XElement("https_port", device.HttpsPort),
                new XElement("local_ip", device.LocalIp),
                new XElement("connection", device.Connection),
                new XElement("type", device.Type),
                new XElement("type_name", device.TypeName),
                new XElement("local_http_port", device.LocalHttpPort),
                new XElement("local_https_port", device.LocalHttpsPort));
        }

        private static IResult Xml(XElement element)
        {
            return Results.Content(element.ToString(SaveOptions.DisableFormatting), "application/xml");
        }
    }
}

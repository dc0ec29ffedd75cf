using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;

public static class AppPaths
{
    public static readonly string BaseDirectory = AppContext.BaseDirectory;
}

public static class ConfigStore
{
    /// <summary>
    /// The value of <paramref name="key"/> in settings.json beside the program; string.Empty when
    /// the file or the key is missing; a value that is not a string as its JSON text.
    /// </summary>
    public static string Get(string key)
    {
        string path = Path.Combine(AppPaths.BaseDirectory, "settings.json");
        JToken value = File.Exists(path) ? JObject.Parse(File.ReadAllText(path))[key] : null;
        return value == null ? string.Empty : value.Type == JTokenType.String ? (string)value : value.ToString();
    }
}

public static class CredentialProvider
{
    public static string UserName() => ConfigStore.Get("user");

    public static string Password() => ConfigStore.Get("password");
}

public sealed class DeviceIdentity
{
    public string Conn { get; } = ConfigStore.Get("connection");

    public string MacAddress { get; } = NetworkInterface.GetAllNetworkInterfaces()
        .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        ?.GetPhysicalAddress().ToString() ?? string.Empty;

    public static DeviceIdentity Current() => new DeviceIdentity();
}

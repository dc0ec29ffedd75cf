using System.Net.Http.Json;
using Newtonsoft.Json.Linq;

public sealed class AuthClient(string user, string password)
{
    /// <summary>
    /// Signs in at <paramref name="address"/> and returns the service settings it answers with.
    /// </summary>
    public JObject SignIn(string address, string id, string token)
    {
        using HttpClient client = new HttpClient();
        using HttpResponseMessage response = client.Send(new HttpRequestMessage(HttpMethod.Post, address)
        {
            Content = JsonContent.Create(new { user, password, id, token })
        });
        response.EnsureSuccessStatusCode();
        return JObject.Parse(new StreamReader(response.Content.ReadAsStream()).ReadToEnd());
    }
}

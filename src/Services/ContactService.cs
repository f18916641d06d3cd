/*
 * Sends a contact form in one POST and signals failure only by throwing; a success status returns
 * without reading the body.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ElroRia.Services;

/// <summary>
/// Submits contact/inquiry forms to the contact endpoint as an anonymous JSON POST.
/// No server credentials in the add-in.
/// </summary>
internal static class ContactService
{
    /// <summary>
    /// Shared by all submissions so connections are reused; a request taking over ten seconds fails
    /// with a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    public static async Task SubmitAsync(string name, string company, string email, string reason, string message)
    {
        // Besides the form fields, the payload names the signed-in Windows account as user@domain.
        var payload = new
        {
            name,
            company,
            email,
            reason,
            message,
            windowsUser = Environment.UserName + "@" + Environment.UserDomainName
        };

        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
        HttpResponseMessage response = await _httpClient.PostAsync(UiConstants.ContactSubmitUrl, content);
        if (!response.IsSuccessStatusCode)
        {
            // A non-success status becomes an exception carrying the code and reason, e.g. "503
            // Service Unavailable".
            throw new Exception(string.Format("Failed to submit contact request ({0} {1}). Please try again later.", (int)response.StatusCode, response.ReasonPhrase));
        }
    }
}

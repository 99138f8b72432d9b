// Stand-in for the Mono.Web package, which is not served here: only the member that Program.cs calls,
// handing on to the framework's System.Net.WebUtility.
namespace Mono.Web
{
    public static class HttpUtility
    {
        public static string UrlDecode(string texto)
        {
            return System.Net.WebUtility.UrlDecode(texto);
        }
    }
}

/*
 * Stand-in for the DORTATIA licence server (License.ApiBase, set through DORTATIA_API). It listens
 * on this machine and always refuses: every route answers with ok false, an error code and a
 * message, never a licence. Usage: LicenseServer.exe http://127.0.0.1:8765/
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

static class LicenseServer
{
    static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8765/");
        listener.Start();
        Console.WriteLine("Licence server stand-in listening on " + string.Join(" ", listener.Prefixes));
        while (true)
        {
            HttpListenerContext c = listener.GetContext();
            string body;
            using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            string key = HttpUtility.ParseQueryString(body)["key"];
            string route = c.Request.Url.AbsolutePath.TrimEnd('/');
            route = route.Substring(route.LastIndexOf('/') + 1);
            string error, message;
            if (route != "activate" && route != "check" && route != "deactivate") { error = "no_route"; message = "Unknown request."; c.Response.StatusCode = 404; }
            else if (string.IsNullOrEmpty(key)) { error = "missing_key"; message = "No licence code was sent."; c.Response.StatusCode = 400; }
            else { error = "invalid_key"; message = "This licence code is not valid."; c.Response.StatusCode = 403; }
            byte[] data = Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"" + error + "\",\"message\":\"" + message + "\"}");
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(data, 0, data.Length);
            c.Response.Close();
        }
    }
}

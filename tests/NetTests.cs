/*
 * Tests Net.Send against a local HttpListener that answers exactly three requests and then is
 * closed. It checks the body, the auth, signature and extra headers sent, the status and reply for
 * 201, 404 and 302, the X-Enc reply header, and status 0 when no one listens.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace VL.Tests
{
    public class NetTests
    {
        internal static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port, which is read back and released
            // for the test to use.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void Send()
        {
            Net.Setup();
            string url = "http://127.0.0.1:" + FreePort() + "/", seen = null;
            HttpListener l = new HttpListener();
            l.Prefixes.Add(url);
            l.Start();
            Thread t = new Thread(delegate ()
            {
                for (int i = 0; i < 3; i++)
                {
                    HttpListenerContext c = l.GetContext();
                    HttpListenerRequest q = c.Request;
                    byte[] b = Encoding.UTF8.GetBytes("hi");
                    if (q.Url.AbsolutePath == "/go") { c.Response.StatusCode = 302; c.Response.RedirectLocation = url + "a"; }
                    else if (q.Url.AbsolutePath == "/missing") { c.Response.StatusCode = 404; b = Encoding.UTF8.GetBytes("no"); }
                    else
                    {
                        seen = q.HttpMethod + " " + new StreamReader(q.InputStream).ReadToEnd() + " " + q.Headers["X-Auth"] + " " + q.Headers["X-Sig"] + " " + q.Headers["X-Extra"];
                        c.Response.StatusCode = 201;
                        c.Response.Headers["X-Enc"] = "deflate";
                    }
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            });
            t.IsBackground = true;
            t.Start();
            byte[] reply;
            string enc;
            // Extra header lines without a colon or without a name are skipped, and a value keeps
            // any colons after the first one.
            Assert.Equal(201, Net.Send("POST", url + "a", Encoding.UTF8.GetBytes("body"), "pw", "sg", out reply, out enc, new[] { "X-Extra: v:1", "no colon", ": no name" }, 5000));
            Assert.Equal("hi", Net.Text(reply));
            Assert.Equal("deflate", enc);
            Assert.Equal("POST body pw sg v:1", seen);
            // A 404 still hands back its body.
            Assert.Equal(404, Net.Send("GET", url + "missing", null, null, null, out reply, 5000));
            Assert.Equal("no", Net.Text(reply));
            Assert.Equal(302, Net.Send("GET", url + "go", null, null, null, out reply, 5000));
            // seen is unchanged, so the 302 was returned as it came and not followed to /a.
            Assert.Equal("POST body pw sg v:1", seen);
            l.Close();
            // With the listener closed nothing answers, and Send reports status 0.
            Assert.Equal(0, Net.Send("GET", url, null, null, null, out reply, 5000));
            Assert.Equal("", Net.Text(null));
        }
    }
}

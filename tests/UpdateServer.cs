/*
 * Test HTTP server: Start opens the listener and a background thread answers each request from an
 * in-memory table keyed by path, with 404 for the rest. Requests counts every request received,
 * and Dispose closes the listener, which ends the thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SyteVia.ClientUpdater.Tests
{
  /// <summary>
  /// Serves Product/update.txt and its two files on a free port to any host name, so that it also
  /// answers as a proxy.
  /// </summary>
  internal sealed class UpdateServer : IDisposable
  {
    private readonly HttpListener p_listener = new HttpListener();
    private readonly Dictionary<string, string> p_files = new Dictionary<string, string>();
    private int p_requests;

    public UpdateServer(string engineVersion = "1.0")
    {
      int port = FreePort();
      Url = "http://127.0.0.1:" + port + "/";
      p_listener.Prefixes.Add("http://*:" + port + "/");
      p_files["/Product/update.txt"] = "EngineVersion=" + engineVersion + "\nFiles=one.txt;two.txt\n";
      p_files["/Product/one.txt"] = "one";
      p_files["/Product/two.txt"] = "two";
    }

    public string Url { get; private set; }

    public int Requests
    {
      get { return p_requests; }
    }

    public static int FreePort()
    {
      // Port 0 lets the system choose a free loopback port, read back before the probe is
      // released.
      TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      return port;
    }

    public UpdateServer Start()
    {
      p_listener.Start();
      new Thread(Serve) { IsBackground = true }.Start();
      return this;
    }

    private void Serve()
    {
      // Closing the listener makes GetContext throw HttpListenerException or
      // ObjectDisposedException, which ends the loop quietly.
      try
      {
        while (true)
        {
          HttpListenerContext context = p_listener.GetContext();
          // Interlocked is used because the test thread reads the count while this thread serves.
          Interlocked.Increment(ref p_requests);
          string text;
          if (p_files.TryGetValue(context.Request.Url.AbsolutePath, out text))
          {
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.OutputStream.Write(body, 0, body.Length);
          }
          else
          {
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
          }
          context.Response.Close();
        }
      }
      catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
      {
      }
    }

    public void Dispose()
    {
      p_listener.Close();
    }
  }
}

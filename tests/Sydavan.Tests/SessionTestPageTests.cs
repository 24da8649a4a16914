/*
 * Starts the SessionTest site through its start.sh on two free loopback ports, polls the page
 * until it answers, then presses a fixed sequence of buttons and checks the status text after each
 * postback. One cookie container shared by every request carries the session cookie between
 * postbacks. Each press rebuilds its form from hidden fields scraped from the previous response,
 * so every press must use the page returned by the one before. The host gets SIGTERM when the test
 * ends, whether it passed or failed.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Sydavan.Tests
{
   /// <summary>
   /// Drives SessionTest/Default.aspx through the host that SessionTest/start.sh starts.
   /// </summary>
   public class SessionTestPageTests
   {
      /// <summary>
      /// Shared by every request, so a session cookie set on one response is sent back on the next.
      /// </summary>
      private readonly CookieContainer _cookies = new CookieContainer();
      private string _url;

      [Fact]
      public void CreateValidateTerminateHoldsTheSessionAcrossPostbacks()
      {
         int port = FreePort();
         // Climbs five directories from the test binary folder to reach the SessionTest site
         // folder.
         string site = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../SessionTest"));
         var start = new ProcessStartInfo("/bin/sh", "\"" + Path.Combine(site, "start.sh") + "\"") { UseShellExecute = false };
         start.EnvironmentVariables["SESSIONTEST_PORT"] = port.ToString();
         start.EnvironmentVariables["SESSIONTEST_FCGI_PORT"] = FreePort().ToString();
         using (Process host = Process.Start(start))
         {
            try
            {
               _url = "http://127.0.0.1:" + port + "/Default.aspx";
               string page = WaitForPage();
               Assert.Contains("0 session timeout events have been fired on this server.", page);
               Assert.Contains("OK - Please create a session.", page);

               // Pressing Validate before any session exists must report the mismatch status.
               page = Press(page, "btnValidate");
               Assert.Equal("Error - Random did not match", Status(page));
               page = Press(page, "btnCreate");
               Assert.Equal("OK - Session created.  Please validate the session.", Status(page));
               page = Press(page, "btnValidate");
               Assert.Equal("OK - Session validated.  Please terminate the session.", Status(page));
               page = Press(page, "btnTerminate");
               Assert.Equal("OK - Session abandoned.", Status(page));
            }
            finally
            {
               // kill runs as its own process to signal the shell, and the host then gets up to
               // ten seconds to exit.
               Process.Start("kill", "-TERM " + host.Id).WaitForExit();
               host.WaitForExit(10000);
            }
         }
      }

      private string WaitForPage()
      {
         // Failures on attempts 0 to 119 are caught, giving 120 half-second sleeps, about a
         // minute. The failure on attempt 120 propagates. Only WebException is retried.
         for (int attempt = 0; ; attempt++)
         {
            try { return Send(null); }
            catch (WebException) when (attempt < 120) { Thread.Sleep(500); }
         }
      }

      private string Press(string page, string button)
      {
         var form = new StringBuilder();
         // The hidden state fields are posted back as found, and any field absent from the page is
         // skipped.
         foreach (string field in new[] { "__VIEWSTATE", "__EVENTVALIDATION", "SessionSize" })
         {
            Match m = Regex.Match(page, "name=\"" + field + "\"[^>]*value=\"([^\"]*)\"");
            if (m.Success) form.Append(field).Append('=').Append(Uri.EscapeDataString(m.Groups[1].Value)).Append('&');
         }
         // The posted value is the button id minus its first three characters, so "btnCreate"
         // posts "Create".
         form.Append(button).Append('=').Append(button.Substring(3));
         return Send(form.ToString());
      }

      private string Send(string form)
      {
         var request = (HttpWebRequest)WebRequest.Create(_url);
         request.CookieContainer = _cookies;
         if (form != null)
         {
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] body = Encoding.ASCII.GetBytes(form);
            using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
         }
         using (var response = (HttpWebResponse)request.GetResponse())
         using (var reader = new StreamReader(response.GetResponseStream()))
            return reader.ReadToEnd();
      }

      private static string Status(string page)
      {
         // An unmatched span yields an empty string.
         return Regex.Match(page, "<span id=\"Status\">([^<]*)</span>").Groups[1].Value;
      }

      private static int FreePort()
      {
         // Port 0 lets the OS choose an unused port. The listener is stopped so the host can bind
         // that port.
         var listener = new TcpListener(IPAddress.Loopback, 0);
         listener.Start();
         int port = ((IPEndPoint)listener.LocalEndpoint).Port;
         listener.Stop();
         return port;
      }
   }
}

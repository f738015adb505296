/*
 * Runs NaklLinker.exe end to end against the stub REST server and checks the КодСЗИ values it
 * writes into an invoice. StandIn starts RestServer.exe under mono as a child process on a free
 * loopback port and kills it on Dispose; through IClassFixture, xUnit shares one StandIn across
 * all JobTests tests. xUnit builds a new JobTests instance per test, so each test gets its own
 * temp folder holding a five-position cp1251 invoice. Run puts a copy of the exe and a param.xml
 * that points RestURL at a given URL into dir/bin, then runs it on the folders. Codes reads back
 * the code pairs that the assertions compare.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using ObteVia;
using ObteVia.RestAPI;
using Xunit;

namespace NaklLinker.Tests
{
	// заглушка REST-сервера из stubs/RestServer на свободном порту localhost
	public sealed class StandIn : IDisposable
	{
		public readonly string Url;
		readonly Process server;

		public StandIn()
		{
			// The port goes to the server as its first argument, which it uses instead of the
			// RestURL setting.
			int port = FreePort();
			Url = String.Format("http://localhost:{0}", port);
			server = Process.Start(new ProcessStartInfo("mono", String.Format("\"{0}\" {1}", Proc.GetProgPath("RestServer.exe"), port)) { UseShellExecute = false, RedirectStandardOutput = true });
			// Polls up to 100 times at 100 ms, about ten seconds, and returns on the first TCP
			// connect that succeeds, meaning the listener is up; otherwise it throws
			// TimeoutException.
			for (int i = 0; i < 100; i++)
			{
				try { using (new TcpClient("localhost", port)) return; }
				catch (SocketException) { Thread.Sleep(100); }
			}
			throw new TimeoutException("RestServer не запустился");
		}

		public static int FreePort()
		{
			// Binding to port 0 lets the OS pick a free port; Stop releases it so the caller can
			// reuse the number.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public void Dispose()
		{
			server.Kill();
		}
	}

	public class JobTests : IClassFixture<StandIn>, IDisposable
	{
		readonly StandIn standIn;
		/// <summary>
		/// A new GUID per instance keeps tests apart; Dispose deletes the whole folder.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		readonly string nakl;

		public JobTests(StandIn standIn)
		{
			this.standIn = standIn;
			Directory.CreateDirectory(Path.Combine(dir, "in"));
			nakl = Path.Combine(dir, "in", "n.xml");
			// The positions cover: A1 with an EAN, B2 in lower case with leading spaces, C3 absent
			// from the directory, one with no КодТовара, and A1 again without an EAN. The file is
			// written in cp1251 to match its declaration.
			File.WriteAllText(nakl, @"<?xml version=""1.0"" encoding=""windows-1251""?>
<Документ><ТоварныеПозиции>
<ТоварнаяПозиция><КодТовара>A1</КодТовара><Товар>Арбидол капсулы</Товар><ЕАН13>4601669004581</ЕАН13></ТоварнаяПозиция>
<ТоварнаяПозиция><КодТовара>B2</КодТовара><Товар>  но-шпа 40мг n24 табл</Товар><Изготовитель>Хиноин</Изготовитель></ТоварнаяПозиция>
<ТоварнаяПозиция><КодТовара>C3</КодТовара><Товар>НЕИЗВЕСТНЫЙ ТОВАР</Товар></ТоварнаяПозиция>
<ТоварнаяПозиция><Товар>АСПИРИН 0,5 N20 ТАБЛ</Товар></ТоварнаяПозиция>
<ТоварнаяПозиция><КодТовара>A1</КодТовара><Товар>Арбидол капсулы</Товар></ТоварнаяПозиция>
</ТоварныеПозиции></Документ>", Proc.cp1251);
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		// NaklLinker.exe со своим param.xml и логами в папке теста
		void Run(string url, params string[] args)
		{
			string bin = Path.Combine(dir, "bin");
			Directory.CreateDirectory(bin);
			// Each test gets its own copy of the exe, so the param.xml and info.log beside it
			// belong to that test alone.
			File.Copy(Proc.GetProgPath("NaklLinker.exe"), Path.Combine(bin, "NaklLinker.exe"), true);
			File.WriteAllText(Path.Combine(bin, "param.xml"), String.Format("<params><RESTAPI><RestURL>{0}</RestURL></RESTAPI></params>", url));
			using (Process p = Process.Start(new ProcessStartInfo("mono", String.Format("\"{0}\" \"{1}\"", Path.Combine(bin, "NaklLinker.exe"), String.Join("\" \"", args))) { UseShellExecute = false, RedirectStandardOutput = true }))
			{
				// Reading stdout to the end before WaitForExit keeps the child from blocking on a
				// full pipe.
				p.StandardOutput.ReadToEnd();
				p.WaitForExit();
			}
		}

		/// <summary>
		/// Builds "КодТовара=КодСЗИ;" for each position, with an empty side where an element is
		/// absent; a position with neither gives "=;".
		/// </summary>
		static string Codes(string file)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			StringBuilder sb = new StringBuilder();
			foreach (XmlNode tv in doc.SelectNodes("//ТоварнаяПозиция"))
				sb.AppendFormat("{0}={1};", tv.SelectSingleNode("КодТовара") == null ? "" : tv.SelectSingleNode("КодТовара").InnerText, tv.SelectSingleNode("КодСЗИ") == null ? "" : tv.SelectSingleNode("КодСЗИ").InnerText);
			return sb.ToString();
		}

		[Fact]
		public void LinksInPlace()
		{
			Run(standIn.Url, Path.Combine(dir, "in"));
			// Expected: A1 gets 1001, B2 gets 1003, C3 and the codeless position stay without
			// КодСЗИ, and the repeated A1 still gets 1001 even without an EAN.
			Assert.Equal("A1=1001;B2=1003;C3=;=;A1=1001;", Codes(nakl));
			Assert.True(File.Exists(Path.Combine(dir, "in", "n.bak")));

			byte[] linked = File.ReadAllBytes(nakl);
			// A second run over an already linked invoice must leave its bytes unchanged.
			Run(standIn.Url, Path.Combine(dir, "in"));
			Assert.Equal(linked, File.ReadAllBytes(nakl));
		}

		[Fact]
		public void LinksIntoOutFolder()
		{
			Directory.CreateDirectory(Path.Combine(dir, "out"));
			Run(standIn.Url, Path.Combine(dir, "in"), Path.Combine(dir, "out"));
			Assert.Equal("A1=1001;B2=1003;C3=;=;A1=1001;", Codes(Path.Combine(dir, "out", "n.xml")));
		}

		[Fact]
		public void ServerDown()
		{
			byte[] original = File.ReadAllBytes(nakl);
			// A port that was just freed has no listener, so every request fails. The invoice must
			// stay as it was, with no .bak, and the failure must be logged.
			Run(String.Format("http://localhost:{0}", StandIn.FreePort()), Path.Combine(dir, "in"));
			Assert.Equal(original, File.ReadAllBytes(nakl));
			Assert.False(File.Exists(Path.Combine(dir, "in", "n.bak")));
			Assert.Contains("Ошибка связки наименований", File.ReadAllText(Path.Combine(dir, "bin", "info.log"), Proc.cp1251));

			// сервер отвечает ошибкой HTTP не в JSON: накладная не связывается, программа не падает
			string url = String.Format("http://localhost:{0}", StandIn.FreePort());
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(url + "/");
			listener.Start();
			// Handles exactly one request, answering 502 with an HTML body.
			listener.BeginGetContext(ar =>
			{
				HttpListenerContext ctx = listener.EndGetContext(ar);
				ctx.Response.StatusCode = 502;
				byte[] body = Encoding.UTF8.GetBytes("<html>502 Bad Gateway</html>");
				ctx.Response.OutputStream.Write(body, 0, body.Length);
				ctx.Response.Close();
			}, null);
			Run(url, Path.Combine(dir, "in"));
			listener.Close();
			// Even a 502 reply is logged as a connection error to that URL.
			Assert.Contains("Ошибка связки наименований: Error connection to " + url, File.ReadAllText(Path.Combine(dir, "bin", "info.log"), Proc.cp1251));
		}

		[Fact]
		public void RestClientForCallers()
		{
			Proc.SetSetting(standIn.Url, "RestURL", "RESTAPI");
			RestClient rc = new RestClient();
			RestLinkAllRequest req = new RestLinkAllRequest();
			req.tovars.Add(new RestTovar("001", "АРБИДОЛ 0,1 N10 КАПС", "Фармстандарт-Лексредства ОАО", String.Empty));
			RestResult<RestLinkAllReplyV0> res = rc.LinkAllV0(req);
			// The reply's error field holds "SUCCESS" when the request worked.
			Assert.Equal("SUCCESS", res.error);
			Assert.Equal(1001, res.data.links[0].basetov);
			// An unknown route gets the REQUNK error from the stub.
			Assert.Contains("\"REQUNK\"", rc.Query("badroute", String.Empty));
		}
	}
}

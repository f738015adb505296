// Заглушка (stand-in) REST-сервера связки наименований, к которому обращается RestClient из NaklLinker.
// Настоящий сервер здесь недоступен. Заглушка слушает localhost и связывает товары по справочнику basetov.txt
// рядом с exe (строка: код СЗИ;наименование;изготовитель;штрихкоды через пробел): по ЕАН, иначе по Proc.Hash64 наименования.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using ObteVia.RestAPI;

namespace ObteVia
{
	class RestServer
	{
		static JavaScriptSerializer m_jss = new JavaScriptSerializer();
		static List<BaseTovExch> m_basetovs = new List<BaseTovExch>();

		// код СЗИ товара: по штрихкоду, иначе по наименованию, иначе 0
		static int Link(RestTovar tov)
		{
			ulong ean;
			if (ulong.TryParse(tov.ean, out ean))
				foreach (BaseTovExch bt in m_basetovs)
					if (bt.eans.Contains(ean)) return bt.tov_id;
			ulong hash = Proc.Hash64(tov.katalog ?? String.Empty);
			foreach (BaseTovExch bt in m_basetovs)
				if (Proc.Hash64(bt.kat) == hash) return bt.tov_id;
			return 0;
		}

		static string Answer(string path, string body)
		{
			if (path == "/v1/linkall/")
			{
				RestResult<RestLinkAllReply> res = new RestResult<RestLinkAllReply>();
				res.data = new RestLinkAllReply();
				foreach (RestTovar t in m_jss.Deserialize<RestLinkAllRequest>(body).tovars) res.data.links.Add(new RestLink(t.id, Link(t)));
				return m_jss.Serialize(res);
			}
			if (path == "/linkall/")
			{
				RestResult<RestLinkAllReplyV0> res = new RestResult<RestLinkAllReplyV0>();
				res.data = new RestLinkAllReplyV0();
				foreach (RestTovar t in m_jss.Deserialize<RestLinkAllRequest>(body).tovars) res.data.links.Add(new RestLinkV0(t.id, Link(t)));
				return m_jss.Serialize(res);
			}
			RestResult<int> err = new RestResult<int>();
			err.error = "REQUNK";
			err.description = String.Format("Неизвестный запрос {0}", path);
			return m_jss.Serialize(err);
		}

		public static void Main(string[] argv)
		{
			int port = argv.Length > 0 ? argv[0].ToInt32() : new Uri(Proc.GetSetting("RestURL", "RESTAPI")).Port;
			foreach (string line in File.ReadAllLines(Proc.GetProgPath("basetov.txt"), Encoding.UTF8))
			{
				string[] f = line.Split(';');
				if (f.Length < 4) continue;
				List<ulong> eans = new List<ulong>();
				foreach (string e in f[3].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) eans.Add(UInt64.Parse(e));
				m_basetovs.Add(new BaseTovExch(f[0].ToInt32(), 0, f[1], 0, f[2], 0, String.Empty, 0, String.Empty, false, false, false, false, DateTime.Now, eans));
			}

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(String.Format("http://localhost:{0}/", port));
			listener.Start();
			Console.WriteLine("RestServer: http://localhost:{0}/, товаров в справочнике {1}", port, m_basetovs.Count);
			while (true)
			{
				HttpListenerContext ctx = listener.GetContext();
				string answer;
				try
				{
					using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
						answer = Answer(ctx.Request.Url.AbsolutePath, reader.ReadToEnd());
				}
				catch (Exception ex)
				{
					RestResult<int> err = new RestResult<int>();
					err.error = "REQERR";
					err.description = ex.Message;
					answer = m_jss.Serialize(err);
				}
				byte[] bytes = Encoding.UTF8.GetBytes(answer);
				ctx.Response.ContentType = "application/json; charset=utf-8";
				ctx.Response.ContentLength64 = bytes.Length;
				ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
				ctx.Response.Close();
			}
		}
	}
}

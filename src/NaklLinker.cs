/*
 * Links the goods positions of XML invoice files to codes returned by a REST service. Main checks
 * the folder arguments, then hands each *.xml file in the input folder to LinkNakl, which collects
 * the supplier's ИНН and each position's code, name, maker and EAN-13 into one request. RestClient
 * serializes that request to JSON, posts it through Query and turns the reply into a result
 * object; any failure arrives as an empty string. LinkNakl adds a КодСЗИ element to matching
 * positions for each returned link with a positive code, and saves the document only when at least
 * one was added.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Net;
using System.Web.Script.Serialization;

namespace ObteVia
{
    class NaklLinker
    {
		/// <param name="file">путь к файлу накладной</param>
		/// <param name="outfile">путь к результурующему файлу (если не задан, то результат сохраняется в file)</param>
        /// <returns>кол-во связанных наименований</returns>
		public static int LinkNakl(string file, string outfile = null)
		{
			// Counts appended КодСЗИ elements, not distinct server links, so one link matching
			// three positions adds 3.
			int cnt = 0;
			
			// создаем запрос для сервера
			ObteVia.RestAPI.RestLinkAllRequest request = new ObteVia.RestAPI.RestLinkAllRequest();
			
			XmlDocument doc = new XmlDocument();
			
			// читаем файл накладной
			XmlNodeList tvp;
			try
			{
				doc.Load(file);

				// If any single position already carries КодСЗИ, the whole file is skipped and no
				// request is sent.
				if(doc.SelectNodes("//Документ//ТоварныеПозиции//ТоварнаяПозиция//КодСЗИ").Count > 0)
				{
					Proc.ErrorToLog("Код СЗИ уже присутствует в накладной", null, "info.log");
					return 0;
				}
				// Without this node the request goes out with its source left at the request's
				// default.
				XmlNode node = doc.SelectSingleNode("//Документ//ЗаголовокДокумента//РеквизитыПоставщика//ИНН");
				if(node != null)
				{
					request.source = node.InnerText;
				}

				tvp= doc.SelectNodes("//Документ//ТоварныеПозиции//ТоварнаяПозиция");
				if(tvp != null)
				{
					 int cntskip=0;
					 int cnttovshk=0;
					 foreach(XmlNode tv in tvp)
					 {
						 // ищем код поставщика
						 string tovbaseid=String.Empty;
						 string tovname=String.Empty;
						 string tovprovider=String.Empty;
						 string tovbarcode = String.Empty;
						 // Missing child elements leave the value empty rather than null, so the
						 // checks below compare against String.Empty.
						 if(tv.SelectSingleNode("КодТовара") != null)  tovbaseid = tv.SelectSingleNode("КодТовара").InnerText;
						 if(tv.SelectSingleNode("Товар") != null)  tovname = tv.SelectSingleNode("Товар").InnerText;
						 if(tv.SelectSingleNode("Изготовитель") != null)  tovprovider = tv.SelectSingleNode("Изготовитель").InnerText;
						 if(tv.SelectSingleNode("ЕАН13") != null)  tovbarcode = tv.SelectSingleNode("ЕАН13").InnerText;
						 
						 // если сведений достаточно на сервер
						 if( (tovname != String.Empty) && (tovbaseid != String.Empty))
						 {
						   request.tovars.Add(new ObteVia.RestAPI.RestTovar(tovbaseid, tovname, tovprovider, tovbarcode));
						   if(tovbarcode != String.Empty) cnttovshk++;
						 }
						 else
						 {
						 cntskip++;
						 }
					 }
					 Proc.WriteToLog(String.Format("Обработано {0} строк накладной. В том числе {1} штрихкодов", tvp.Count, cnttovshk), "info.log");
					 // Logged on every file, including when the skipped count is 0.
					 Proc.ErrorToLog(String.Format("Пропущено {0} строк накладной. Проверьте наличие тэгов КодТовара и Товар", cntskip), null, "info.log");
				}
				else
				{
					Proc.ErrorToLog("Нет ни одной товарной позиции", null, "info.log");
				}
			}
			catch(Exception ex)
			{
				// Load and XPath errors end processing before any request, so the file is left
				// untouched.
				Proc.ErrorToLog(String.Format("Ошибка обработки накладной {0} {1}", file, ex.Message), null, "info.log");
				return 0;
			}
			RestClient rc = new RestClient();
			// The request is sent even when no position qualified and the tovars list is empty.
			ObteVia.RestAPI.RestResult<ObteVia.RestAPI.RestLinkAllReply> reply = rc.LinkAll(request);
			if(reply.error == "SUCCESS")
			{
					// заполняем ответ сервера
					foreach(var r in reply.data.links)
					{
					   // Links with a basetov_id of 0 or less are treated as unmatched and add
					   // nothing.
					   if(r.basetov_id > 0)
					   {
					       // Matches positions by КодТовара equal to the returned id that have no
					       // КодСЗИ yet. If two positions share code "001" and the server returns
					       // 5, both get <КодСЗИ>5</КодСЗИ> and cnt rises by 2; a repeated link
					       // for the same id adds nothing the second time.
					       XmlNodeList tvs = doc.SelectNodes("//Документ//ТоварныеПозиции//ТоварнаяПозиция[КодТовара=\"" + r.id + "\" and not(КодСЗИ)]");
					       
					       XmlElement node = doc.CreateElement("КодСЗИ");
						   node.InnerText = r.basetov_id.ToString();
						   foreach(XmlNode tv in tvs)
						   {
						     // A cloned node is needed for each position because a single
						     // XmlElement can have only one parent; appending the same element
						     // again would move it.
						     tv.AppendChild(node.CloneNode(true));
						     cnt++;
						   }
						}
					}
			}
			else
			{
				Proc.ErrorToLog(String.Format("Ошибка связки наименований: {0}", reply.description), null, "info.log");
			}
			// если нашли хоть 1 связанное
			if(cnt > 0)
			{
				// делаем бекап файла и сохраняем
				try
				{
					// The rename runs before the save; if it throws, the log entry and the save
					// are skipped and the document is not written.
					Proc.RenameExt(file, ".bak");
					Proc.WriteToLog(String.Format("Связано {0} наименований", cnt), "info.log");
					if(outfile == null) doc.Save(file);
					                    else doc.Save(outfile);
				}
				catch(Exception ex2)
				{
					Proc.ErrorToLog(ex2, String.Format("Не удалось переименовать в bak {0}", file), "info.log");
				}
			}
			 
			return cnt;
		}
		
		public static void Main(string[] argv) 
		{
			 if(argv.Length == 0)
			 {
			     Console.WriteLine("NaklLinker.exe naklfolder [outfolder]");
			     return;
			 }
			 // Only exactly two arguments select an output folder. With three or more, the extra
			 // ones are ignored and each file is saved in place.
			 if(argv.Length == 2)
			 {
			     if(!System.IO.Directory.Exists(argv[1]))
			     {
			       Proc.ErrorToLog(String.Format("Не найдена исходящая папка для выгрузки накладных {0}", argv[1]), null, "info.log");
			       return;
			     }
			 }
			 // проверим входящую папку существует
			 if(!System.IO.Directory.Exists(argv[0]))
			 {
			       Proc.ErrorToLog(String.Format("Не найдена папка с накладными {0}", argv[0]), null, "info.log");
			 }
			 else 
			 {
			   // удаляем старые bak-файлы
			   Proc.DeleteOldBak(argv[0], DateTime.Now.AddDays(-2));
			   
			   string[] fnakls = System.IO.Directory.GetFiles(argv[0], "*.xml");
			   foreach(string fnakl in fnakls)
			   {
			       Proc.WriteToLog(String.Format("Обработка накладной {0}", fnakl), "info.log");
			       // The output path is the output folder passed through AddBS followed by the
			       // bare file name. The returned count is not used here.
			       if(argv.Length == 2) LinkNakl(fnakl, Proc.AddBS(argv[1])+System.IO.Path.GetFileName(fnakl));
			           else LinkNakl(fnakl);
			   }
			}
		}
    }
    
    public class RestClient
	{
	    /// <summary>
	    /// Static, so the serializer and the resolved address are shared by all RestClient
	    /// instances.
	    /// </summary>
	    private static JavaScriptSerializer m_jss = new JavaScriptSerializer();
	    private static string m_url = String.Empty;
	    public RestClient()
		{
		  // The address is resolved by the first constructor call only, from the RESTAPI/RestURL
		  // setting. If the setting is empty, a built-in address is used.
		  if (m_url == String.Empty)
		  {
				 //получить URL из конфигурационного файла
	             m_url = Proc.GetSetting("RestURL", "RESTAPI");  // пробуем прочитать из параметров
	             if(m_url == String.Empty)
	             {
	               m_url = "http://rest.example:1234";
	             }
	      }
		}

		// связать товары
		public ObteVia.RestAPI.RestResult<ObteVia.RestAPI.RestLinkAllReply> LinkAll(ObteVia.RestAPI.RestLinkAllRequest req)
		{
		    // преобразуем объект в строку json
			string jsonreq = m_jss.Serialize(req);
			
			// посылаем запрос и ждем ответ
			string jsonanswer = Query("v1/linkall", jsonreq);
			
			// чо если "пустой"? 
			ObteVia.RestAPI.RestResult<ObteVia.RestAPI.RestLinkAllReply> res;
			
			// Query returns an empty string for every kind of failure, so this is the only point
			// where a connection error becomes a result. Here it gets the code ERRCON.
			if(jsonanswer == String.Empty)
			{
			   res = new ObteVia.RestAPI.RestResult<ObteVia.RestAPI.RestLinkAllReply>();
			   res.error = "ERRCON";
			   res.description="Error connection to " + m_url;
			}
			else
			{
			   // преобразуем в объект
			   res = m_jss.Deserialize<ObteVia.RestAPI.RestResult<ObteVia.RestAPI.RestLinkAllReply>>(jsonanswer);
			}
			return(res);
		}
		// связать товары
		public ObteVia.RestAPI.RestResult<ObteVia.RestAPI.RestLinkAllReplyV0> LinkAllV0(ObteVia.RestAPI.RestLinkAllRequest req)
		{
		    // преобразуем объект в строку json
			string jsonreq = m_jss.Serialize(req);
			
			// посылаем запрос и ждем ответ
			string jsonanswer = Query("linkall", jsonreq);
			
			// чо если "пустой"? 
			ObteVia.RestAPI.RestResult<ObteVia.RestAPI.RestLinkAllReplyV0> res;
			
			// Same handling as LinkAll, but it posts to "linkall" without the v1 prefix and
			// decodes the older reply shape.
			if(jsonanswer == String.Empty)
			{
			   res = new ObteVia.RestAPI.RestResult<ObteVia.RestAPI.RestLinkAllReplyV0>();
			   res.error = "ERRCON";
			   res.description="Error connection to " + m_url;
			}
			else
			{
			   // преобразуем в объект
			   res = m_jss.Deserialize<ObteVia.RestAPI.RestResult<ObteVia.RestAPI.RestLinkAllReplyV0>>(jsonanswer);
			}
			return(res);
		}
		
		// выполнить запрос
		public string Query(string method, string post)
		{
		    string resp = String.Empty;
		    
		    // A null or empty method returns an empty string without any HTTP call, which callers
		    // report as a connection error.
		    if(method == null)
		    {
		       Proc.ErrorToLog("Query: Не задан метод для запроса (null)", null, "info.log");
			   return(resp);
		    }
		    if(method.Length == 0)
		    {
		       Proc.ErrorToLog("Query: Не задан метод для запроса (пустой)", null, "info.log");
			   return(resp);
		    }
		    
		   StringBuilder strb = new StringBuilder();
			// выполняем запрос через http
            strb.AppendFormat("{0}/{1}/", m_url, method);
            
			// The URL ends with a slash: base + "/v1/linkall/" for LinkAll.
			HttpWebRequest req = WebRequest.Create(strb.ToString()) as HttpWebRequest;
			
			req.Method = "POST";
			req.ContentType = "application/json";
			req.Headers.Add(HttpRequestHeader.AcceptCharset, "UTF-8");
			req.Accept = "application/json";
			byte[] post_bytes = Encoding.GetEncoding("UTF-8").GetBytes(post);
			// The length is the byte count of the UTF-8 body, not the character count. A Cyrillic
			// letter takes two bytes.
			req.ContentLength = post_bytes.Length;
			
			try
			{
			
			   using(Stream post_stream = req.GetRequestStream())
			   {
				  post_stream.Write(post_bytes, 0, post_bytes.Length);
				  post_stream.Close();
			   }
    
			   using(Stream resp_stream = req.GetResponse().GetResponseStream())
			   {
				  // The reply is decoded with the system default encoding, while the request body
				  // was sent as UTF-8.
				  using(StreamReader reader = new StreamReader(resp_stream, Encoding.Default))
				  {
					 resp = reader.ReadToEnd();
				  }
			   }
			}
			
			catch (WebException ex)
			{
				Proc.ErrorToLog(ex, "Ошибка JSON запроса", "info.log");
				// An error response body is kept as the result when it parses as JSON, so a server
				// error object still reaches the caller. If ex.Response is null, the exception is
				// caught below and the result becomes empty.
				try
				{
			       using(Stream resp_stream = ex.Response.GetResponseStream())
			       {
				     using(StreamReader reader = new StreamReader(resp_stream, Encoding.Default))
				     {
					   resp = reader.ReadToEnd();
				     }
			       }
			       // тело ошибки не JSON (например, страница прокси) - считаем, что ответа нет
			       m_jss.DeserializeObject(resp);
			
				}
				catch(Exception e)
				{
				Proc.ErrorToLog(e, "Фатальная ошибка JSON запроса", "info.log");
				resp = String.Empty;
				}

			}

		  return(resp);
		}

		// тестирует соединение
		public void Test_Query()
		{
		    // Posts an empty body to a route expected to be unknown. Success means the server
		    // answered with the error code REQUNK, which proves it is reachable and replying in
		    // JSON.
		    String jsonanswer = Query("badroute", String.Empty);
		    
			if(jsonanswer == String.Empty)
			{
			    Console.WriteLine("Test_Query() ошибка соединения с " + m_url);
			}
			else
			{
			    
			    ObteVia.RestAPI.RestResult<int> res = m_jss.Deserialize<ObteVia.RestAPI.RestResult<int>>(jsonanswer);
                if(res.error == "REQUNK")
			    {
			       Console.WriteLine("Test_Query() выполнен");
			    }
			    else
			    {
			      Console.WriteLine("Test_Query() Ошибка теста");
				  Console.WriteLine("Результат запроса:" + jsonanswer);
			    }
			}
		}

		// тестирует функцию связки
		public void Test_LinkAll()
		{
		    ObteVia.RestAPI.RestLinkAllRequest req = new ObteVia.RestAPI.RestLinkAllRequest();
		    req.tovars.Add(new ObteVia.RestAPI.RestTovar("001", "АРБИДОЛ 0,1 N10 КАПС", "Фармстандарт-Лексредства ОАО", "4601669004581"));
		    req.source="test";
		    Console.WriteLine("array size: " + req.tovars.Count);
		    ObteVia.RestAPI.RestResult<ObteVia.RestAPI.RestLinkAllReply> res = LinkAll(req);
            if(res.error == "SUCCESS")
			    {
			       Console.WriteLine("Test_LinkAll() Запрос выполнен");
			       // Reads links[0] directly, so a successful reply with an empty links list would
			       // throw here.
			       Console.WriteLine("Код СЗИ: " + res.data.links[0].basetov_id);
			    }
			    else
			    {
			      Console.WriteLine("Ошибка запроса");
				  Console.WriteLine("Код ошиюки:" + res.error);
				  Console.WriteLine("Описание ошибюки:" + res.description);
			    }
		}
		/// <summary>
		/// Checks the older endpoint through LinkAllV0, which exposes the code as basetov instead
		/// of basetov_id.
		/// </summary>
		public void Test_LinkAllV0()
		{
		    ObteVia.RestAPI.RestLinkAllRequest req = new ObteVia.RestAPI.RestLinkAllRequest();
		    req.tovars.Add(new ObteVia.RestAPI.RestTovar("001", "АРБИДОЛ 0,1 N10 КАПС", "Фармстандарт-Лексредства ОАО", "4601669004581"));
		    req.source="test";
		    ObteVia.RestAPI.RestResult<ObteVia.RestAPI.RestLinkAllReplyV0> res = LinkAllV0(req);
            if(res.error == "SUCCESS")
			    {
			       Console.WriteLine("Test_LinkAll() Запрос выполнен");
			       Console.WriteLine("Код СЗИ: " + res.data.links[0].basetov);
			    }
			    else
			    {
			      Console.WriteLine("Ошибка запроса");
				  Console.WriteLine("Код ошиюки:" + res.error);
				  Console.WriteLine("Описание ошибюки:" + res.description);
			    }
		}
	}
    
}

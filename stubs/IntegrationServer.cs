// Stand-in for the central integration web service (not the real product): stores each posted Evrak JSON as DATA/evrak/<ServerID>.json.
using System.Net;
using System.Text;
using System.Text.Json;

static class IntegrationServer
{
	static readonly object gate = new object();

	public static void Start(string data, int port)
	{
		var dir = Directory.CreateDirectory(Path.Combine(data, "evrak")).FullName;
		var l = new HttpListener();
		l.Prefixes.Add($"http://127.0.0.1:{port}/");
		l.Start();
		new Thread(() =>
		{
			for (;;)
			{
				var c = l.GetContext();
				ThreadPool.QueueUserWorkItem(_ => Serve(c, dir));
			}
		}) { IsBackground = true }.Start();
	}

	static void Serve(HttpListenerContext c, string dir)
	{
		var r = c.Response;
		string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd(), res;
		try
		{
			if (c.Request.HttpMethod != "POST")
			{
				r.StatusCode = 405;
				res = "POST only";
			}
			else
			{
				JsonDocument.Parse(body).Dispose();
				int n;
				lock (gate)
				{
					n = Directory.GetFiles(dir, "*.json").Length + 1;
					File.WriteAllText(Path.Combine(dir, n + ".json"), body);
				}
				r.ContentType = "application/json";
				res = $"{{\"ServerID\":{n},\"Notlar\":\"Evrak {n} kaydedildi\"}}";
			}
		}
		catch (JsonException e)
		{
			r.StatusCode = 400;
			res = e.Message;
		}
		var b = Encoding.UTF8.GetBytes(res);
		r.ContentLength64 = b.Length;
		r.OutputStream.Write(b);
		r.Close();
	}
}

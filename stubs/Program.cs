// Entry point of the stand-ins: SQL Server over SQLite and the central integration web service, on 127.0.0.1.
static class Program
{
	static void Main(string[] a)
	{
		var d = Directory.CreateDirectory(a[0]).FullName;
		int s = Port("STUB_SQL_PORT", 1433), h = Port("STUB_HTTP_PORT", 8090);
		SqlServer.Start(d, a[1], s);
		IntegrationServer.Start(d, h);
		Console.WriteLine($"stubs: sql 127.0.0.1:{s} http 127.0.0.1:{h} data {d}");
		Thread.Sleep(Timeout.Infinite);
	}

	static int Port(string n, int d) => int.TryParse(Environment.GetEnvironmentVariable(n), out var p) ? p : d;
}

namespace Vigil;


using Core;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

public static class Program
{
	public static void Main(string[] args)
	{
		WriteGate();
		Host.CreateDefaultBuilder(args).UseWindowsService(o => o.ServiceName = "Vigil")
			.ConfigureServices(s => s.AddHostedService<CheckerWorker>()).Build().Run();
	}

	public static string Arg(string[] args, string name)
	{
		var i = Array.IndexOf(args, name);
		return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
	}

	/// <summary>
	/// Reloads the licence and writes its gate state to the database.
	/// </summary>
	private static void WriteGate()
	{
		try
		{
			using var db = new Db();
			Licensing.Reload();
			Licensing.WriteGate(db);
		}
		catch (Exception e) { Log.Write("Licence gate: " + e.Message); }
	}
}

/// <summary>The checking engine, for the time when it runs as the Windows service instead of inside the tray.</summary>
internal sealed class CheckerWorker : BackgroundService
{
	protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
		Task.Factory.StartNew(
			() => new Engine("service").Run(stoppingToken),
			stoppingToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
}

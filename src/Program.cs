/*
 * Hosts PrintBehavior at the root of a WebSocket server on the first argument's address, or
 * localhost:8181, until standard input yields a line or ends.
 */
using System;
using WebSocketSharp.Server;

namespace App.Printing
{
	/// <summary>
	/// Starts the print service
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			var address = args.Length > 0 ? args[0] : "ws://localhost:8181";
			var server = new WebSocketServer(address);
			server.AddWebSocketService<PrintBehavior>("/");
			server.Start();
			Console.WriteLine("Listening on " + address);
			Console.ReadLine();
			server.Stop();
		}
	}
}

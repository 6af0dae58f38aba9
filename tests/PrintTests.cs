/*
 * Starts the built program under mono on a free port for each test, talks to it through a
 * WebSocket client and stops it in Dispose by closing its standard input. Answers are queued as
 * they arrive, so a test can wait for one with a timeout. Printing is checked through the files
 * that appear in the PDF printer's output folder, which are read with poppler tools.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace App.Printing.Tests
{
	/// <summary>
	/// The built program, talked to as a web page would
	/// </summary>
	public class PrintTests : IDisposable
	{
		private const string Printed = "/var/spool/cups-pdf/out";
		private readonly Process program;
		private readonly WebSocket client;
		private readonly BlockingCollection<JObject> answers = new BlockingCollection<JObject>();

		public PrintTests()
		{
			var address = "ws://localhost:" + FreePort();
			program = Start("mono", "App.Printing.exe " + address);
			// Blocks until the program prints its Listening line, so the client does not connect
			// before the server has started.
			program.StandardOutput.ReadLine();
			client = new WebSocket(address);
			client.OnMessage += (sender, e) => answers.Add(JObject.Parse(e.Data));
			client.Connect();
		}

		public void Dispose()
		{
			// Closing standard input ends the program's Console.ReadLine, which lets it stop the
			// server and exit.
			program.StandardInput.Close();
			program.WaitForExit();
		}

		[Fact]
		public void GetPrintersAnswersWithThePdfPrinter()
		{
			GetPrinters();
		}

		[Fact]
		public void PrintsTextOnMorePagesButNothingForAnEmptyTextOrAFileAddress()
		{
			var text = new { method = "Print", printerName = "PDF", printUri = "Hello printer\n" + string.Join("\n", Enumerable.Range(1, 200)) };
			// The empty text and the file address go first, and the test expects no output from
			// them: only one new file may appear after all three messages.
			var pdf = NextPrinted(new { method = "print", printUri = "" }, new { method = "print", usePrintUri = true, printUri = "file:///etc/hostname" }, text);
			GetPrinters();
			Assert.Contains("Hello printer", Run("pdftotext", pdf + " -"));
			Assert.True(Pages(pdf) > 1);
		}

		[Fact]
		public void PrintsEveryPageOfAPdfByUrl()
		{
			Assert.Equal(2, Pages(NextPrinted(new { method = "print", usePrintUri = true, printUri = Serve("two-pages.pdf", "application/pdf") })));
		}

		[Fact]
		public void PrintsImagesByUrlOneAfterAnother()
		{
			var address = Serve("image.png", "image/png");
			for (var i = 0; i < 3; i++)
			{
				var pdf = NextPrinted(new { method = "print", usePrintUri = true, printUri = address });
				// pdfimages -list prints two header lines and one row per image, so three lines
				// mean exactly one image in the PDF.
				Assert.Equal(3, Run("pdfimages", "-list " + pdf).Trim().Split('\n').Length);
			}
		}

		private void GetPrinters()
		{
			Send(new { method = "getPrinters", requestId = 7 });
			Assert.True(answers.TryTake(out var answer, 30000));
			Assert.Contains("PDF", answer["printers"].Values<string>());
			Assert.Equal("getPrinters", answer["method"]);
			Assert.Equal(7, answer["requestId"]);
		}

		private string NextPrinted(params object[] messages)
		{
			var before = Directory.GetFiles(Printed);
			foreach (var message in messages)
			{
				Send(message);
			}
			var printed = before;
			// Re-reads the folder until a new file exists and lpstat -o lists no pending jobs,
			// waiting at most 60 seconds.
			Assert.True(SpinWait.SpinUntil(() => (printed = Directory.GetFiles(Printed).Except(before).ToArray()).Length > 0 && Run("lpstat", "-o") == "", 60000));
			return Assert.Single(printed);
		}

		private void Send(object message) => client.Send(JObject.FromObject(message).ToString());

		private static int Pages(string pdf) => int.Parse(Regex.Match(Run("pdfinfo", pdf), @"Pages:\s+(\d+)").Groups[1].Value);

		private static Process Start(string file, string arguments) => Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });

		private static string Run(string tool, string arguments)
		{
			using (var process = Start(tool, arguments))
			{
				return process.StandardOutput.ReadToEnd();
			}
		}

		private static int FreePort()
		{
			// Port 0 lets the system pick an unused port, which is released again for the caller
			// to bind.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static string Serve(string file, string contentType)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://localhost:" + FreePort() + "/");
			listener.Start();
			ThreadPool.QueueUserWorkItem(state =>
			{
				while (true)
				{
					// Every request, whatever its path, gets the same file, and the loop never
					// ends.
					var response = listener.GetContext().Response;
					response.ContentType = contentType;
					response.Close(File.ReadAllBytes(file), false);
				}
			});
			return listener.Prefixes.First();
		}
	}
}

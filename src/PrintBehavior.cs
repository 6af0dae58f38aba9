/*
 * Handles print requests that arrive as JSON over a WebSocket connection, using keys and values
 * from ws.WSM. A print request either fetches an http or https address and prints it as an image
 * or PDF based on the response content type, or prints the supplied string itself as plain text. A
 * printer-list request replies on the same connection with the installed printer names and echoes
 * the request's method and requestId. Every download first goes through ToWebUri.
 */
using System;
using WebSocketSharp;
using WebSocketSharp.Server;
using WebSocketSharp.Net.WebSockets;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Drawing.Printing;
using Newtonsoft.Json;
using RawPrint;
using PdfiumViewer;
using System.Net;
using System.Drawing;

namespace App.Printing
{
	/// <summary>
	/// WebSocket Server behavior
	/// </summary>
	class PrintBehavior : WebSocketBehavior
	{
		/// <summary>
		/// Shared by every connection; when set, PrintText uses it and leaves it undisposed.
		/// </summary>
		public static System.Drawing.Font? PrintFont { get; set; } = null;

		protected override void OnMessage(MessageEventArgs e)
		{
			using (TextReader reader = new StringReader(e.Data))
			{
				JObject json = (JObject)JToken.ReadFrom(new JsonTextReader(reader));

				// Trimming and lowercasing lets a value such as " Print " still match.
				var method = ((string)json.GetValue(ws.WSM.method()))?.Trim().ToLowerInvariant();
				if (method == ws.WSM.print())
				{
					var usePrintUri = (bool?)json.GetValue(ws.WSM.usePrintUri());
					var printerName = (string)json.GetValue(ws.WSM.printerName());
					var printUri = (string)json.GetValue(ws.WSM.printUri());
					if (usePrintUri == true && !string.IsNullOrEmpty(printUri))
					{
						// This request only reads the content type; the chosen print method
						// downloads the document again.
						HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ToWebUri(printUri));

						// Kept when the request cannot be created or gives no response.
						var docType = ws.WSM.defaultContentType();

						if (request != null)
						{
							HttpWebResponse response = (HttpWebResponse)request.GetResponse();

							if (response != null)
							{
								docType = response.ContentType.ToLower();
								response.Close();
							}
						}

						// Content types that are neither image nor PDF print nothing.
						if (docType.StartsWith(ws.WSM.imageContentType()))
						{
							PrintImage(printUri,printerName);
						}
						else if (docType.StartsWith(ws.WSM.pdfContentType()))
						{
							PrintPdfDocument(printUri,printerName);
						}
					}
					else if (!string.IsNullOrEmpty(printUri))
					{
						// Without usePrintUri set to true, printUri holds the text to print rather
						// than an address.
						PrintText(printUri, printerName);
					}
				}
				else if (method == ws.WSM.getPrinters())
				{
					JObject resp = new JObject();
					JArray printers = new JArray();
					for (int i = 0; i < System.Drawing.Printing.PrinterSettings.InstalledPrinters.Count; i++)
						printers.Add(System.Drawing.Printing.PrinterSettings.InstalledPrinters[i]);

					resp.Add(ws.WSM.printers(), printers);
					// Echoing method and requestId lets the client match this reply to its
					// request.
					resp.Add(ws.WSM.method(), json.GetValue(ws.WSM.method()));
					resp.Add(ws.WSM.requestId(), json.GetValue(ws.WSM.requestId()));


					Send(resp.ToString());
				}
			}
		}

		protected void PrintText(string text, string? printerName)
		{
			PrintDocument pd = new PrintDocument();
			if (printerName != null)
			{
				pd.PrinterSettings.PrinterName = printerName;
			}
				
			// Runs once per page and shortens the captured text each time.
			pd.PrintPage += new PrintPageEventHandler((object sender, PrintPageEventArgs e) =>
			{
				if (e.Graphics != null)
				{
					
					var font = PrintBehavior.PrintFont ?? new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 12);

					e.Graphics.MeasureString(text, font,
						e.MarginBounds.Size, System.Drawing.StringFormat.GenericTypographic, out int charactersOnPage, out int linesPerPage);
					e.Graphics.DrawString(text, font, System.Drawing.Brushes.Black, e.MarginBounds, System.Drawing.StringFormat.GenericTypographic);
					// Only a font created here is disposed, never the shared one.
					if (font != PrintBehavior.PrintFont)
					{
						font.Dispose();
					}

					// For example, 5000 characters of which 1800 fit leave 3200 for the next page;
					// printing stops when none remain.
					text = text.Substring(charactersOnPage);
					e.HasMorePages = text.Length > 0;


				}
			});
			pd.Print();
			pd.Dispose();
		}

		protected void PrintImage(string imageUrl, string? printerName)
		{
			PrintDocument pd = new PrintDocument();
			if (printerName != null)
			{
				pd.PrinterSettings.PrinterName = printerName;
			}
			// HasMorePages is never set, so exactly one page is printed.
			pd.PrintPage += new PrintPageEventHandler((object sender, PrintPageEventArgs e) =>
			{
				if (e.Graphics != null)
				{
					using (var client = new WebClient())
					{
						// The image is downloaded inside the page handler, then scaled into the
						// margin bounds.
						using (var m = new MemoryStream(client.DownloadData(ToWebUri(imageUrl))))
						{
							using (Image img = Image.FromStream(m))
							{
								e.Graphics.DrawImage(img, e.MarginBounds);
							}
						}
					}
				}
			});
			pd.Print();
			pd.Dispose();
		}
		
		protected void PrintPdfDocument(string docUrl, string? printerName)
		{
			string path = DownloadToTempFile(docUrl);

			PdfDocument? pdfDocument = null;
			PrintDocument? pd = null;

			// The finally block disposes both objects and removes the temporary file even when
			// loading or printing throws.
			try
			{
				pdfDocument = PdfDocument.Load(path);
				pd = pdfDocument.CreatePrintDocument();
				if (printerName != null)
				{
					pd.PrinterSettings.PrinterName = printerName;
				}

				pd.Print();
			}
			finally
			{
				pdfDocument?.Dispose();
				pd?.Dispose();
				File.Delete(path);
			}
		}

		protected void PrintRaw(string docUrl)
		{
			var path = DownloadToTempFile(docUrl);

			// A fresh PrintDocument supplies the default printer name.
			PrintDocument pd = new PrintDocument();
			IPrinter printer = new Printer();
			// The job is named after the address's file name without its extension.
			printer.PrintRawFile(pd.PrinterSettings.PrinterName, path, Path.GetFileNameWithoutExtension(docUrl), false);

			File.Delete(path);
		}
		
		/// <summary>
		/// The caller owns the returned temporary file and must delete it.
		/// </summary>
		protected string DownloadToTempFile(string uri)
		{
			var path = Path.GetTempFileName();

			using (var client = new WebClient())
			{
				client.DownloadFile(ToWebUri(uri), path);
			}

			return path;
		}

		private static Uri ToWebUri(string address)
		{
			// A relative address makes the Uri constructor throw.
			var uri = new Uri(address, UriKind.Absolute);
			// Rejects schemes such as file or ftp.
			if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
			{
				throw new ArgumentException("Only http and https addresses can be printed.", nameof(address));
			}
			return uri;
		}
	}
}

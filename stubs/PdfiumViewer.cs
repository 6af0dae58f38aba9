// Stand-in for PdfiumViewer, which NuGet does not serve: poppler's pdftoppm renders the pages to images.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;

namespace PdfiumViewer
{
	/// <summary>
	/// A PDF file rendered to one image a page
	/// </summary>
	public class PdfDocument : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public static PdfDocument Load(string path)
		{
			var document = new PdfDocument();
			Directory.CreateDirectory(document.folder);
			var pdftoppm = Process.Start("pdftoppm", $"-png \"{path}\" \"{document.folder}/page\"");
			pdftoppm.WaitForExit();
			if (pdftoppm.ExitCode != 0)
			{
				document.Dispose();
				throw new InvalidDataException("Not a PDF file: " + path);
			}
			return document;
		}

		public PrintDocument CreatePrintDocument()
		{
			var pages = Directory.GetFiles(folder);
			Array.Sort(pages);
			var page = 0;
			var pd = new PrintDocument();
			pd.PrintPage += (sender, e) =>
			{
				using (var img = Image.FromFile(pages[page++]))
				{
					e.Graphics.DrawImage(img, e.MarginBounds);
				}
				e.HasMorePages = page < pages.Length;
			};
			return pd;
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}
	}
}

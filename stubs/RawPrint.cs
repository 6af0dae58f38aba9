// Stand-in for RawPrint, which NuGet does not serve: hands the file unchanged to the CUPS spooler.
using System.Diagnostics;

namespace RawPrint
{
	/// <summary>
	/// Sends files to a printer as they are
	/// </summary>
	public interface IPrinter
	{
		void PrintRawFile(string printer, string path, string documentName, bool paused);
	}

	public class Printer : IPrinter
	{
		public void PrintRawFile(string printer, string path, string documentName, bool paused)
		{
			Process.Start("lp", $"-d \"{printer}\" -t \"{documentName}\" -o raw {(paused ? "-H hold " : "")}\"{path}\"").WaitForExit();
		}
	}
}

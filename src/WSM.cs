/*
 * Names the JSON keys, method values and content types of the print protocol, each as a method
 * returning a constant string.
 */
namespace ws
{
	/// <summary>
	/// Keys and values of the print protocol
	/// </summary>
	static class WSM
	{
		public static string method() => "method";
		public static string print() => "print";
		public static string getPrinters() => "getprinters";
		public static string usePrintUri() => "usePrintUri";
		public static string printerName() => "printerName";
		public static string printUri() => "printUri";
		public static string printers() => "printers";
		public static string requestId() => "requestId";
		/// <summary>
		/// Only the prefix shared by image types such as image/png, unlike the two whole content
		/// types below.
		/// </summary>
		public static string imageContentType() => "image/";
		public static string pdfContentType() => "application/pdf";
		public static string defaultContentType() => "application/octet-stream";
	}
}

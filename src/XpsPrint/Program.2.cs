/*
 * Sends a document named on the command line to a printer: Main passes the first argument to
 * PrintXPS, which writes that XPS file to the default printer's queue.
 */
using System;
using System.Drawing.Printing;
using System.Printing;
using System.Windows.Xps;
using mshtml;
using Microsoft.Win32;

namespace XPSPrint
{
    class Program
    {
        static void PrintXPS(string file)
        {
            PrintServer printServer = new PrintServer();
            PrinterSettings printerSettings = new PrinterSettings();
            // A new PrinterSettings holds the system default printer's name, so the job goes to
            // that printer.
            PrintQueue printQueue = new PrintQueue(printServer, printerSettings.PrinterName);
            XpsDocumentWriter xpsDocumentWriter = PrintQueue.CreateXpsDocumentWriter(printQueue);
            xpsDocumentWriter.Write(file);
        }
        static void PrintHTML(string printer,string file)
        {
            var htmlDoc = new HTMLDocument();
            var ddoc = ((DispHTMLDocument)htmlDoc)
                .createDocumentFromUrl(file,null);
            // Passing true asks MSHTML to show its print dialog.
            ddoc.execCommand("Print", true, 0);
        }

        [STAThread]
        static void Main(string[] args)
        {
            // With no argument, args[0] throws IndexOutOfRangeException.
            PrintXPS(args[0]);
        }
    }
}

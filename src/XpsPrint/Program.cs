/*
 * Prints an XPS document, from a local path or an https URL, to a named local queue, a
 * "\\server\share" queue or the default queue, as many times as the last argument says. Main
 * starts PrintXPSToPrinter on an STA thread. PrintXPSToPrinter parses the arguments, resolves a
 * PrintQueue and downloads the file if needed. On Windows 7 it prints each copy through
 * PrintXpsFile, which streams the file into a native XpsPrint job and waits on a completion event.
 * Elsewhere it hands the file to an XpsDocumentWriter for each copy.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace XpsPrint
{
    class Program
    {
        /// <summary> 
        /// Imports StartXpsPrintJob from XpsPrint.dll as a C# function.
        /// </summary>
        [DllImport("XpsPrint.dll", CharSet = CharSet.Unicode)]
        private static extern int StartXpsPrintJob(
            string printerName,
            string jobName,
            string outputFileName,
            IntPtr progressEvent,
            SafeWaitHandle completionEvent,
            byte[] printablePagesOn,
            uint printablePagesOnCount,
            out IXpsPrintJob xpsPrintJob,
            out IXpsPrintJobStream documentStream,
            IntPtr printTicketStream);

        /// <summary>
        /// COM interop uses declaration order for vtable slots, so the members of these interfaces
        /// must keep their order and signatures.
        /// </summary>
        [ComImport, Guid("5ab89b06-8194-425f-ab3b-d7a96e350161"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IXpsPrintJob
        {
            void Cancel();

            XPS_JOB_STATUS GetJobStatus();
        }

        [ComImport, Guid("7a77dc5f-45d6-4dff-9307-d8cb846347ca"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IXpsPrintJobStream
        {
            /// <summary>
            /// Read stays ahead of Write so that Write lands in the right slot; with SizeParamIndex
            /// = 1, the byte count marshalled is taken from cb.
            /// </summary>
            void Read(
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv,
            uint cb,
            out uint pcbRead);

            void Write(
                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv,
                uint cb,
                out uint pcbWritten);

            void Close();
        }

        /// <summary>
        /// These values are compared with the completion code the native status returns, so each
        /// number must stay as written.
        /// </summary>
        private enum XPS_JOB_COMPLETION
        {
            XPS_JOB_IN_PROGRESS = 0,
            XPS_JOB_COMPLETED = 1,
            XPS_JOB_CANCELLED = 2,
            XPS_JOB_FAILED = 3
        }

        /// <summary>
        /// The native status structure is copied into this one field by field, so the field order
        /// and types must match its layout.
        /// </summary>
        private struct XPS_JOB_STATUS
        {
            public uint jobId;
            public int currentDocument;
            public int currentPage;
            public int currentPageTotal;
            public XPS_JOB_COMPLETION completion;
            public int jobStatus;
        }

        const int ERROR_PRINT_CANCELLED = 63;
        /// <summary>
        /// This is the HRESULT form of ERROR_PRINT_CANCELLED: the 0x8007 prefix wraps Win32 code 63
        /// (0x3F). It is the value PrintXpsFile throws and PrintXPSToPrinter tests.
        /// </summary>
        const int HR_ERROR_PRINT_CANCELLED = unchecked((int)0x8007003F);

        public static void PrintXPSToPrinter(string[] args)
        {
            string xpsFilePath;
            int copies;

            string printerName = null;
            // args[0] is not read. For example, ["x", "doc.xps", "\\srv\lab", "2"] gives path
            // doc.xps, printer \\srv\lab and 2 copies, while ["x", "doc.xps", "2"] gives no
            // printer name and 2 copies.
            xpsFilePath = args[1];

            if (args.Length > 3)
            {
                printerName = args[2];
            }

            // The count is always the last argument, whether or not a printer name was given. It
            // is parsed before the try block, so a non-numeric value is not reported by the catch
            // below.
            copies = int.Parse(args[args.Length -1]);

            try
            {
                bool printerIsRemote = false;
            
                System.Printing.PrintQueue printer = null;

                if (printerName != null && printerName.StartsWith("\\\\"))
                {
                    // For "\\srv\lab", Substring(2) gives "srv\lab", which splits into ["srv",
                    // "lab"]. A name with more parts, such as "\\srv\a\b", is not treated as
                    // remote and is looked up on the local server under its full name.
                    string[] printerNameParts = printerName.Substring(2).Split('\\');

                    if (printerNameParts != null && printerNameParts.Length == 2)
                    {
                        // This is a remote printer in the form
                        // "\\" + serverName + "\" + printerShareName.
                        // Construct a PrintQueue object to represent a printer share.
                        System.Printing.PrintServer printServer =
                               new System.Printing.PrintServer("\\\\" + printerNameParts[0]);
                        printer = printServer.GetPrintQueue(printerNameParts[1]);
                        printerIsRemote = true;
                    }
                }
                
                // The local lookup is skipped only when the name was split into a server and a
                // share.
                if (printerIsRemote == false)
                {
                    // Get the named local print queue.
                    System.Printing.LocalPrintServer printServer = new System.Printing.LocalPrintServer();
                    if (printerName != null)
                    {
                        printer = printServer.GetPrintQueue(printerName);
                    }
                }

                // This is reached when no printer name was given.
                if (printer == null)
                {
                    printer = System.Printing.LocalPrintServer.GetDefaultPrintQueue();
                }

                string xpsFile;
                // The prefix is matched without regard to case, so "HTTPS:" is accepted; any other
                // value, including an http URL, is used as a file path.
                if (xpsFilePath != null && xpsFilePath.StartsWith("https:", true, System.Globalization.CultureInfo.InvariantCulture))
                {
                    // GetTempFileName creates an empty .tmp file; appending ".xps" gives a
                    // separate path, and the download is written there.
                    xpsFile = Path.GetTempFileName() + ".xps";
                    System.Net.WebClient webClient = new System.Net.WebClient();
                    string token = Environment.GetEnvironmentVariable("TABULA_COOKIE");
                    if (!string.IsNullOrEmpty(token))
                    {
                       // If the environment variable is set, its whole value is sent as the Cookie
                       // header of the download request.
                       webClient.Headers.Add(System.Net.HttpRequestHeader.Cookie, token);
                    }
                    webClient.DownloadFile(xpsFilePath, xpsFile);
                }
                else
                {
                    xpsFile = xpsFilePath;
                }

                // Only Windows 6.1 takes the native XpsPrint path; every other version uses
                // XpsDocumentWriter.
                if (Environment.OSVersion.Version.Major == 6       // Windows 7
                    && Environment.OSVersion.Version.Minor == 1)
                {
                    try
                    {
                        // The loop is inside the try, so a cancelled copy stops the copies still
                        // to come.
                        for (int i = 0; i < copies; i++)
                        {
                            PrintXpsFile(xpsFile, printer.FullName);
                        }
                    }
                    catch (COMException exception)
                    {
                        // A cancel is reported as "Cancelled."; any other COM error is rethrown to
                        // the outer catch, which prints its message.
                        if (exception.HResult == HR_ERROR_PRINT_CANCELLED)
                        {
                            //
                            // User canceled the print job, there is no reason to show an error message.
                            //
                            Console.WriteLine("Cancelled.");
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < copies; i++)
                    {
                        // A new writer is made for each copy, and each Write sends the whole
                        // document.
                        System.Windows.Xps.XpsDocumentWriter xpsw = System.Printing.PrintQueue.CreateXpsDocumentWriter(printer);
                        xpsw.Write(xpsFile);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception has occurred.
                Console.WriteLine("Exception occured : {0}", ex.Message);
            }
        }


        private static void PrintXpsFile(string xpsFilePath, string printerName)
        {
            // The event starts unsignalled and is handed to the print job, which signals it when
            // the job ends.
            using (ManualResetEvent completionEvent = new ManualResetEvent(false))
            {
                IXpsPrintJob xpsPrintJob;
                IXpsPrintJobStream xpsPrintJobStream;

                // Start the XpsPrint job.
                int hr = StartXpsPrintJob(
                    printerName,    // printer name
                    null,           // job name
                    null,           // output file name
                    IntPtr.Zero,    // progress notification
                    completionEvent.SafeWaitHandle, // completion notification
                    null,           // all pages
                    0,
                    out xpsPrintJob,
                    out xpsPrintJobStream,
                    IntPtr.Zero);   // print ticket

                // A negative HRESULT is a failure. It is thrown here, before the try block, so the
                // finally block never releases unassigned out references.
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }

                try
                {
                    // Write the XPS document to the print job stream.
                    byte[] buffer = new byte[10 * 1024];

                    // The file is copied in 10,240-byte chunks. A 25,000-byte file goes through as
                    // 10,240, 10,240 and 4,520 bytes, and the next read returns 0, which ends the
                    // loop.
                    using (FileStream fileStream = new FileStream(xpsFilePath, FileMode.Open, FileAccess.Read))
                    {
                        int count;

                        do
                        {
                            count = fileStream.Read(buffer, 0, buffer.Length);

                            if (count > 0)
                            {
                                uint bytesWritten;
                                xpsPrintJobStream.Write(buffer, (uint)count, out bytesWritten);
                            }
                        }
                        while (count > 0);
                    }

                    // Indicate that the entire XPS document has been written.
                    xpsPrintJobStream.Close();

                    // Wait until the job completes.
                    completionEvent.WaitOne();

                    // Check the status to see if it completed successfully.
                    var status = xpsPrintJob.GetJobStatus();

                    // The status is read only after the event fires, so an in-progress result is
                    // treated as an error.
                    switch (status.completion)
                    {
                        case XPS_JOB_COMPLETION.XPS_JOB_COMPLETED:
                            {
                                // Printing completed successfully.
                                break;
                            }

                        // This raises a COMException whose HResult equals
                        // HR_ERROR_PRINT_CANCELLED, which the Windows 7 branch of
                        // PrintXPSToPrinter catches.
                        case XPS_JOB_COMPLETION.XPS_JOB_CANCELLED:
                            {
                                // The user cancelled the job.
                                Marshal.ThrowExceptionForHR(HR_ERROR_PRINT_CANCELLED);
                                break;
                            }

                        // jobStatus holds the HRESULT of the failure, and it is turned into the
                        // matching exception.
                        case XPS_JOB_COMPLETION.XPS_JOB_FAILED:
                            {
                                // The Print system did not complete the job. For example, the printer might have been turned off,
                                // or the printer does not support XPS printing.
                                throw Marshal.GetExceptionForHR(status.jobStatus);
                            }

                        case XPS_JOB_COMPLETION.XPS_JOB_IN_PROGRESS:
                            {
                                // The job is still in progress. This should never happen.
                                throw new InvalidOperationException();
                            }
                    }
                }
                finally
                {
                    // Both COM objects are released on every path after a successful start,
                    // including after the exceptions thrown above.
                    Marshal.ReleaseComObject(xpsPrintJob);
                    Marshal.ReleaseComObject(xpsPrintJobStream);
                }
            }
        }

        /// <summary>
        /// Runs the printing on a separate STA thread.
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            // Threads are foreground by default, so the process keeps running after Main returns
            // until printing ends.
            Thread mainThread = new Thread(() =>
            {
                PrintXPSToPrinter(args);
            });

            // The apartment state can only be set before Start, which is why this call comes
            // first.
            mainThread.SetApartmentState(ApartmentState.STA);
            mainThread.Start();
        }
    }
}

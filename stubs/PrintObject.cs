// Stand-in for ThermalDotNet.PrintObject, the kiosk's thermal ticket printer: each ticket is written to a
// text file <barcode>.txt in the folder that App.config names (appSettings "ticketsFolder", relative to
// the program's folder), and logged.
using System;
using System.Configuration;
using System.IO;

namespace ThermalDotNet
{
    /// <summary>A ticket printer.</summary>
    public class PrintObject
    {
        private readonly int _printerNumber;

        public PrintObject(int printerNumber)
        {
            _printerNumber = printerNumber;
        }

        /// <summary>Prints a visitor ticket with its barcode on the named printer, after the template.</summary>
        public void printTicketToTicketing(string barcode, string printerDriver, string printerName, string templateLocation)
        {
            string folder = ConfigurationManager.AppSettings["ticketsFolder"];
            folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(folder) ? "tickets" : folder);
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, barcode + ".txt");
            File.WriteAllText(file, string.Format("Bilhete: {0}\r\nData: {1:yyyy-MM-dd HH:mm:ss}\r\nImpressora: {2} ({3}, {4})\r\nModelo: {5}\r\n",
                barcode, DateTime.Now, printerName, printerDriver, _printerNumber, templateLocation));
            AccessUtils.AccessUtils.Log.Info("PrintObject: ticket " + barcode + " printed to " + file);
        }
    }
}

/*
 * Reads the settings file named by the first argument into the private Settings holder, builds one
 * connector from its provider type and options, then picks a single connector call by the second
 * argument and writes the result to standard output. Exit codes are 2 for a usage problem, 1 for
 * any exception and 0 for success. Each job reads its own extra arguments from positions 2 and 3.
 * Create runs before the job name is checked, so a bad settings file fails with 1 even when the
 * job name is unknown.
 */
using ERacunConnector;
using ERacunConnector.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// Calls one job of a connector whose provider and options come from a JSON settings file and
    /// prints what the job returns; a failing job prints its message and exits with 1.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "Usage: SETTINGS.json (ping | send FILE.xml INVOICE-NUMBER | status ID | receive [SINCE] | receive-one ID | apikey)";

        private sealed class Settings
        {
            public ProviderType ProviderType { get; set; }

            /// <summary>
            /// The initializer keeps Options non-null when the settings JSON has no Options key, so
            /// Create still receives an object.
            /// </summary>
            public ProviderOptions Options { get; set; } = new ProviderOptions();
        }

        private static async Task<int> Main(string[] args)
        {
            // The settings path and the job name are the minimum; with fewer arguments the usage
            // line is printed and no file is read.
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                // A file whose whole content is the JSON literal null deserializes to null
                // settings, so the next line throws and the catch below reports it with exit code
                // 1.
                var settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(args[0]));
                var connector = ERacunConnector.ERacunConnector.Create(settings.ProviderType, settings.Options);
                switch (args[1])
                {
                    case "ping":
                        Console.WriteLine(await connector.PingAsync());
                        break;
                    case "apikey":
                        Console.WriteLine(await connector.GetApiKeyAsync());
                        break;
                    case "send":
                        // args[2] and args[3] are indexed without a length check, so a short
                        // "send" command throws IndexOutOfRangeException and exits with 1 and the
                        // exception message rather than the usage text.
                        var sent = await connector.SendInvoiceAsync(new InvoicePayload { PayloadXml = File.ReadAllText(args[2]), InvoiceNumber = args[3] });
                        Console.WriteLine("ElectronicId: {0}, UnifiedStatusCode: {1}", sent.ElectronicId, sent.UnifiedStatusCode);
                        break;
                    case "status":
                        var status = await connector.GetInvoiceStatusAsync(args[2]);
                        // The "o" format prints StatusTimestamp in round-trip form, with its
                        // offset or Z when the value carries a kind.
                        Console.WriteLine("Status: {0}, ProviderStatusCode: {1}, ProviderMessage: {2}, StatusTimestamp: {3:o}",
                            status.Status, status.ProviderStatusCode, status.ProviderMessage, status.StatusTimestamp);
                        break;
                    case "receive":
                        // SINCE is parsed with the invariant culture, so the format does not
                        // depend on the machine's locale. Text that does not parse throws
                        // FormatException and exits with 1. When SINCE is left out, null goes to
                        // ReceiveInvoicesAsync.
                        Print(await connector.ReceiveInvoicesAsync(args.Length > 2 ? DateTime.Parse(args[2], CultureInfo.InvariantCulture) : (DateTime?)null));
                        break;
                    case "receive-one":
                        Print(await connector.ReceiveInvoiceAsync(args[2]));
                        break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }

                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Writes a count line first, then one line per invoice. Only the payload length is shown,
        /// and a null PayloadXml counts as 0 characters.
        /// </summary>
        private static void Print(IReadOnlyList<ReceivedInvoice> invoices)
        {
            Console.WriteLine("{0} invoice(s)", invoices.Count);
            foreach (var invoice in invoices)
            {
                Console.WriteLine("ElectronicId: {0}, InvoiceNumber: {1}, SenderName: {2}, ReceivedAt: {3:o}, XML: {4} characters",
                    invoice.ElectronicId, invoice.InvoiceNumber, invoice.SenderName, invoice.ReceivedAt, invoice.PayloadXml?.Length ?? 0);
            }
        }
    }
}

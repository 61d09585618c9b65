/*
 * Command-line tool that opens the serial port named by the second argument at 9600 baud, wraps it
 * in the scale class picked by the first argument, prints each event the scale raises and forwards
 * every console line to the scale. An optional third argument sets the alert threshold in
 * kilograms. Handlers are attached before Connect, and Disconnect and Dispose run only once
 * standard input ends. Bad arguments exit with code 2 and a normal run with 0.
 */
using System;
using GenLib.Periphery.DataSource;
using GenLib.Periphery.Scale;

namespace GenLib.Example {

    /// <summary> Reads a scale: prints what it reports and sends it each line typed. </summary>
    static class Program {
        static int Main(string[] args) {
            if (args.Length < 2) {
                Console.Error.WriteLine("Usage: Example.exe elphinstone|iconix|loadrite PORT [ALERT-THRESHOLD-KG]");
                return 2;
            }

            var provider = new DataProvider(args[1], 9600);
            ScaleDevice scale;

            switch (args[0]) {
                case "elphinstone":
                    scale = new ScaleElphinstone(provider);
                    break;
                case "iconix":
                    // OverLoaded is subscribed through the concrete type before the object is
                    // stored as ScaleDevice.
                    var iconix = new ScaleIconixLC44(provider);
                    iconix.OverLoaded += (s, e) => Console.WriteLine("OverLoaded");
                    scale = iconix;
                    break;
                case "loadrite":
                    scale = new ScaleLoadRiteLR920(provider);
                    break;
                default:
                    Console.Error.WriteLine("Unknown scale: " + args[0]);
                    return 2;
            }

            if (args.Length > 2) {
                // int.Parse throws on text that is not a whole number, which ends the run before
                // the port is opened.
                scale.WeightAlertThresholdInKg = int.Parse(args[2]);
            }

            scale.StatusChanged += (s, e) => Console.WriteLine("Status: {0}", e.NewStatus);
            scale.ErrorOccurred += (s, e) => Console.WriteLine("Error: {0}", e.GetException().Message);
            scale.WeightUpdated += (s, e) => Console.WriteLine("Weight: {0} {1}", e.Weight, e.Weight.WeightType);
            scale.WeightAdded += (s, e) => Console.WriteLine("Weight added: {0}", e.Weight);
            scale.WeightSubtracted += (s, e) => Console.WriteLine("Weight subtracted: {0}", e.Weight);
            scale.WeightAlertActivated += (s, e) => Console.WriteLine("Weight alert activated");
            scale.WeightAlertDeactivated += (s, e) => Console.WriteLine("Weight alert deactivated");
            scale.PayloadParseCompleted += (s, e) => {
                if (!e.Succeed) {
                    Console.WriteLine("Parse failed: {0}", e.FailReason);
                }
            };

            scale.Connect();
            string line;

            // ReadLine returns null at end of input, such as a closed pipe, and that ends the
            // loop.
            while ((line = Console.ReadLine()) != null) {
                // ReadLine strips the line ending, so CR LF is added back. A non-null return is
                // printed as a send failure.
                var error = scale.Send(line + "\r\n");

                if (error != null) {
                    Console.WriteLine("Send failed: {0}", error);
                }
            }

            scale.Disconnect();
            scale.Dispose();
            return 0;
        }
    }
}

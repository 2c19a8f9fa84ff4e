/*
 * Runs one of three console tools, chosen by the first argument: a DHCP server that takes
 * MAC-to-IP assignments typed at the console, a firmware flasher that prints progress while it
 * runs, and a GSD folder lister. Each tool returns the process exit code, 0 on success and 1 on
 * failure. When the argument count does not match a tool, the usage text is printed.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using DHCP;
using ECIP;
using ECIP.EtherNetIP;
using GSD;
using Utilities;

namespace Start
{
    static class Program
    {
        static int Main(string[] args)
        {
            // The argument count must match exactly, so "dhcp extra" or "flash FILE" falls through
            // to the usage text.
            if (args.Length == 1 && args[0] == "dhcp")
                return RunDHCP();
            if (args.Length == 3 && args[0] == "flash")
                return RunFlash(args[1], args[2]);
            if ((args.Length == 2 || args.Length == 3) && args[0] == "gsd")
                return RunGSD(args[1], args.Length == 3 ? args[2] : null);

            Console.WriteLine("Commands:");
            Console.WriteLine("  dhcp                 run the DHCP server with DHCPSettings.xml; type 'MAC IP' to give a discovered MAC an IP, an empty line stops it");
            Console.WriteLine("  flash FILE ADDRESS   flash the firmware FILE to the device at ADDRESS; Enter aborts");
            Console.WriteLine("  gsd FOLDER [FILE]    list the GSD files of FOLDER; with FILE, its modules and data points");
            // No arguments counts as a request for help and exits 0; any other unmatched argument
            // list exits 1.
            return args.Length == 0 ? 0 : 1;
        }

        static int RunDHCP()
        {
            // DeserializeToClass returns null both for a missing file and for one it cannot read,
            // and both lead to this message.
            DHCPSettings settings = XMLParser<DHCPSettings>.DeserializeToClass("DHCPSettings.xml");
            if (settings == null)
            {
                Console.WriteLine("DHCPSettings.xml was not found in " + Environment.CurrentDirectory);
                return 1;
            }

            DHCPServer server = new DHCPServer(settings);
            server.StartServer();

            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                // RemoveEmptyEntries lets repeated spaces between the MAC and the IP through.
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                IPAddress ip;
                DHCPRecord record = null;
                // A MAC that throws FormatException leaves record null, so it is reported like a
                // MAC that has not been discovered.
                try
                {
                    record = server.GetRecordFromMACString(parts[0]);
                }
                catch (FormatException)
                {
                }

                // The MAC is checked before the IP, so an unknown MAC is reported even when the IP
                // part is also wrong.
                if (record == null)
                    Console.WriteLine("No client with MAC " + parts[0] + " has been discovered");
                else if (parts.Length != 2 || !IPAddress.TryParse(parts[1], out ip))
                    Console.WriteLine("Type: MAC IP");
                else
                    record.AssignedIP = new EIPAddress(ip.GetAddressBytes());
            }

            server.ShutDownServer();
            return 0;
        }

        static int RunFlash(string path, string address)
        {
            DeviceFlash.FlashFileFormat file = new DeviceFlash.FlashFileFormat { FilePath = path, Data = File.ReadAllBytes(path) };
            if (!file.Decode())
            {
                Console.WriteLine(path + " holds no firmware version marker");
                return 1;
            }
            Console.WriteLine("{0} version {1}.{2}, product code {3}", file.ProductName, file.MajorRev, file.MinorRev, file.ProductCode);

            DeviceFlash.DeviceFlash flash = new DeviceFlash.DeviceFlash(new Target(address), file.Data, "DeviceFlash");
            bool success = false;
            // StartFlash blocks, so it runs on its own thread while this thread prints progress.
            // success is read only after Join has returned.
            Thread flashThread = new Thread(() => success = flash.StartFlash());
            flashThread.Start();
            // A background thread, so a ReadLine still pending does not keep the process alive
            // after flashing ends. Any line aborts the flash; end of input (null) does not.
            new Thread(() => { if (Console.ReadLine() != null) flash.AbortFlash(); }) { IsBackground = true }.Start();

            // Join returns false while flashing continues, which gives one progress line about
            // every second.
            while (!flashThread.Join(1000))
                Console.WriteLine("{0}: chunk {1} of {2}", flash.Status, flash.CurrentChunk, flash.TotalChunk);

            Console.WriteLine(flash.Status);
            return success ? 0 : 1;
        }

        static int RunGSD(string folder, string file)
        {
            // The catalog cache file is kept inside the scanned folder.
            GSDManager manager = new GSDManager { GSDDirectory = folder, GSDCacheFilePath = Path.Combine(folder, "GSDCatalog.xml") };
            if (!manager.BuildGSDCatalog(false))
            {
                Console.WriteLine("No GSD files in " + folder);
                return 1;
            }
            // The cache is saved only after the catalog was built.
            manager.SaveGSDCatalogCache();

            // One tab-separated line per header: file name, vendor, model, ident string.
            foreach (GSDItemHeader header in manager.GSDCatalog.Headers)
                Console.WriteLine("{0}\t{1}\t{2}\t{3}", header.Filename, header.VendorName, header.ModelName, header.IdentString);

            if (file == null)
                return 0;

            GSDItem item = manager.LoadGSDFile(file);
            if (item == null)
            {
                Console.WriteLine(file + " could not be read");
                return 1;
            }

            // A null module list is treated as empty, so the file's header check and TestDecode
            // line still print.
            foreach (GSDItemModule module in item.Config.Modules ?? new System.Collections.Generic.List<GSDItemModule>())
            {
                // Decode is called on each module before its DataPoints are listed.
                module.Decode(false);
                Console.WriteLine(module.ModuleName);
                foreach (GSDItemModuleDataPoint dataPoint in module.DataPoints)
                    Console.WriteLine("    " + dataPoint);
            }
            // The exit code stays 0 whatever TestDecode reports.
            Console.WriteLine("All modules decode: " + manager.TestDecode(file));
            return 0;
        }
    }
}

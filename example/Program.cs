/*
 * Reads the image file named by the first argument. For each further host name it starts a device
 * on the shared port and gives it its own uploader, run on its own thread. The thread calls
 * ExecuteUploadStep with a pause between calls until it returns false, then disposes the uploader.
 * After joining all threads, it checks each device's final status and whether its received image
 * equals the file. It exits with 0 when every device passes, 1 otherwise, and 2 on a usage error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

using Ixdalin.Omneo.FirmwareUploadTool.Upload;
using Ixdalin.Omneo.FirmwareUploadTool.Upload.Barista;
using Stubs;

namespace Example
{
    /// <summary>
    /// Does the firmware upload tool's part: uploads an image to stand-in devices, one uploader
    /// and thread each.
    /// </summary>
    class Program
    {
        // Port that all the devices answer on
        private const ushort DEVICE_PORT = 65000;

        // Pause between two upload steps, in milliseconds
        private const int STEP_PAUSE = 100;

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <image file> <device host name> [more device host names]");
                return 2;
            }

            byte[] image = File.ReadAllBytes(args[0]);
            ExampleUploadManager manager = new ExampleUploadManager(DEVICE_PORT);
            List<StandInDevice> devices = args.Skip(1).Select(name => new StandInDevice(name, DEVICE_PORT)).ToList();
            FirmwareUploadStatus[] statuses = new FirmwareUploadStatus[devices.Count];
            List<Thread> threads = new List<Thread>();

            for (int i = 0; i < devices.Count; i++)
            {
                // This is a copy of i for the lambdas, since the loop variable is shared and would
                // have moved on by the time the events fire.
                int index = i;
                // It starts at -100 so the first event passes the 5-point test (0 >= -95), and
                // each device gets its own copy.
                double printedProgress = -100.0;
                devices[i].Start();

                BaristaFirmwareUploader uploader = new BaristaFirmwareUploader();
                uploader.HostOrIpAddress = devices[i].HostName;
                uploader.Port = DEVICE_PORT;
                uploader.LocalIPAddress = IPAddress.Loopback;
                uploader.SetData(image, 0);
                uploader.SetFirmwareUploadManager(manager);
                uploader.UploadStatus += (sender, e) =>
                {
                    // Each uploader writes only its own slot, and the array is read only after
                    // every thread has been joined.
                    statuses[index] = e.Status;
                    Console.WriteLine(">> {0}: {1}", e.HostOrIpAddress, e.Status);
                };
                uploader.UploadProgress += (sender, e) =>
                {
                    // Progress prints once it has risen 5 points since the last print: after
                    // printing 10, the next print comes at 15 or more. A final 100 prints once
                    // even if it is fewer than 5 points up.
                    if ((e.Progress >= printedProgress + 5.0) || ((100.0 == e.Progress) && (printedProgress < 100.0)))
                    {
                        printedProgress = e.Progress;
                        Console.WriteLine(">> {0}: {1:0}%", e.HostOrIpAddress, e.Progress);
                    }
                };

                Thread thread = new Thread(() =>
                {
                    while (uploader.ExecuteUploadStep())
                    {
                        Thread.Sleep(STEP_PAUSE);
                    }
                    uploader.Dispose();
                });
                thread.Start();
                threads.Add(thread);
            }

            threads.ForEach(thread => thread.Join());

            bool allSucceeded = true;
            for (int i = 0; i < devices.Count; i++)
            {
                // A device that holds no image counts as differing.
                bool imageEqual = (null != devices[i].Image) && devices[i].Image.SequenceEqual(image);
                Console.WriteLine(">> {0}: {1}, image {2}", devices[i].HostName, statuses[i], imageEqual ? "equals the file" : "differs from the file");
                allSucceeded &= (FirmwareUploadStatus.Success == statuses[i]) && imageEqual;
            }
            return allSucceeded ? 0 : 1;
        }
    }
}

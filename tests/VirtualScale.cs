/*
 * Plays the scale for the tests: socat joins COM<n> in the current directory, which the plug-in
 * opens, to a pty whose far end this class reads. Each 0x4A command is answered with the next of
 * the given replies, the last one again and again; with no replies the scale stays silent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Resto.Front.Api.Data.Device.Settings;

namespace Resto.Front.Api.MassaScalesPlugin.Tests
{
    internal sealed class VirtualScale : IDisposable
    {
        private readonly Process socat;
        private readonly string directory;
        private readonly string portLink;

        public VirtualScale(int portNumber, params byte[][] replies)
        {
            directory = Directory.CreateTempSubdirectory("scale").FullName;
            portLink = Path.Combine(Environment.CurrentDirectory, $"COM{portNumber}");
            var scaleLink = Path.Combine(directory, "scale");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={portLink} pty,raw,echo=0,link={scaleLink}");
            var stopwatch = Stopwatch.StartNew();
            while (!(File.Exists(portLink) && File.Exists(scaleLink)))
            {
                if (stopwatch.ElapsedMilliseconds > 5000)
                {
                    throw new TimeoutException("socat made no virtual serial pair");
                }
                Thread.Sleep(20);
            }

            var stream = new FileStream(scaleLink, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            new Thread(() => Answer(stream, new Queue<byte[]>(replies))) { IsBackground = true }.Start();
        }

        private static void Answer(Stream stream, Queue<byte[]> replies)
        {
            try
            {
                int command;
                while ((command = stream.ReadByte()) >= 0)
                {
                    if (command == 0x4A && replies.Count > 0)
                    {
                        stream.Write(replies.Count > 1 ? replies.Dequeue() : replies.Peek());
                        stream.Flush();
                    }
                }
            }
            catch (IOException)
            {
                // socat was ended.
            }
        }

        public static DeviceSettings Settings(int portNumber, bool autorun = false)
        {
            return new DeviceSettings
            {
                Autorun = autorun,
                Settings = new List<DeviceSetting> { new DeviceNumberSetting { Name = "ComPortNumber", Value = portNumber } }
            };
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            File.Delete(portLink);
            Directory.Delete(directory, true);
        }
    }
}

/*
 * Drives one serial-port scale for the front office. Start opens the port named by the
 * ComPortNumber setting and sets state to Working, while Stop, start failures and a port found
 * closed by GetDeviceInfo leave OperatingError. MeasureWeight repeatedly calls PerformWeight,
 * which sends one command byte and decodes the five-byte reply with MassaResponse, until the scale
 * reports a completed weight or about five seconds pass. The serialPort field is shared by every
 * method and is disposed and nulled by SerialPortSafeClose before each reopen and on removal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.MassaScalesPlugin
{
    internal sealed class Scale : IScale
    {
        private readonly Guid deviceId;
        private DeviceSettings settings;
        private const int GetWeightCommand = 0x4A;
        private const int WeightCommandResponseLength = 5;
        private const int WeightTimeout = 5000;
        private string status;
        private SerialPort serialPort;
        private Stopwatch weightStopwatch;
        /// <summary>
        /// True only while the constructor runs, and reset in its finally even if Start throws, so
        /// a failing autorun Start logs and records status instead of throwing; later Start calls
        /// throw DeviceException.
        /// </summary>
        private bool isFirstLaunch;

        private State state = State.ReadyToUse;

        public string DeviceName { get; } = PluginResources.ScaleName;

        public Scale(Guid deviceId, DeviceSettings settings)
        {
            this.deviceId = deviceId;
            this.settings = settings;
            weightStopwatch = new Stopwatch();
            isFirstLaunch = true;
            try
            {
                if (settings.Autorun)
                {
                    Start();
                }
            }
            finally 
            {
                isFirstLaunch = false;
            }
        }

        /// <summary>
        /// Releases the port when the object is collected; it does nothing if Stop or RemoveDevice
        /// already nulled serialPort.
        /// </summary>
        ~Scale()
        {
            SerialPortSafeClose();
        }

        public Guid DeviceId
        {
            get { return deviceId; }
        }

        public DeviceInfo GetDeviceInfo()
        {
            // A port that is no longer open while state still says Working is reported as an
            // operating error here, so the returned state reflects the port at query time.
            if (state == State.Working &&
                serialPort != null &&
                !serialPort.IsOpen)
            {
                state = State.OperatingError;
                status = PluginResources.ScaleDeviceFailedToOpenPort;
            }

            return new DeviceInfo
            {
                State = state,
                Comment = status,
                Settings = settings
            };
        }

        public void Start()
        {
            // The setting is found by name and cast to DeviceNumberSetting; its number becomes the
            // port name, so a value of 3 yields "COM3".
            var portSetting = settings.Settings.FirstOrDefault(x => x.Name == "ComPortNumber");
            if (portSetting != null)
            {
                var portNumber = ((DeviceNumberSetting) portSetting).Value;
                var port = $"COM{portNumber}";
                
                // Any earlier port is closed and disposed before a new one replaces it.
                SerialPortSafeClose();

                try
                {
                    // 4800 baud, even parity, 8 data bits, one stop bit; a read that receives no
                    // byte within 1000 ms throws TimeoutException.
                    serialPort = new SerialPort(port, 4800, Parity.Even, 8, StopBits.One)
                    {
                        ReadTimeout = 1000
                    };
                }
                catch(Exception e)
                {
                    SerialPortSafeClose();
                    // Only the exception types grouped in IsSerialIOException become a logged
                    // status; any other exception propagates unchanged.
                    if (!IsSerialIOException(e))
                    {
                        throw;
                    }
                    else
                    {
                        status = PluginResources.ScaleDeviceFailedToOpenPort;
                        var message = $"Device: '{DeviceName} ({deviceId})' failed to start: {e.Message}";
                        PluginContext.Log.ErrorFormat(message);

                        if (!isFirstLaunch)
                        {
                            throw new DeviceException(PluginResources.ScaleDeviceFailedToOpenPort);
                        }

                        return;
                    }
                }
            }
            else
            {
                // Without the setting no port exists, so MeasureWeight will report the scale as
                // not started.
                state = State.OperatingError;
                status = PluginResources.ScaleDeviceFailedToLoadPortSetting;
                var message = $"Device: '{DeviceName} ({deviceId})' failed to start: Can't load ComPortNumber setting.";
                PluginContext.Log.ErrorFormat(message);

                if (!isFirstLaunch)
                {
                    throw new DeviceException(PluginResources.ScaleDeviceFailedToLoadPortSetting);
                }

                return;
            }

            try
            {
                serialPort.Open();
            }
            catch (Exception e)
            {
                SerialPortSafeClose();
                // State is set before the filter, so even an unexpected exception leaves the
                // device marked as failed.
                state = State.OperatingError;

                if (!IsSerialIOException(e)) 
                {
                    throw;
                }

                status = PluginResources.ScaleDeviceFailedToOpenPort;
                var message = $"Device: '{DeviceName} ({deviceId})' failed to start: {e.Message}";
                PluginContext.Log.ErrorFormat(message);

                if (!isFirstLaunch)
                {
                    throw new DeviceException(PluginResources.ScaleDeviceFailedToOpenPort);
                }

                return;
            }

            PluginContext.Log.InfoFormat("Device: '{0} ({1})' was started", DeviceName, deviceId);
            state = State.Working;
            status = PluginResources.ScaleDeviceStarted;
        }

        /// <summary>
        /// Groups the exception types that SerialPort construction, opening, closing, writing and
        /// reading raise for a bad port name, a busy or missing port, a closed port or a timeout;
        /// callers map these to device errors and rethrow the rest.
        /// </summary>
        private bool IsSerialIOException(Exception e)
        {
            if (e is UnauthorizedAccessException ||
                e is ArgumentException ||
                e is IOException ||
                e is InvalidOperationException ||
                e is TimeoutException)
            {
                return true;
            }

            return false;
        }

        public void Stop()
        {
            SerialPortSafeClose();
            PluginContext.Log.InfoFormat("Device: '{0} ({1})' was stoped", DeviceName, deviceId);
            // A stopped scale is reported as OperatingError, not ReadyToUse, with the stopped
            // status text.
            state = State.OperatingError;
            status = PluginResources.ScaleDeviceStopped;
        }

        public void Setup(DeviceSettings newSettings)
        {
            if (newSettings == null)
            {
                throw new ArgumentNullException(nameof(newSettings));
            }

            settings = newSettings;

            // New settings take effect at once only on a working scale, via Stop then Start;
            // otherwise they are used on the next Start.
            if (state == State.Working)
            {
                Restart();
            }
            PluginContext.Log.InfoFormat("Device: '{0} ({1})' was set up", DeviceName, deviceId);
        }

        private void Restart()
        {
            Stop();
            Start();
        }

        public void RemoveDevice()
        {
            SerialPortSafeClose();
            PluginContext.Log.InfoFormat("Device: '{0} ({1})' was removed", DeviceName, deviceId);
        }

        private void SerialPortSafeClose()
        {
            if (serialPort != null)
            {
                try
                {
                    if (serialPort.IsOpen)
                    {
                        serialPort.Close();
                    }
                }
                catch (Exception e)
                {
                    if (!IsSerialIOException(e))
                    {
                        throw;
                    }
                    else
                    {
                        PluginContext.Log.InfoFormat("Device: '{0} ({1})' has problem with closing: {2}", DeviceName, deviceId, e.Message);
                    }
                }
                finally 
                {
                    // Dispose and nulling run whether or not Close succeeded, so a later Start or
                    // MeasureWeight sees no port.
                    serialPort.Dispose();
                    serialPort = null;
                }
            }
        }

        public ScaleWeightResult MeasureWeight()
        {
            // A null or closed port means Start never succeeded or Stop or RemoveDevice ran.
            if (serialPort == null || !serialPort.IsOpen)
            {
                throw new DeviceException(PluginResources.ScaleDeviceNotStarted);
            }

            MassaResponse result = null;
            var isTimeout = false;
            weightStopwatch.Restart();
            // Each pass polls once, so at least one reading is always taken; time is checked only
            // after a poll, and one poll can wait about two seconds for bytes plus the one-second
            // read timeout, so the loop may run past 5000 ms.
            while (!isTimeout)
            {
                try
                {
                    result = PerformWeight();
                }
                catch(Exception e)
                {
                    weightStopwatch.Stop();
                    // Port exceptions become a DeviceException with ScaleWeightFailed and the
                    // original message; anything else is rethrown unchanged.
                    if (IsSerialIOException(e))
                    {
                        throw new DeviceException(PluginResources.ScaleWeightFailed, e.Message);
                    }
                    else
                    {
                        throw;
                    }
                }

                if (result.IsWeightCompleted)
                {
                    break;
                }

                if (weightStopwatch.ElapsedMilliseconds > WeightTimeout)
                {
                    isTimeout = true;
                }
            }

            weightStopwatch.Stop();
             
            PluginContext.Log.InfoFormat("MassaResponse received: Weigth = {0}, IsNegative = {1}, IsNetActive = {2}, IsWeightCompleted = {3}, IsZeroActive = {4},  WeightDiscretness = {5}.", 
                result.Weight, result.IsNegative, result.IsNetActive, result.IsWeightCompleted, result.IsZeroActive, result.WeightDiscretness);

            // After a timeout the last incomplete reading is logged above but never returned.
            if (!result.IsWeightCompleted)
            {
                throw new DeviceException(PluginResources.ScaleWeightTimeoutReached);
            }

            return new ScaleWeightResult(result.Weight);
        }

        private MassaResponse PerformWeight()
        {
            var buffer = new byte[WeightCommandResponseLength];

            // Stale bytes are dropped first so the reply read below belongs to this command.
            serialPort.DiscardInBuffer();
            serialPort.Write(new byte[] { GetWeightCommand }, 0, 1);
            PluginContext.Log.InfoFormat("GetWeightCommand (0x4A) sent.");

            // Waits up to 13 × 150 ms = 1950 ms for exactly five bytes; if the count never
            // matches, the loop runs out and the read still proceeds.
            var retryCounter = 13;
            while (serialPort.BytesToRead != WeightCommandResponseLength && retryCounter > 0)
            {
                retryCounter--;
                Thread.Sleep(150);
            }

            // Read returns what is available up to five bytes, or throws TimeoutException after
            // 1000 ms with none; fewer than five is reported as corrupted data.
            if (WeightCommandResponseLength != serialPort.Read(buffer, 0, buffer.Length))
            {
                throw new DeviceException(PluginResources.ScaleWeightFailed, PluginResources.ScaleWeightCorruptedData);
            }

            PluginContext.Log.InfoFormat("Response bytes received: {0}.", string.Join(", ", buffer.Select(b => $"0x{b:X2}")));

            return new MassaResponse(buffer);
        }
    }
}

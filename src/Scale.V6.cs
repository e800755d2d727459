using System;
using System.IO.Ports;
using System.Diagnostics;
using Resto.Front.Api.V6;
using Resto.Front.Api.V6.Data.Device;
using Resto.Front.Api.V6.Data.Device.Results;
using Resto.Front.Api.V6.Data.Device.Settings;
using Resto.Front.Api.V6.Devices;
using Resto.Front.Api.V6.Exceptions;
using System.Threading;
using System.Linq;

namespace Resto.Front.Api.MassaScalesPlugin
{
  /// <summary>
  /// Passed across the plugin host boundary by reference, so it derives from MarshalByRefObject.
  /// </summary>
  internal sealed class Scale : MarshalByRefObject, IScale
  {
    public override object InitializeLifetimeService()
    {
      // A null lease keeps the remoted object alive for the plugin's lifetime instead of letting
      // it expire.
      return null;
    }

    private readonly Guid deviceId;

    private DeviceSettings settings;

    /// <summary>
    /// Weight command
    /// </summary>
    private const int GetWeightCommand = 0x4A;//0x4A = 'J' sending 'J' in ASCII to device means get net weight
    private const int WeightCommandResponseLength = 5;
    private const int WeightTimeout = 5000;

    /// <summary>
    /// Human readable description of device status
    /// </summary> 
    private string status;
    /// <summary>
    /// Port for interacting with external device
    /// </summary>
    private SerialPort serialPort;
    /// <summary>
    /// Measures total time of weighting.
    /// </summary>
    private Stopwatch weightStopwatch;
    /// <summary>
    /// Was device started on first AddDevice call. False when
    /// device is reused.
    /// </summary>
    private bool isFirstLaunch;
    /// <summary>
    /// Устройство должно поддерживать локализацию на всех языках, поддерживаемых V-Resto Front
    /// </summary>
    public string DeviceName { get; } = PluginResources.ScaleName; //Сведения об устройстве
    /// <summary>
    /// Создаем экземпляр
    /// </summary>
    /// <param name="deviceId">ID устройства</param>
    /// <param name="settings">Настройки устройства</param>
    public Scale(Guid deviceId, DeviceSettings settings)
    {
      this.deviceId = deviceId;
      this.settings = settings;
      weightStopwatch = new Stopwatch();

      // While this flag is set, Start logs and returns on port failures instead of throwing, so a
      // bad autorun port cannot stop construction.
      isFirstLaunch = true;
      try
      {
        if (settings.Autorun)
        {
          //if device has autorun then start it
          Start();
        }
      }
      finally
      {
        // Cleared in finally so later Start calls from the host throw DeviceException even if
        // autorun threw.
        isFirstLaunch = false;
      }
    }
    /// <summary>
    /// Ид устройства
    /// </summary>
    public Guid DeviceId
    {
      get { return deviceId; }
    }
    /// <summary>
    /// Состояние устройства
    /// </summary>
    private State state = State.NotInitialized;
    /// <summary>
    /// Получение информации об устройстве
    /// </summary>
    public DeviceInfo GetDeviceInfo()
    {
      //Not sure in port available occurance on this moment
      if (state == State.Working && serialPort != null && !serialPort.IsOpen)
      {
        state = State.Error;
        status = PluginResources.ScaleDeviceFailedToOpenPort;
      }

      return new DeviceInfo
      {
        State = state,
        Comment = status,
        Settings = settings,
      };
    }
    //Starts device
    public void Start()
    {
      // The setting name must match the one created in ScaleFactory, otherwise start fails with
      // the load-port-setting status.
      DeviceSetting portSetting = settings.Settings.FirstOrDefault(x => x.Name == "ComPortNumber");

      if (portSetting != null)
      {
        decimal? portNumber = ((DeviceNumberSetting)portSetting).Value;
        // A null value yields the name "COM", which fails when opened or constructed.
        var portName = $"COM{portNumber}";

        // Any earlier port is closed before a new one replaces it.
        SerialPortSafeClose();

        try
        {
          // The port is set to 4800 baud, even parity, 8 data bits and one stop bit. Reads time
          // out after 1000 ms.
          serialPort = new SerialPort(
            portName,
            4800,
            Parity.Even,
            8,
            StopBits.One)
          {
            ReadTimeout = 1000
          };
        }
        catch (Exception e)
        {
          if (!IsSerialIOException(e))
          {
            throw;
          }

          // State is not set to Error on this path, so it keeps whatever value it had before.
          status = PluginResources.ScaleDeviceFailedToOpenPort;

          const string template = "Device: '{0} ({1})' failed to start: {2}";
          var message = string.Format(template, DeviceName, deviceId, e.Message);
          PluginContext.Log.ErrorFormat(message);

          if (!isFirstLaunch)
          {
            throw new DeviceException(PluginResources.ScaleDeviceFailedToOpenPort);
          }
          else
          {
            return;
          }
        }
      }
      else
      {
        state = State.Error;
        status = PluginResources.ScaleDeviceFailedToLoadPortSetting;

        const string template = "Device: '{0} ({1})' failed to start: " +
                                "Can't load ComPortNumber setting.";

        var message = string.Format(template, DeviceName, deviceId);
        PluginContext.Log.ErrorFormat(message);

        if (!isFirstLaunch)
        {
          throw new DeviceException(PluginResources.ScaleDeviceFailedToLoadPortSetting);
        }
        else
        {
          return;
        }
      }
      try
      {
        serialPort.Open();
      }
      catch (Exception e)
      {
        // State is set to Error before the rethrow check, so even unexpected exceptions leave the
        // device in Error.
        state = State.Error;

        if (!IsSerialIOException(e))
        {
          throw;
        }

        status = PluginResources.ScaleDeviceFailedToOpenPort;

        const string template = "Device: '{0} ({1})' failed to start: {2}";
        var message = string.Format(template, DeviceName, deviceId, e.Message);
        PluginContext.Log.ErrorFormat(message);

        if (!isFirstLaunch)
        {
          throw new DeviceException(PluginResources.ScaleDeviceFailedToOpenPort);
        }
        else
        {
          return;
        }
      }

      PluginContext.Log.InfoFormat("Device: '{0} ({1})' was started", DeviceName, deviceId);
      state = State.Working;
      status = PluginResources.ScaleDeviceStarted;
    }

    private bool IsSerialIOException(Exception e)
    {
      // These are the exception types the SerialPort calls used here can raise. Anything else is
      // rethrown unchanged.
      return
        e is UnauthorizedAccessException ||
        e is ArgumentException ||
        e is System.IO.IOException ||
        e is System.InvalidOperationException ||
        e is TimeoutException;
    }

    public void Stop()
    {
      SerialPortSafeClose();
      PluginContext.Log.InfoFormat("Device: '{0} ({1})' was stoped", DeviceName, deviceId);

      // A stopped device reports Error, so Setup will not restart it until Start is called again.
      state = State.Error;
      status = PluginResources.ScaleDeviceStopped;
    }
    // Applies new device settings
    public void Setup(DeviceSettings newSettings)
    {
      if (newSettings == null)
      {
        throw new ArgumentNullException(nameof(newSettings));
      }

      settings = newSettings;
      if (state == State.Working)
      {
        // A working device is restarted so that a new port number takes effect at once.
        Restart();
      }

      PluginContext.Log.InfoFormat("Device: '{0} ({1})' was set up", DeviceName, deviceId);
    }
    //Restarts device
    private void Restart()
    {
      Stop();
      Start();
    }
    /// <summary>
    /// Удаление устройства
    /// </summary>
    public void RemoveDevice()
    {
      // The state is left unchanged here; the device is only closed and logged.
      SerialPortSafeClose();
      PluginContext.Log.InfoFormat("Device: '{0} ({1})' was removed", DeviceName, deviceId);
    }

    private void SerialPortSafeClose()
    {
      if (serialPort != null)
      {
        try
        {
          serialPort.Close();
        }
        catch (Exception e)
        {
          if (!IsSerialIOException(e))
          {
            throw;
          }

          const string template = "Device: '{0} ({1})' has problem with closing: {2}";
          PluginContext.Log.InfoFormat(template, DeviceName, deviceId, e.Message);
        }
      }
    }
    /// <summary>
    /// Метод для снятия веса
    /// </summary>
    public ScaleWeightResult MeasureWeight()
    {
      if (serialPort == null || !serialPort.IsOpen)
      {
        throw new DeviceException(PluginResources.ScaleDeviceNotStarted);
      }

      MassaResponse response = null;
      var isWeightMeasured = false;
      // One stopwatch covers all polls, so WeightTimeout bounds the whole measurement, not each
      // request.
      weightStopwatch.Restart();

      // Polls until the stable flag is set or more than 5 s pass. An unstable reading after the
      // timeout is rejected below.
      while (!isWeightMeasured)
      {
        try
        {
          response = PerformWeight();
        }
        catch (Exception e)
        {
          weightStopwatch.Stop();
          if (IsSerialIOException(e))
          {
            throw new DeviceException(PluginResources.ScaleWeightFailed, e.Message);
          }
          else
          {
            throw;
          }
        }
        if (response.IsWeightCompleted)
        {
          break;
        }
        else if (weightStopwatch.ElapsedMilliseconds > WeightTimeout)
        {
          isWeightMeasured = true;
        }
      }
      weightStopwatch.Stop();
      
      PluginContext.Log.InfoFormat(
        "MassaResponse received: Weigth = {0}, IsNegative = {1}, " +
            "IsNetActive = {2}, IsWeightCompleted = {3}, IsZeroActive = {4},  WeightDiscretness = {5}.",
        response.Weight,
        response.IsNegative,
        response.IsNetActive,
        response.IsWeightCompleted,
        response.IsZeroActive,
        response.WeightDiscretness);

      // The last reading is returned only when it is stable. A reading that is still unstable
      // after the timeout is not returned.
      if (!response.IsWeightCompleted)
      {
        throw new DeviceException(PluginResources.ScaleWeightTimeoutReached);
      }
      else
      {
        return new ScaleWeightResult(response.Weight);
      }
    }

    /// <summary>
    /// Makes weigh action once.
    /// </summary>
    /// <returns>
    /// Weight of item (in kg) that was sended from scale.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// Port is not opened.
    /// </exception>
    /// <exception cref="ArgumentNullException">
    /// Port is undefined for scale.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// Port is an empty string (""), which specifies a file that is not valid or
    /// <see cref="Parity"/> is not valid -or- <see cref="SerialPort.DataBits"/> is not valid-or-
    /// The specified port on the current instance of the
    /// <see cref="SerialPort"/> is invalid.
    /// </exception>
    /// <exception cref="System.IO.IOException">
    /// The port is in an invalid state.
    /// -or-
    /// An attempt to set the state of the underlying port failed. For example,
    /// the parameters passed from this <see cref="SerialPort"/> object were invalid.
    /// </exception>
    /// <exception cref="TimeoutException">
    /// No bytes were available to read.
    /// </exception>
    private MassaResponse PerformWeight()
    {
      byte[] weightResponseBuffer = new byte[WeightCommandResponseLength];

      // Stale bytes from an earlier reply are dropped so the 5-byte frame read next belongs to
      // this request.
      serialPort.DiscardInBuffer();

      serialPort.Write(new[] { (byte)GetWeightCommand }, 0, 1);
      PluginContext.Log.InfoFormat("GetWeightCommand (0x4A) sent.");

      // Waits up to 13 × 150 ms, about 1.95 s, for a full 5-byte reply.
      int readLoops = 13;

      // Note: message sometimes takes up to 2 sec to transfer.
      while (serialPort.BytesToRead != WeightCommandResponseLength && readLoops > 0)
      {
        readLoops--;
        Thread.Sleep(150);
      }

      // A short or over-long buffered reply makes this fail as corrupted data. The read itself may
      // also throw TimeoutException after 1000 ms.
      if (WeightCommandResponseLength !=
          serialPort.Read(weightResponseBuffer, 0, weightResponseBuffer.Length))
      {
        throw new DeviceException(PluginResources.ScaleWeightFailed,
                                       PluginResources.ScaleWeightCorruptedData);
      }

      PluginContext.Log.InfoFormat("Response bytes received: {0}.",
          string.Join(", ", Array.ConvertAll(
            weightResponseBuffer, b => string.Format("0x{0:X2}", b))));

      return new MassaResponse(weightResponseBuffer);
    }
  }
}

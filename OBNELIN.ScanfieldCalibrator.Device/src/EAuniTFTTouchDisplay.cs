using NLog;
using System;
using System.Timers;

namespace OBNELIN.ScanfieldCalibrator.Device;

/// <summary>
/// Owns the serial protocol and the main window, and checks the link every 10 seconds.
/// </summary>
public class EAuniTFTTouchDisplay : ITouchDisplay
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly UsbProtocol _usbProtocol = new();

    private const int _maxRetries = 3;

    private string? _portName;
    private MainWindow? _mainWindow;

    private System.Timers.Timer? _checkConnectionTimer;
    private int _retryCount;

    public void Dispose()
    {
        Shutdown();
    }

    public void Init(string portName)
    {
        _portName = portName;
        _retryCount = 0;
        Open();
        CreateWindows();

        // Created disabled and started explicitly, so no check runs before the handler is
        // attached.
        _checkConnectionTimer = new System.Timers.Timer()
        {
            Interval = 10000,
            AutoReset = true,
            Enabled = false
        };

        _checkConnectionTimer.Elapsed += OnTimerExpired;
        _checkConnectionTimer.Start();
    }

    private void Open()
    {
        // open the serial port and set panel touch event handler
        _usbProtocol.Open(_portName!);
        _logger.Info($"serial port [{_portName}] opened");

        // reset numerical keyboard
        _usbProtocol.SendAndAck("#CBS 9,\"\"\n", true);

        // set time
        var time = System.DateTime.Now.ToLocalTime();
        _usbProtocol.SendAndAck($"#WTD {time.Hour},{time.Minute},{time.Second},{time.Day},{time.Month},{time.Year}\n", true);
        _logger.Info($"set touch display time {time.Hour:00}:{time.Minute:00}:{time.Second:00} {time.Day:00}.{time.Month:00}.{time.Year:0000}");

        // Open runs again on reconnect, so the handler is taken off before it is added once more.
        _usbProtocol.PanelTouched -= OnPanelTouched;
        _usbProtocol.PanelTouched += OnPanelTouched;
    }

    private void CreateWindows()
    {
        _mainWindow = new MainWindow(_usbProtocol, 0);
    }

    /// <summary>
    /// Throws if called before Init, since the main window is then unset.
    /// </summary>
    public void Shutdown()
    {
        // stop the connection check, so no later tick opens the port again
        _checkConnectionTimer?.Dispose();
        _mainWindow!.Shutdown();
        // close the serial port
        _usbProtocol.Close();
        _logger.Info($"serial port [{_portName}] closed");
    }

    public void Update()
    {
        _mainWindow?.OnUpdate();
    }

    private void OnPanelTouched(object? sender, ReceivedMsg rcvMsg)
    {
        _mainWindow?.OnPanelTouched(sender, rcvMsg);
    }

    /// <summary>
    /// check the connection with the serial port and reconnect if dropped
    /// </summary>
    /// <param name="source"></param>
    /// <param name="e"></param>
    private void OnTimerExpired(object source, ElapsedEventArgs e)
    {
        // periodically send a command to check if the touch display is connected to the adapter
        try
        {
            // Any failure of this harmless command counts as a lost link; success resets the retry
            // counter.
            _usbProtocol!.SendAndAck("#CBS 9,\"\"\n", true);

            _retryCount = 0;
        }
        catch
        {
            _logger.Warn($"Exception on touch display communication port [{_portName}]");

            _retryCount++;

            // search for a new serial port
            var newPortName = SFC.ExecuteShellCmd("ls -1 /dev/ttyACM* | tail -n 1");
            if (newPortName.StartsWith("/dev/ttyACM"))
            {
                _portName = newPortName;
                Open();
                CreateWindows();

                // A successful reopen resets the counter, so the timer stops only after three
                // failures in a row with no port found.
                _retryCount = 0;
            }
            if (_retryCount >= _maxRetries)
            {
                _checkConnectionTimer!.Stop();
                _logger.Warn($"Max retries [{_maxRetries}] reached, timer stopped");
            }
        }
    }
}

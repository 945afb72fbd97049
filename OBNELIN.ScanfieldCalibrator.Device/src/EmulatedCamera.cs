/*
 * Stands in for a camera without touching any hardware. It reports one camera port with a maximum
 * width of 7296 per port and logs init, shutdown and reset. Presence, illumination and resolution
 * calls are accepted and do nothing.
 */
using NLog;

namespace OBNELIN.ScanfieldCalibrator.Device;

public class EmulatedCamera : ICamera
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    public int AvailableCamPorts => 1;
    public int MaximumWidthPerCamPort => 7296;

    public void Init()
    {
        _logger.Info("Initializing camera");
    }

    public void Shutdown()
    {
        _logger.Info("Shutting camera");
    }

    public void Dispose()
    {
    }

    public void Reset()
    {
        _logger.Debug("Resetting camera");
    }

    public void CheckPresence(int serialIndex, int modelID)
    {
    }

    public void EnableIllumination(bool enable)
    {
    }

    public void SetIllumination(double factor)
    {
    }

    public void SetResolution(double dpi)
    {
    }
}

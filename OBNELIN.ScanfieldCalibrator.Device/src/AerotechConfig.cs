namespace OBNELIN.ScanfieldCalibrator.Device;

/// <summary>
/// Connection settings for the motion controller; the defaults apply until a caller overwrites them
/// before Init is called.
/// </summary>
public class AerotechConfig
{
    /// <summary>
    /// Hostname of Aerotech Controller
    /// </summary>
    public string Hostname { get; set; } = "169.254.1.2";

    /// <summary>
    /// Port of Aerotech Controller
    /// </summary>
    public int Port { get; set; } = 8000;

    /// <inheritdoc />
    public override string ToString()
    {
        return $"Server: '{Hostname}', Port={Port}";
    }
}

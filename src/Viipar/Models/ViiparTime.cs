namespace Viipar.Models;

/// <summary>
/// One punch: control code and time in seconds.
/// </summary>
public class ViiparTime
{
    public int Control { get; set; }
    public int TimeSecs { get; set; }
}

namespace Viipar.Models;

/// <summary>
/// One punch: control code and time in hundredths of a second.
/// </summary>
public class ViiparTime
{
    public int Control { get; set; }
    public int Time { get; set; }
}

/*
 * Holds the SIME mode settings that Program reads from seaded.json into SimeReader.simeConf. The
 * constructor supplies defaults for keys the file leaves out.
 */
using System.Collections.Generic;

namespace Viipar.Models;

public class SimeSettings
{
    /// <summary>
    /// port, runners_file and chips_file stay null and countloop stays 0 unless seaded.json sets
    /// them.
    /// </summary>
    public SimeSettings()
    {
        startcp = 0;
        finishcp = 1;
        sime_file = "sime_resultUTF.txt";
        result_file = string.Empty;
        controls = new();
        secround = 1;

    }
    public string port { get; set; }
    public string runners_file { get; set; }
    public string chips_file { get; set; }
    public string sime_file { get; set; }
    public string result_file { get; set; }
    public List<int> controls { get; set; }
    public int startcp { get; set; }
    public int finishcp { get; set; }
    public int secround { get; set; }
    public int countloop { get; set; }



}

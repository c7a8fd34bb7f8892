/*
 * Pairs a chip number with its NFC id in hex, as read from the chips file.
 */
namespace Viipar.Models;

public class ChipDb
{
    public string Number { get; set; }
    public string NfcHex { get; set; }
}

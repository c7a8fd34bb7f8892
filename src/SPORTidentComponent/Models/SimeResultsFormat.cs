/*
 * Names the two SIME result line layouts; SimeReader writes the extended one.
 */
namespace SPORTidentComponent.Models;

public enum SimeResultsFormat
{
    standard = 0,
    extended = 1,
}

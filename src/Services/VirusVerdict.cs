/*
 * Names three verdict levels: Clean, Suspicious and Threat.
 */
namespace PelnoTro.Desktop.Services;

public enum VirusVerdict
{
    Clean,
    Suspicious,
    Threat,
}

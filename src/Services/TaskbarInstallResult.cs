/*
 * Carries a taskbar install outcome, pin request flag and message.
 */
namespace PelnoTro.Desktop.Services
{
    public sealed record TaskbarInstallResult(bool Installed, bool PinRequested, string Message);
}

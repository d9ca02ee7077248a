/*
 * Decides whether a customer-side client may open a session that the server reports as connected:
 * the laboratory client accepts only laboratory sessions, which need no local consent; the
 * customer client accepts only customer sessions that its user consented to.
 */
namespace DalsaRio.Desktop;

internal static class CustomerSessionPolicy
{
    internal static bool CanStart(bool laboratoryProfile, bool laboratorySession, bool localConsent)
        => laboratoryProfile ? laboratorySession : !laboratorySession && localConsent;
}

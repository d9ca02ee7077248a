/*
 * Holds the production relay's secure WebSocket address and two certificate hash constants, one
 * named for the transport and one for the operator.
 */
namespace DalsaRio.Desktop;

/// <summary>Relay di produzione e hash certificati accettati dai client.</summary>
internal static class ServiceTrust
{
    public const string ServerUrl = "wss://assistenza.example";
    public const string TransportCertificateHash =
        "0ACFF7F7A59F2BF612B51800129FD6AB8CF1D3035FF4FB7083A5BECE2EFD4ACB";
    public const string OperatorCertificateHash =
        "5A7001620EEC97223B3EEE3E71F3DBE80AF3D75BEA358F299866DF277758DDF0";
}

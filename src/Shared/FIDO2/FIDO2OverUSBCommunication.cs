namespace Shared.FIDO2
{
    /// <summary>
    /// The channel to a USB security key. The configuration holds it; no sign-in here uses one.
    /// </summary>
    public class FIDO2OverUSBCommunication
    {
    }
}

/*
 * A device shown as a button.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
    }
}

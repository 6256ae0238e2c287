/*
 * A device shown as a composite appliance.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
    {
    }
}

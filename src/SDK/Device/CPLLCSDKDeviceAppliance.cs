/*
 * An appliance on the host: update refreshes its UI and an alert raises the named event.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceAppliance : CPLLCSDKDeviceEntity
    {
        public CPLLCSDKDeviceAppliance(ICPLLCOwner owner, SOLNOTECApplianceDevice device) : base(owner, device)
        {
        }

        public void update()
        {
            updateUI();
        }

        public bool alert(string name)
        {
            return raise(name);
        }
    }
}

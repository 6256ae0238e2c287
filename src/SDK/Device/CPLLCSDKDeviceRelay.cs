/*
 * A relay shown as a dry contact on the host: update refreshes its UI and a device event raises
 * the named state.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceRelay : CPLLCSDKDeviceEntity
    {
        public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice device) : base(owner, device)
        {
        }

        public void update()
        {
            updateUI();
        }

        public bool deviceEvent(string name)
        {
            return raise(name);
        }
    }
}

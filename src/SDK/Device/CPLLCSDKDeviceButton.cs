/*
 * A button on the host: triggering it raises its pressed event.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButton : CPLLCSDKDeviceEntity
    {
        public CPLLCSDKDeviceButton(ICPLLCOwner owner, SOLNOTECButtonDevice device) : base(owner, device)
        {
        }

        public bool triggerEvent()
        {
            return raise("pressed");
        }
    }
}

/*
 * A list of buttons on the host, built by newList once the device is set; a derived list decides
 * which list it builds.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList : CPLLCSDKDeviceEntity
    {
        protected readonly SOLNOTECListButtonsDevice _device;

        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number) : base(owner, device)
        {
            _device = device;
            _list = newList(item, number);
        }

        protected SOLNOTECListButtonsDevice getDevice()
        {
            return _device;
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(getDevice(), _device.coverType, 0, item, number);
        }
    }
}

/*
 * Builds an interlock list through the newList override, then reads the selection and forwards
 * modes by casting _list. Both members fall back to an empty string or do nothing when _list is
 * null or of another list type.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceListInterlock::newList -> ({0},{1},{2}) ",_device.Name,item,number));
            // The new list gets this driver's device and cover type, with 100 passed as is.
            return new CPLLCSDKExtensionUIListInterlock(getDevice(), _device.coverType, 100, item, number);
        }
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
        public void setMode(string mode)
        {
            onConsole?.Invoke("CPLLCSDKDeviceListInterlock::setMode -> "+ _device.Name + " -> " + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}

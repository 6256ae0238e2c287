/*
 * What an entity reaches on the extension that owns it: the configuration controller the host
 * applies values through, the properties the host shows, and the events it raises.
 */
using Crestron.DeviceDrivers.SDK.EntityModel;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public interface ICPLLCOwner
    {
        DataDrivenConfigurationController Configuration { get; set; }

        IDictionary<string, object> Properties { get; }

        void raiseEvent(string name);
    }
}

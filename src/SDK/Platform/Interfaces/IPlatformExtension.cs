/*
 * What a platform does with each device it has paired: link it, initialize and refresh its UI,
 * hand it a newer device and release it.
 */
using SOLNOTEC.BaseClass;
using System;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    public interface IPlatformExtension : IDisposable
    {
        string ID { get; }

        void Link();

        void onInitialize();

        void onUpdate();

        void updateDevice(SOLNOTECBaseDevice device);
    }
}

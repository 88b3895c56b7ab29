// Stands in for the Windows Runtime Bluetooth LE API (Windows.Devices.*) and for
// System.Runtime.WindowsRuntime (awaiting IAsyncOperation, byte[].AsBuffer(), IBuffer.ToArray()).
// Neither exists for Mono. There is no Bluetooth here: DeviceInformation.FindAllAsync() gives an
// empty list and BluetoothLEDevice.FromIdAsync() gives null, so BluetoothCom.Connect() finds no
// device. Devices, services and characteristics therefore never exist. Their classes are
// abstract and hold only the members BluetoothCom.cs calls; results it discards are plain objects.
// IAsyncOperation is a class here, as every operation has finished when it is returned.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public class IAsyncOperation<TResult>
    {
        internal TResult Result;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return Task.FromResult(source.Result).GetAwaiter();
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new ArrayBuffer { Data = source };
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((ArrayBuffer)source).Data.Clone();
        }

        private class ArrayBuffer : IBuffer
        {
            public byte[] Data;
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public abstract class DeviceInformation
    {
        public abstract string Id { get; }
        public abstract DeviceInformationPairing Pairing { get; }

        public static IAsyncOperation<IReadOnlyList<DeviceInformation>> FindAllAsync()
        {
            return new IAsyncOperation<IReadOnlyList<DeviceInformation>> { Result = new DeviceInformation[0] };
        }
    }

    public abstract class DeviceInformationPairing
    {
        public abstract IAsyncOperation<object> PairAsync();
    }
}

namespace Windows.Devices.Bluetooth
{
    using Windows.Devices.Bluetooth.GenericAttributeProfile;
    using Windows.Devices.Enumeration;

    public abstract class BluetoothLEDevice
    {
        public abstract DeviceInformation DeviceInformation { get; }
        public abstract IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync();

        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return new IAsyncOperation<BluetoothLEDevice> { Result = null };
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None
    }

    public abstract class GattDeviceServicesResult
    {
        public abstract IReadOnlyList<GattDeviceService> Services { get; }
    }

    public abstract class GattDeviceService
    {
        public abstract Guid Uuid { get; }
        public abstract IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync();
    }

    public abstract class GattCharacteristicsResult
    {
        public abstract IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public abstract class GattCharacteristic
    {
        public abstract Guid Uuid { get; }
        public abstract IAsyncOperation<object> WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue);
        public abstract IAsyncOperation<object> WriteValueWithResultAsync(IBuffer value);
        public abstract IAsyncOperation<GattReadResult> ReadValueAsync();
    }

    public abstract class GattReadResult
    {
        public abstract IBuffer Value { get; }
    }
}

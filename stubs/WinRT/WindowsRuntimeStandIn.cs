// Stands in for the Windows Runtime Bluetooth LE API (Windows.Devices.*, from the Windows SDK
// contracts) and for System.Runtime.WindowsRuntime (IAsyncOperation awaiting, byte[].AsBuffer(),
// IBuffer.ToArray()), neither of which exists for Mono. Only the members BluetoothCom.cs uses are
// here. There is no Bluetooth on this machine: DeviceInformation.FindAllAsync() gives an empty
// list, so BluetoothCom.Connect() finds no device.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>
    /// An operation that yields one result of type TResult.
    /// </summary>
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();
    }

    /// <summary>
    /// Every operation here completes at once, so it only wraps a finished task.
    /// </summary>
    internal class CompletedOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> Result;

        public CompletedOperation(TResult result)
        {
            Result = Task.FromResult(result);
        }

        public Task<TResult> AsTask()
        {
            return Result;
        }
    }
}

namespace System
{
    /// <summary>
    /// Lets an IAsyncOperation be awaited, or waited for with GetAwaiter().GetResult().
    /// </summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// A block of bytes handed to or from the Bluetooth stack.
    /// </summary>
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>
    /// Conversions between byte arrays and IBuffer.
    /// </summary>
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            return new ByteArrayBuffer(source);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            ByteArrayBuffer buffer = source as ByteArrayBuffer;
            if (buffer == null)
                throw new ArgumentException("Not a buffer made by AsBuffer.", "source");
            byte[] copy = new byte[buffer.Length];
            Array.Copy(buffer.Data, copy, copy.Length);
            return copy;
        }

        /// <summary>
        /// An IBuffer over a byte array; Length may be set up to the array's size.
        /// </summary>
        private class ByteArrayBuffer : IBuffer
        {
            public readonly byte[] Data;
            private uint length;

            public ByteArrayBuffer(byte[] data)
            {
                Data = data;
                length = (uint)data.Length;
            }

            public uint Capacity
            {
                get { return (uint)Data.Length; }
            }

            public uint Length
            {
                get { return length; }
                set
                {
                    if (value > Capacity)
                        throw new ArgumentOutOfRangeException("value");
                    length = value;
                }
            }
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DevicePairingResultStatus
    {
        Paired,
        NotReadyToPair,
        NotPaired,
        AlreadyPaired,
        Failed
    }

    public class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status)
        {
            Status = status;
        }

        public DevicePairingResultStatus Status { get; private set; }
    }

    /// <summary>
    /// Pairing of a device; with no Bluetooth stack it always fails.
    /// </summary>
    public class DeviceInformationPairing
    {
        internal DeviceInformationPairing()
        {
        }

        public IAsyncOperation<DevicePairingResult> PairAsync()
        {
            return new CompletedOperation<DevicePairingResult>(new DevicePairingResult(DevicePairingResultStatus.Failed));
        }
    }

    /// <summary>
    /// A device found by enumeration. None is ever found here.
    /// </summary>
    public class DeviceInformation
    {
        internal DeviceInformation(string id)
        {
            Id = id;
            Pairing = new DeviceInformationPairing();
        }

        public string Id { get; private set; }

        public DeviceInformationPairing Pairing { get; private set; }

        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync()
        {
            return new CompletedOperation<DeviceInformationCollection>(new DeviceInformationCollection(new List<DeviceInformation>()));
        }
    }

    public class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
    {
        private readonly List<DeviceInformation> Items;

        internal DeviceInformationCollection(List<DeviceInformation> items)
        {
            Items = items;
        }

        public DeviceInformation this[int index]
        {
            get { return Items[index]; }
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public IEnumerator<DeviceInformation> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    using Windows.Devices.Bluetooth.GenericAttributeProfile;
    using Windows.Devices.Enumeration;

    /// <summary>
    /// A Bluetooth LE device. FromIdAsync gives null, because no id belongs to a device here.
    /// </summary>
    public class BluetoothLEDevice : IDisposable
    {
        internal BluetoothLEDevice(DeviceInformation deviceInformation)
        {
            DeviceInformation = deviceInformation;
        }

        public DeviceInformation DeviceInformation { get; private set; }

        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return new CompletedOperation<BluetoothLEDevice>(null);
        }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync()
        {
            return new CompletedOperation<GattDeviceServicesResult>(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new List<GattDeviceService>()));
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    using Windows.Storage.Streams;

    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError,
        AccessDenied
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
        Indicate = 2
    }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; private set; }

        public IReadOnlyList<GattDeviceService> Services { get; private set; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; private set; }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; private set; }
    }

    public class GattWriteResult
    {
        internal GattWriteResult(GattCommunicationStatus status)
        {
            Status = status;
        }

        public GattCommunicationStatus Status { get; private set; }
    }

    public class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, IBuffer value)
        {
            Status = status;
            Value = value;
        }

        public GattCommunicationStatus Status { get; private set; }

        public IBuffer Value { get; private set; }
    }

    /// <summary>
    /// A GATT service of a device; it has no characteristics here.
    /// </summary>
    public class GattDeviceService : IDisposable
    {
        internal GattDeviceService(Guid uuid)
        {
            Uuid = uuid;
        }

        public Guid Uuid { get; private set; }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return new CompletedOperation<GattCharacteristicsResult>(new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new List<GattCharacteristic>()));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A GATT characteristic; every transfer reports the device unreachable.
    /// </summary>
    public class GattCharacteristic
    {
        internal GattCharacteristic(Guid uuid)
        {
            Uuid = uuid;
        }

        public Guid Uuid { get; private set; }

        public IAsyncOperation<GattWriteResult> WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return new CompletedOperation<GattWriteResult>(new GattWriteResult(GattCommunicationStatus.Unreachable));
        }

        public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value)
        {
            return new CompletedOperation<GattWriteResult>(new GattWriteResult(GattCommunicationStatus.Unreachable));
        }

        public IAsyncOperation<GattReadResult> ReadValueAsync()
        {
            return new CompletedOperation<GattReadResult>(new GattReadResult(GattCommunicationStatus.Unreachable, null));
        }
    }
}

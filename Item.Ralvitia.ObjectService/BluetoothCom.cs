/*
 * Finds a Bluetooth LE device by a fixed service GUID, keeps its device, GATT service and
 * characteristic, and sends one fixed message through that characteristic. Connect runs the whole
 * sequence synchronously: it blocks on each WinRT async call with GetAwaiter().GetResult(), so the
 * calling thread waits through discovery, pairing, the write and the read. The connected flag is
 * the state the other members report or change, and Close only clears it.
 */
using System;
using System.Text;
using System.Linq;

using Windows.Devices;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using System.Runtime.InteropServices.WindowsRuntime;


namespace  Item.Ralvitia.ObjectService
{
    public class BluetoothCom
    {

        private static readonly Guid MyServiceUuid = new Guid("{04880c12-cfdc-b407-7892-0a450d7f9b90}");
        private static readonly Guid MyCharacteristicsUuid = new Guid("{0fec26ec-46d7-1444-29f8-155bc21d658c}");
        private int BluetoothIndex;
        public  int FoundItemBranded;
        public  int FoundPelmeliaBranded;

        /// <summary>
        /// This field is public and is not set inside this class. The two transfer methods return 0
        /// at once while it is false.
        /// </summary>
        public bool active;
        private bool connected;

        private BluetoothLEDevice device;
        private GattCharacteristic dataCharacteristic;
        private GattDeviceService deviceService;

        public BluetoothCom()
        {
            

        }
      
        public void SetBluetoothIndex(int _BluetoothIndex)
        {
            this.BluetoothIndex = _BluetoothIndex;
        }

        public bool Connected
        {
            get { return connected; }
        }

        /// <summary>
        /// Scans every device returned by DeviceInformation.FindAllAsync. For each whose Id
        /// contains the lowercase hyphenated text that Guid.ToString() gives for MyServiceUuid, it
        /// opens the entry as a BluetoothLEDevice and walks its GATT services and characteristics
        /// for the two fixed UUIDs; a null from FromIdAsync skips that entry. Any exception is
        /// swallowed, and the result is whatever connected held at that moment, so a failure while
        /// pairing, writing or reading after a match still returns true.
        /// </summary>
        public bool Connect()
        {
            try
            {
                //
                // Device discovery
                //

                var devicesearchresult = DeviceInformation.FindAllAsync().GetAwaiter().GetResult();

                // This is cleared before the scan, so a call that finds no match returns false
                // even after an earlier success. The device fields keep their earlier values.
                connected = false;

                foreach ( DeviceInformation D in devicesearchresult)
                {
                    if ( D.Id.Contains(MyServiceUuid.ToString()))
                    {
                        var found = BluetoothLEDevice.FromIdAsync(D.Id).GetAwaiter().GetResult();

                        if ( found != null )
                        {
                            var servicesResult = found.GetGattServicesAsync().GetAwaiter().GetResult();

                            foreach (var service in servicesResult.Services)
                            {
                                if ( service.Uuid == MyServiceUuid)
                                {
                                    var characteristicsResult = service.GetCharacteristicsAsync().GetAwaiter().GetResult();

                                    foreach (var characteristic in characteristicsResult.Characteristics)
                                    {
                                        if (characteristic.Uuid == MyCharacteristicsUuid)
                                        {
                                            // If several devices or characteristics match, the
                                            // last one found wins, since the loop never breaks;
                                            // the device is kept together with its characteristic.
                                            connected = true;
                                            device = found;
                                            dataCharacteristic = characteristic;
                                            deviceService = service;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Entered only after a match, so device and dataCharacteristic are set. The
                // results of PairAsync and of both write calls are not checked; only an exception
                // stops the sequence.
                if ( connected)
                {
                    // What do you want to say to the device?
                    string message = "?20FD";

  

                    // The message goes out as its UTF-8 bytes, wrapped in an IBuffer by AsBuffer,
                    // which is the form WriteValueWithResultAsync takes.
                    var buffer = Encoding.UTF8.GetBytes(message).AsBuffer();


                    // Pair to device
                    device.DeviceInformation.Pairing.PairAsync().GetAwaiter().GetResult();

                    // Configure the client characteristic descriptor
                    dataCharacteristic.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue.None).GetAwaiter().GetResult();

                    // Write data to device
                    dataCharacteristic.WriteValueWithResultAsync(buffer).GetAwaiter().GetResult();

                    // Check for response
                    {
                        var result = dataCharacteristic.ReadValueAsync().GetAwaiter().GetResult();

                        var dataRead = result.Value.ToArray();

                        var text = Encoding.UTF8.GetString(dataRead);
                    }

                }
                
            }
            catch
            {
            }

            return connected;

        }

        /// <summary>
        /// Nothing is disconnected here, and the device, service and characteristic references stay
        /// assigned.
        /// </summary>
        public void Close()
        {
            connected = false;
        }

        public int WriteToSerialPort(string data)
        {
            if (!active)
                return 0;

            return 0;
            
        }

        public int ReadFromSerialPort(ref string data)
        {
            if (!active)
                return 0;

            return 0;
            
        }


    }
}

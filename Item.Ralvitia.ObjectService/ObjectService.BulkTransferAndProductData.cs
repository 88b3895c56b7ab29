/*
 * Moves the whole set of com objects between this service and the controller in bulk and derives
 * the values that depend on the selected hardware. Bulk reads go through
 * LoadAllComObjectsFromController, which pauses updating, reads, repairs zero ratios in
 * CheckObjects and then raises events. Bulk writes filter objects by their flags. Names are packed
 * four ASCII characters per 32-bit integer, most significant byte first, and unpacked the same
 * way. Product data comes from XML into itemProducts, and the selected gearbox, unit and motor in
 * CurrentGearbox, CurrentLMU and CurrentMotor decide the speed limits and motor current.
 */
using Item.Logger;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows;

namespace Item.Ralvitia.ObjectService
{
    public sealed partial class ObjectService : IObjectService, IDisposable
    {
        #region Methods

        /// <summary>
        /// Unknown IDs are ignored instead of throwing from the dictionary indexer.
        /// </summary>
        private void RaiseComObjectUnitChangedEvent(ComObjectType ID)
        {
            if (ComObjects.ContainsKey(ID))
                RaiseComObjectUnitChangedEvent(ComObjects[ID]);
        }

        /// <summary>
        /// Snapshots the controller serial and the total-feed-constant-dependent data of each
        /// position, so they can be compared or restored after the feed constant changes.
        /// </summary>
        private void BackupPositionsBeforeTotalFeedConstantChanges()
        {
            BackupControllerSerial = SerialNumber;

            // Clearing first means no entry from an earlier backup, possibly from another
            // controller, survives next to the new ones.
            PositionDataBackup.Clear();

            PositionInfo pos = null;

            // Reads indices 0 to 254, which is 255 reads, independent of MAXPOSITIONS.
            for (int i = 0; i < 255; i++)
            {
                pos = ReadPositionTotalFeedConstantDependables(i);
                // The key is the returned pos.Index, not i, and a clone is stored rather than the
                // object that was read.
                PositionDataBackup[pos.Index] = pos.Clone();
            }
        }

        /// <summary>
        /// Any non-OK code overwrites error, so after a series of calls error holds the last
        /// failure, not the first.
        /// </summary>
        private void ExecuteAndMergeError(ref LogErrorCodes error, LogErrorCodes newError)
        {
            if (newError != LogErrorCodes.OK)
                error = newError;
        }

        /// <summary>
        /// If PRODNOLIMITSWITCH holds any non-zero value, the limit-switch constant wins. Otherwise
        /// the current unit's SecurityDistance is used, and the constant again if there is no unit
        /// data. Each branch writes the same value it returns.
        /// </summary>
        private double CalculateAndSetSecurityDistance()
        {
            if (Get(ComObjectType.PRODNOLIMITSWITCH).GetValue<int>(-1) != 0)
            {
                WriteComObject(ComObjectType.SECURITYDISTANCE, SECURITYDISTANCE_LIMITSWITCH);
                return SECURITYDISTANCE_LIMITSWITCH;
            }

            LinearUnitData ralvitia = GetCurrentLMUData();

            if (ralvitia != null)
            {
                WriteComObject(ComObjectType.SECURITYDISTANCE, ralvitia.SecurityDistance);
                return ralvitia.SecurityDistance;
            }
            else
            {
                WriteComObject(ComObjectType.SECURITYDISTANCE, SECURITYDISTANCE_LIMITSWITCH);
                return SECURITYDISTANCE_LIMITSWITCH;
            }
        }

        /// <summary>
        /// Sorting by ID gives callers a stable order regardless of dictionary order. The list is
        /// new, but the ComObject instances in it are the ones in the dictionary.
        /// </summary>
        internal List<ComObject> GetComObjectListInternal()
        {
            return ComObjects.Values.OrderBy(x => x.ID).ToList();
        }

        /// <summary>
        /// Any exception from the reads, CheckObjects or the events is turned into
        /// NoRead_UnknownError. Objects read before the failure keep their new values.
        /// </summary>
        private LogErrorCodes LoadAllComObjectsFromController(bool includePositions = false)
        {
            LogErrorCodes RetCode = LogErrorCodes.OK;
            PauseUpdating();
            try
            {
                ReadAllComObjectsFromController(ComStatusFlags.NONE);
                if (includePositions)
                {
                    for (int i = 0; i < MAXPOSITIONS; i++)
                        ReadPosition(i);
                }
                // Zero ratios read from the controller are repaired before any change event
                // reports them.
                CheckObjects();
                RaiseEventForAllComObjects();
            }
            catch (Exception)
            {
                // The objects are then only partly read, which the caller is told.
                RetCode = LogErrorCodes.NoRead_UnknownError;
            }
            // Sits after the catch, so it runs both on success and after a caught exception.
            ResumeUpdating();
            return RetCode;
        }

        private LogErrorCodes WriteAllChangedComObjectsToController()
        {
            return WriteAllComObjectsToController(ComStatusFlags.PARAMCHANGED);
        }

        /// <summary>
        /// Only objects flagged RESTORE are reverted to their backup and sent. The results of the
        /// sends are not checked.
        /// </summary>
        private void RestoreObjects()
        {
            foreach (ComObject comObject in ComObjects.Values)
            {
                if (comObject.HasFlag(ComStatusFlags.RESTORE))
                {
                    comObject.RestoreBackup();
                    SendComObjectToController_Internal(comObject);
                }
            }
        }

        /// <summary>
        /// Flags NONE selects every eligible object. The result keeps the last failing code,
        /// including a failure from the PROFICOMM write if no later write fails.
        /// </summary>
        private LogErrorCodes WriteAllComObjectsToController(ComStatusFlags Flags)
        {
            LogErrorCodes LogError = LogErrorCodes.OK;
            //First setting proficomm so that the synchronously stored values go
            //to the persistent memory instead of only the ram
            ComObject proficomm = ComObjects[ComObjectType.PROFICOMM];
            int oldPD = proficomm.GetValue<int>(-1);
            // Only the write to the controller uses 65536. The next line puts the earlier value
            // back into the local object.
            LogError = WriteComObject(proficomm, 65536);
            proficomm.SetValue(oldPD, false);

            foreach (ComObject comObject in ComObjects.Values)
            {
                // Eligible objects have a non-zero Index and a category, and none of NOWRITE,
                // VOLATILE or READONLY.
                if (comObject.Index != 0 && comObject.Category != XMLCategory.NOCATEGORY && !comObject.HasFlag(ComStatusFlags.NOWRITE) && !comObject.HasFlag(ComStatusFlags.VOLATILE) && !comObject.HasFlag(ComStatusFlags.READONLY))
                {
                    if (comObject.HasFlag(Flags) || Flags == ComStatusFlags.NONE)
                    {
                        // Holds the object's DataLocker so that the pair adjustment and the send
                        // are not interleaved with other code using that lock.
                        lock (comObject.DataLocker)
                        {
                            if (comObject.ID == ComObjectType.POSCONTROLDEADRANGENEGH)
                            {
                                // Works on the pair of adjacent IDs, so ID+1 must be in the
                                // dictionary. Both 0 and 0 become -1 and -1. A pair of 0 and 5 is
                                // sent unchanged.
                                if (comObject.GetValue<int>(-1) == 0 && ComObjects[comObject.ID + 1].GetValue<int>(-1) == 0)
                                {
                                    comObject.SetValue(-1, false);
                                    ComObjects[comObject.ID + 1].SetValue(-1, false);
                                }
                            }
                            LogErrorCodes e = SendComObjectToController_Internal(comObject);
                            if (e != LogErrorCodes.OK)
                                LogError = e;
                        }
                    }
                }
                else
                {
                    // This branch ignores Flags. Index-0 objects with a STRING out type are always
                    // written through WriteComObject, and other ineligible objects are skipped.
                    if (comObject.Index == 0 && comObject.OutUnitType == ComUnitType.STRING)
                    {
                        LogErrorCodes e = WriteComObject(comObject);

                        if (e != LogErrorCodes.OK)
                            LogError = e;
                    }
                }
            }

            return LogError;
        }

        /// <summary>
        /// INBETRIEBNAHMESTATUSITEM and the IN_AGEFORMATRX0 to IN_AGEFORMATRX21 range are skipped.
        /// That range check assumes the enum values are contiguous.
        /// </summary>
        private void ReadAllComObjectsFromController(ComStatusFlags Flags)
        {
            foreach (ComObject comObject in ComObjects.Values)
            {
                if (comObject.ID != ComObjectType.INBETRIEBNAHMESTATUSITEM
                    && (comObject.ID < ComObjectType.IN_AGEFORMATRX0 || comObject.ID > ComObjectType.IN_AGEFORMATRX21))
                {
                    if (comObject.HasFlag(Flags) || Flags == ComStatusFlags.NONE)
                    {
                        // Objects with Index 0, WRITEONLY or NOREAD are not read normally. Of
                        // those, only FSMSERIALNR and PROFINETDEVICENAME are filled in.
                        if (comObject.Index != 0 && !comObject.HasFlag(ComStatusFlags.WRITEONLY) && !comObject.HasFlag(ComStatusFlags.NOREAD))
                            ReadComObjectFromController_Internal(comObject.ID);
                        else
                        {
                            if (comObject.ID == ComObjectType.FSMSERIALNR)
                            {
                                // The serial is assembled from the three objects starting at
                                // FSMSERIALNRHI. If any of them fails to read, the value becomes
                                // null.
                                comObject.SetValue(ReadASCIIObject(ComObjectType.FSMSERIALNRHI), false);
                                RaiseComObjectChangedEvent(comObject);
                            }
                            else if (comObject.ID == ComObjectType.PROFINETDEVICENAME)
                            {
                                comObject.ClearFlag(ComStatusFlags.VALID);
                                ReadComObjectFromController_Internal(comObject.ID);
                                RaiseComObjectChangedEvent(comObject);
                            }
                        }
                    }
                }
            }
            // Read once after the loop, whatever Flags is.
            ReadComObjectFromController_Internal(ComObjectType.INBETRIEBNAHMESTATUSITEM);
        }

        /// <summary>
        /// For each ratio, a zero numerator or divisor replaces both members with defaults. For
        /// example, POSNUMERATOR 5 with POSDIVISOR 0 becomes 1/100, and the 5 is lost. When
        /// connected the defaults go through WriteComObject, otherwise they only change the local
        /// objects.
        /// </summary>
        private void CheckObjects()
        {
            if (ComObjects[ComObjectType.POSDIVISOR].GetValue<uint>(-1) == 0 || ComObjects[ComObjectType.POSNUMERATOR].GetValue<int>(-1) == 0)
            {
                if (IsConnected)
                {
                    WriteComObject(ComObjectType.POSNUMERATOR, 1);
                    WriteComObject(ComObjectType.POSDIVISOR, 100);
                }
                else
                {
                    ComObjects[ComObjectType.POSNUMERATOR].SetValue(1, false);
                    ComObjects[ComObjectType.POSDIVISOR].SetValue(100, false);
                }
            }
            if (ComObjects[ComObjectType.SPEEDDIVISOR].GetValue<uint>(-1) == 0 || ComObjects[ComObjectType.SPEEDNUMERATOR].GetValue<int>(-1) == 0)
            {
                if (IsConnected)
                {
                    WriteComObject(ComObjectType.SPEEDNUMERATOR, 60);
                    WriteComObject(ComObjectType.SPEEDDIVISOR, 100);
                }
                else
                {
                    ComObjects[ComObjectType.SPEEDNUMERATOR].SetValue(60, false);
                    ComObjects[ComObjectType.SPEEDDIVISOR].SetValue(100, false);
                }
            }
            if (ComObjects[ComObjectType.ACCELDIVISOR].GetValue<uint>(-1) == 0 || ComObjects[ComObjectType.ACCELNUMERATOR].GetValue<int>(-1) == 0)
            {
                if (IsConnected)
                {
                    WriteComObject(ComObjectType.ACCELNUMERATOR, 60);
                    WriteComObject(ComObjectType.ACCELDIVISOR, 100);
                }
                else
                {
                    ComObjects[ComObjectType.ACCELNUMERATOR].SetValue(60, false);
                    ComObjects[ComObjectType.ACCELDIVISOR].SetValue(100, false);
                }
            }
            if (ComObjects[ComObjectType.TORQUECONSTANT].GetValue<double>(-1) == 0)
            {
                if (IsConnected)
                    WriteComObject(ComObjectType.TORQUECONSTANT, 1.0);
                else
                    ComObjects[ComObjectType.TORQUECONSTANT].SetValue(1.0, false);
            }

            // The scale object is read first, then the function object, and its value sets the
            // scale object's analog unit type.
            if (IsConnected)
            {
                ReadComObjectFromController_Internal(ComObjectType.SCALEAOUT0).SetAnalogUnitType(ReadComObjectFromController_Internal(ComObjectType.FUNCTIONAOUT0).GetValue<uint>());
                ReadComObjectFromController_Internal(ComObjectType.SCALEAOUT1).SetAnalogUnitType(ReadComObjectFromController_Internal(ComObjectType.FUNCTIONAOUT1).GetValue<uint>());
            }
        }

        /// <summary>
        /// Only performs a full read through ReadAllComObjectsFromController_Internal. Nothing is
        /// compared here.
        /// </summary>
        private void CompareConfigurationObjects()
        {
            ReadAllComObjectsFromController_Internal();
        }

        /// <summary>
        /// Each of the three integers is unpacked most significant byte first into 12 bytes. For
        /// example, 0x41424344 gives "ABCD". If any read returns null, nothing changes.
        /// </summary>
        private void ReadRALVITIAIdentification()
        {
            ComObject hi = ReadComObjectFromController_Internal(ComObjectType.ILMUNAME1);
            ComObject mi = ReadComObjectFromController_Internal(ComObjectType.ILMUNAME2);
            ComObject lo = ReadComObjectFromController_Internal(ComObjectType.ILMUNAME3);

            if (hi != null && mi != null && lo != null)
            {
                byte[] bytes = new byte[12];

                int value = hi.GetValue<int>();
                bytes[0] = (byte)(value >> 24);
                bytes[1] = (byte)(value >> 16);
                bytes[2] = (byte)(value >> 8);
                bytes[3] = (byte)value;

                value = mi.GetValue<int>();
                bytes[4] = (byte)(value >> 24);
                bytes[5] = (byte)(value >> 16);
                bytes[6] = (byte)(value >> 8);
                bytes[7] = (byte)value;

                value = lo.GetValue<int>();
                bytes[8] = (byte)(value >> 24);
                bytes[9] = (byte)(value >> 16);
                bytes[10] = (byte)(value >> 8);
                bytes[11] = (byte)value;

                // Removes every NUL, not only trailing ones. Bytes above 0x7F decode as '?'.
                string name = new ASCIIEncoding().GetString(bytes).Replace("\0", "");
                // All three objects now hold the decoded string instead of their integers, and
                // _Name is updated to match.
                hi.SetValue(name, false);
                mi.SetValue(name, false);
                lo.SetValue(name, false);
                _Name = name;
            }
        }

        /// <summary>
        /// Blank names are ignored. At most 12 characters go to the controller. Missing integers
        /// are written as 0, so "AB" gives ILMUNAME2 and ILMUNAME3 the value 0 and clears any older
        /// characters there.
        /// </summary>
        private void WriteRALVITIAIdentification(string Name)
        {
            if (string.IsNullOrWhiteSpace(Name))
                return;
            int[] values;

            if (Name.Length > 12)
                values = ConvertToIntegerArray(Name.Substring(0, 12));
            else
                values = ConvertToIntegerArray(Name);
            if (values.Length != 0)
                WriteComObject(ComObjects[ComObjectType.ILMUNAME1], values[0]);
            else
                WriteComObject(ComObjects[ComObjectType.ILMUNAME1], 0);

            if (values.Length > 1)
                WriteComObject(ComObjects[ComObjectType.ILMUNAME2], values[1]);
            else
                WriteComObject(ComObjects[ComObjectType.ILMUNAME2], 0);

            if (values.Length > 2)
                WriteComObject(ComObjects[ComObjectType.ILMUNAME3], values[2]);
            else
                WriteComObject(ComObjects[ComObjectType.ILMUNAME3], 0);

            // The locally stored name is the full Name, so a 15-character name shows all 15
            // characters while the controller holds 12.
            Get(ComObjectType.ILMUNAME1).SetValue(Name, false);
            Get(ComObjectType.ILMUNAME2).SetValue(Name, false);
            Get(ComObjectType.ILMUNAME3).SetValue(Name, false);
            RaiseComObjectChangedEvent(ComObjectType.ILMUNAME1);
        }

        /// <summary>
        /// For example, "ABCDE" gives bytes 41 42 43 44 45, padded to 8 and reversed per group as
        /// 44 43 42 41 00 00 00 45. On a little-endian machine BlockCopy then yields 0x41424344 and
        /// 0x45000000. An empty string gives an empty array.
        /// </summary>
        private int[] ConvertToIntegerArray(string value)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            // Rounds the length up to a multiple of four and pads with zeros, for example 5 to 8
            // and 8 stays 8.
            Array.Resize(ref bytes, (int)Math.Ceiling(((double)bytes.Length / 4)) * 4);
            ReverseByteOrder(bytes);
            int[] result = new int[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            return result;
        }

        /// <summary>
        /// Reverses each 4-byte group in place. The length must be a multiple of four, or
        /// Array.Reverse throws for the last partial group.
        /// </summary>
        private void ReverseByteOrder(byte[] bytes)
        {
            for (int i = 0; i < bytes.Length; i += 4)
                Array.Reverse(bytes, i, 4);
        }

        /// <summary>
        /// Reads ObjectHigh and the next two IDs. Unlike the identification name, NUL bytes are
        /// kept in the returned 10-character string. Returns null if any read fails.
        /// </summary>
        private string ReadASCIIObject(ComObjectType ObjectHigh)
        {
            ComObject hi = ReadComObjectFromController_Internal(ObjectHigh);
            ComObject mi = ReadComObjectFromController_Internal(ObjectHigh + 1);
            ComObject lo = ReadComObjectFromController_Internal(ObjectHigh + 2);

            if (hi != null && mi != null && lo != null)
            {
                byte[] bytes = new byte[10];

                int value = hi.GetValue<int>();
                bytes[0] = (byte)(value >> 24);
                bytes[1] = (byte)(value >> 16);
                bytes[2] = (byte)(value >> 8);
                bytes[3] = (byte)value;

                value = mi.GetValue<int>();
                bytes[4] = (byte)(value >> 24);
                bytes[5] = (byte)(value >> 16);
                bytes[6] = (byte)(value >> 8);
                bytes[7] = (byte)value;

                value = lo.GetValue<int>();
                //the value for profinet was not in the first 4 bytes
                //as indicated by the manual, maybe a bug in the firmware.
                bytes[8] = (byte)(value >> 8);
                bytes[9] = (byte)value;
                return new ASCIIEncoding().GetString(bytes);
            }
            return null;
        }

        /// <summary>
        /// Inverse of ConvertToIntegerArray. For example, 0x41420000 is copied as 00 00 42 41 on
        /// little-endian, reversed to 41 42 00 00, and cut at the first zero to "AB".
        /// </summary>
        private string ConvertToString(int[] data)
        {
            int length = Buffer.ByteLength(data);
            byte[] temp = new byte[length];
            Buffer.BlockCopy(data, 0, temp, 0, length);
            ReverseByteOrder(temp);

            var bytes = temp.TakeWhile(x => x != 0).ToArray();

            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// The loop counts integers, not characters. Tracing "ABCDE": index 0 writes 0x41424344,
        /// index 1 writes 0x45000000, and index 2 writes 0 and stops. If the limit is reached
        /// first, no zero integer is written. A MaxValue of 0 or below writes nothing.
        /// </summary>
        private void WriteProfinetDevicename(ComObjectType pointerId, ComObjectType dataId, string value)
        {
            //We are writing bytes packed in 4's into a 4byte integer
            //One null has to be added at the end to finish the string
            //besides to fill the 0s. We are expecing max 60 characters,
            //to avoid infinite length strings
            int length = Math.Min((int)ReadComObjectFromController_Internal(pointerId).MaxValue, 60);

            int[] intArray = ConvertToIntegerArray(value);

            for (int i = 0; i < length; i++)
            {
                // Indexes past the packed name yield 0, which becomes the terminator.
                int data = i < intArray.Length ? intArray[i] : 0;
                WriteComObject(pointerId, i, dataId, data);

                if (data == 0) //One extra nul at the end
                    break;
            }
            // The local PROFINETDEVICENAME gets the full string whatever pointerId and dataId are.
            // Both it and dataId raise change events.
            Get(ComObjectType.PROFINETDEVICENAME).SetValue(value, false);
            RaiseComObjectChangedEvent(ComObjectType.PROFINETDEVICENAME);
            RaiseComObjectChangedEvent(dataId);
        }

        private string ReadProfinetDevicename(ComObjectType pointerId, ComObjectType dataId)
        {
            // The array has at least 60 entries because this uses Max, unlike the Min in
            // WriteProfinetDevicename. Entries after the first zero stay zero.
            int[] values = new int[Math.Max((int)ReadComObjectFromController_Internal(pointerId).MaxValue, 60)];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = this.GetComObjectValue<int>(pointerId, i, dataId);
                if (values[i] == 0)
                    break;
            }

            //We are reading bytes unpacked from a 4byte integer
            //The received device name is nul terminated
            return ConvertToString(values);
        }

        /// <summary>
        /// Removes common factors of two, then tries odd divisors while i is below a third of the
        /// smaller value, a bound that shrinks as the values shrink. For example, 150/450 becomes
        /// 75/225 and then 1/3.
        /// </summary>
        private static void Reduce(ref int Num, ref uint Div)
        {
            while ((Num & 1) == 0 && (Div & 1) == 0)
            {
                Num = Num >> 1;
                Div = Div >> 1;
            }
            for (var i = 3; i < Math.Min(Num, Div) / 3.0; i += 2)
            {
                while (Num % i == 0 && Div % i == 0)
                {
                    Num = Num / i;
                    Div = Div / (uint)i;
                }
            }
        }

        /// <summary>
        /// The unit code picks the factor, and unlisted codes return 1. Decimals is used as a
        /// multiplier. For example, code 65 with CANAbtrieb 2 and Decimals 100 gives 72000. The
        /// final cast keeps only the low 32 bits of the long product.
        /// </summary>
        private static uint GetCANDivisor(int PositionUnits, uint CANAbtrieb, int Decimals, double FeedConstant)
        {
            long Factor = 1;
            switch (PositionUnits)
            {
                case 192: //motor revs
                    Factor = Factor * 65536 * CANAbtrieb * Decimals;
                    break;

                case 193: //millimeter steps
                    Factor = Factor * CANAbtrieb * Decimals;
                    break;

                case 65: //degree steps
                    Factor = Factor * 360 * CANAbtrieb * Decimals;
                    break;

                case 1: //metric
                    Factor = (int)(Factor * FeedConstant * CANAbtrieb * Decimals);
                    break;

                case 2: //inch
                    Factor = (int)(Factor * FeedConstant * CANAbtrieb * Decimals);
                    break;
            }
            return (uint)Factor;
        }

        /// <summary>
        /// The divisor is 10^decimalPlaces, raised to at least 1000 when there are fewer than three
        /// places. For example, 1 place gives 100/1000, 3 places give 1/1000 and 5 places give
        /// 1/100000.
        /// </summary>
        private static void GetCANFactors(int decimalPlaces, out int numFactor, out int divFactor)
        {
            numFactor = 1;
            divFactor = (int)(Math.Pow(10, decimalPlaces));
            int requiredExtremeResolution = 3 - decimalPlaces;
            if (requiredExtremeResolution > 0)
            {
                numFactor = (int)Math.Pow(10, requiredExtremeResolution);
                divFactor = divFactor * numFactor;
            }
        }

        /// <summary>
        /// Scales by ten until the value is whole or the divisor reaches 10^8, which ends the loop
        /// for values that never become exactly whole in floating point. For example, 0.75 becomes
        /// 75/100 and then 3/4 after Reduce.
        /// </summary>
        private static void GetNumDivfromFeedConstant(double FeedConstant, ref int Num, ref uint Div)
        {
            int numerator = 1;
            uint divisor = 1;
            while ((int)FeedConstant != FeedConstant && divisor < 100000000)
            {
                divisor *= 10;
                FeedConstant *= 10;
            }
            numerator = (int)FeedConstant;
            Reduce(ref numerator, ref divisor);
            Num = numerator;
            Div = divisor;
        }

        /// <summary>
        /// Entries whose ID is not in ComObjects are ignored. Any exception is logged and reported
        /// to the user, and objects handled before it keep their new limits.
        /// </summary>
        private void LoadDefaultMinMaxValue()
        {
            try
            {
                using (Stream stream = GetType().Assembly.GetManifestResourceStream("Item.Ralvitia.ObjectService.DefaultMinMax.xml"))
                {
                    ComObjectMinMax minmax = ComObjectMinMax.DeserializeFromXML(stream);

                    foreach (var mm in minmax.ComObjects)
                    {
                        if (ComObjects.ContainsKey(mm.ID))
                        {
                            var obj = ComObjects[mm.ID];
                            if (obj != null)
                                obj.SetMinMax(mm.Min, mm.Max);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogEvent("Loading default Min/Max file failed", _ErrorCode: (int)ItemLogger.LogEvents.LinearUnitProduct, _ReportToUser: true, _EventType: LogType.Error, ex: e);
            }
        }

        /// <summary>
        /// itemProducts is only replaced if deserialization returns. On an exception it keeps its
        /// previous contents.
        /// </summary>
        private void ReadDefaultProductDataFile()
        {
            try
            {
                using (Stream stream = GetType().Assembly.GetManifestResourceStream("Item.Ralvitia.ObjectService.itemProductList.xml"))
                {
                    itemProducts = itemProductData.DeserializeFromXML(stream);
                }
            }
            catch (Exception e)
            {
                LogEvent("Loading default ProductData file failed", _ErrorCode: (int)ItemLogger.LogEvents.MotorProduct, _ReportToUser: true, _EventType: LogType.Error, ex: e);
            }
        }

        private void LoadProductDataFile(string Filename)
        {
            // Reads itemProductList.xml and falls back to the embedded list only when the result
            // is null or has no linear units. The other lists are not checked.
            itemProducts = itemProductData.DeserializeFromXML("itemProductList.xml");

            if (itemProducts == null || itemProducts.LinearUnitList.Count == 0)
                ReadDefaultProductDataFile();
        }

        /// <summary>
        /// Custom entries are added to the lists just loaded. Nothing is deduplicated.
        /// </summary>
        private void ReadCustomHardwareFiles()
        {
            // Needs itemProducts loaded first. Each file contributes only its matching list, so
            // motors inside CustomLinearUnit.xml are not added.
            itemProductData customProducts = itemProductData.DeserializeFromXML("CustomLinearUnit.xml");
            itemProducts.LinearUnitList.AddRange(customProducts.LinearUnitList);

            customProducts = itemProductData.DeserializeFromXML("CustomMotor.xml");
            itemProducts.MotorList.AddRange(customProducts.MotorList);

            customProducts = itemProductData.DeserializeFromXML("CustomGearbox.xml");
            itemProducts.GearboxUnitList.AddRange(customProducts.GearboxUnitList);

            customProducts = itemProductData.DeserializeFromXML("CustomTempSensor.xml");
            itemProducts.SensorList.AddRange(customProducts.SensorList);

            customProducts = itemProductData.DeserializeFromXML("CustomLimitSwitch.xml");
            itemProducts.LimitSwitchList.AddRange(customProducts.LimitSwitchList);
        }

        private void InitializeComObjectsFromControllersProductNumbers()
        {
            // The identification name is read before the product numbers are taken from their com
            // objects.
            ReadRALVITIAIdentification();

            ReadComObjectFromController_Internal(ComObjectType.SERIALNUMBER);

            int linearUnit = this.GetComObjectValue<int>(ComObjectType.PRODNOLINEARUNIT);
            int motor = this.GetComObjectValue<int>(ComObjectType.PRODNOMOTOR);
            int gearbox = this.GetComObjectValue<int>(ComObjectType.PRODNOGEARBOX);
            int sensor = this.GetComObjectValue<int>(ComObjectType.PRODNOTEMPSENSOR);
            int limitSwitch = this.GetComObjectValue<int>(ComObjectType.PRODNOLIMITSWITCH);

            InitializeComObjectsFromCurrentProductNumbers(linearUnit, motor, gearbox, sensor, limitSwitch);

            //Do the same for CAN and Torque
            uint div = this.GetComObjectValue<uint>(ComObjectType.POSDIVISOR);
            int num = this.GetComObjectValue<int>(ComObjectType.POSNUMERATOR);

            // This is divisor over numerator. POSDIVISOR 100 with POSNUMERATOR 4 gives 25. A zero
            // divisor counts as 1 through Max, and a zero numerator also counts as 1.
            TotalFeedConstant = Math.Max(1d, div) / ((num == 0) ? 1d : num);

            uint canFeedConstantNumerator = this.GetComObjectValue<uint>(ComObjectType.CANFEEDCONSTANTNUMERATOR);
            uint canFeedConstantDivisor = this.GetComObjectValue<uint>(ComObjectType.CANFEEDCONSTANTDIVISOR);
            // Here numerator over divisor is used. Numerator 0 and divisor 0 give 1.
            CANFeedConstant = Math.Max(1d, canFeedConstantNumerator) / ((canFeedConstantDivisor == 0) ? 1d : canFeedConstantDivisor);

            int profiBusFeedConstantNumerator = this.GetComObjectValue<int>(ComObjectType.PROFIBUSFEEDCONSTANTNUMERATOR);
            int profiBusFeedConstantDivisor = this.GetComObjectValue<int>(ComObjectType.PROFIBUSFEEDCONSTANTDIVISOR);
            // Max also clamps a negative numerator to 1.
            ProfibusFeedConstant = Math.Max(1d, profiBusFeedConstantNumerator) / ((profiBusFeedConstantDivisor == 0) ? 1d : profiBusFeedConstantDivisor);

            TorqueConstant = this.GetComObjectValue<double>(ComObjectType.TORQUECONSTANT);
        }

        private void InitializeComObjectsFromCurrentProductNumbers(int prodno_lmu, int prodno_motor, int prodno_gearbox, int prodno_tempsensor, int prodno_limitswitch)
        {
            // Order matters: the motor current limit uses CurrentGearbox and CurrentLMU, so those
            // must be loaded before the motor.
            LoadGearboxData(prodno_gearbox);
            LoadLinearMotionUnitData(prodno_lmu);
            LoadMotorData(prodno_motor);
            LoadTempSensorData(prodno_tempsensor);
            LoadLimitSwitchData(prodno_limitswitch);
        }

        /// <summary>
        /// A product number of 0 counts as not selected, and if neither is selected the result is
        /// 100. For example, motor MaximumSpeed 3000 with TotalFeedConstant 10 gives 3000*10/60 =
        /// 500, and a unit limit of 400 makes the result 400.
        /// </summary>
        private double CalculateDrehzahlgrenze()
        {
            double motorRPMUserUnits = (int)(CurrentMotor.MaximumSpeed * TotalFeedConstant / 60);
            double lmuRPMUserUnits = CurrentLMU.MaximumSpeed;
            double result = 100.0;

            if (CurrentMotor.ProductNumber != 0 && CurrentLMU.ProductNumber != 0)
                result = Math.Min(motorRPMUserUnits, lmuRPMUserUnits);
            else if (CurrentLMU.ProductNumber != 0)
                result = lmuRPMUserUnits;
            else if (CurrentMotor.ProductNumber != 0)
                result = motorRPMUserUnits;
            return result;
        }

        /// <summary>
        /// Caps the current so that motor torque does not exceed the unit's torque on the motor
        /// side. For example, torque 20 over gear 5 gives 4, and 10 A times 0.5 gives 5, which is
        /// above 4, so the result is 4/0.5 = 8 A. A zero gear reduction gives infinity or NaN, and
        /// neither applies the cap.
        /// </summary>
        private double CalculateMotorMaxCurrent()
        {
            double lmuMaxForceInMotorSide = (CurrentLMU.MaximumTorque / CurrentGearbox.GearReduction);
            double result = CurrentMotor.MaximumCurrent_A;

            if (lmuMaxForceInMotorSide > 0 && (result * CurrentMotor.TorqueConstant) > lmuMaxForceInMotorSide)
                result = lmuMaxForceInMotorSide / CurrentMotor.TorqueConstant;

            return result;
        }

        /// <summary>
        /// With CanGoUp false, a limit is only replaced when the new one is stricter than the value
        /// held in CurrentMotor. The overspeed guard is always 110% of the computed limit, so 500
        /// gives 550. All three events fire even if nothing was set.
        /// </summary>
        private void SetDrehzahlGrenze(bool CanGoUp = true)
        {
            double drehzahlgrenze = CalculateDrehzahlgrenze();

            if (CanGoUp || CurrentMotor.DrehzahlgrenzePositiv > drehzahlgrenze)
                Set(ComObjectType.DREHZAHLGRENZEPOSITIV, drehzahlgrenze);
            if (CanGoUp || CurrentMotor.DrehzahlgrenzeNegativ < (-drehzahlgrenze))
                Set(ComObjectType.DREHZAHLGRENZENEGATIV, -drehzahlgrenze);

            Set(ComObjectType.DURCHDREHSCHUTZ, drehzahlgrenze * 1.10);

            RaiseComObjectChangedEvent(ComObjectType.DREHZAHLGRENZEPOSITIV);
            RaiseComObjectChangedEvent(ComObjectType.DREHZAHLGRENZENEGATIV);
            RaiseComObjectChangedEvent(ComObjectType.DURCHDREHSCHUTZ);
        }

        /// <summary>
        /// Keeps the nominal current at least 0.1 below the maximum. With a maximum of 8, a nominal
        /// of 7.95 becomes 7.9, while 7.9 itself stays unchanged.
        /// </summary>
        private void SetMotorMaxCurrent()
        {
            double result = CalculateMotorMaxCurrent();
            Set(ComObjectType.MOTORMAXCURRENT, result);
            
            if (Get(ComObjectType.MOTORNOMINALCURRENT).GetValue<double>(-1) > result - 0.1)
                Set(ComObjectType.MOTORNOMINALCURRENT, (result - 0.1));

            RaiseComObjectChangedEvent(ComObjectType.MOTORMAXCURRENT);
            RaiseComObjectChangedEvent(ComObjectType.MOTORNOMINALCURRENT);
        }

        /// <summary>
        /// Same rule as SetDrehzahlGrenze, but the values go through WriteComObject instead of Set.
        /// </summary>
        private void WriteDrehzahlGrenze(bool CanGoUp = true)
        {
            double drehzahlgrenze = CalculateDrehzahlgrenze();

            if (CanGoUp || CurrentMotor.DrehzahlgrenzePositiv > drehzahlgrenze)
                WriteComObject(ComObjectType.DREHZAHLGRENZEPOSITIV, drehzahlgrenze);
            if (CanGoUp || CurrentMotor.DrehzahlgrenzeNegativ < (-drehzahlgrenze))
                WriteComObject(ComObjectType.DREHZAHLGRENZENEGATIV, -drehzahlgrenze);

            WriteComObject(ComObjectType.DURCHDREHSCHUTZ, drehzahlgrenze * 1.10);

            RaiseComObjectChangedEvent(ComObjectType.DREHZAHLGRENZEPOSITIV);
            RaiseComObjectChangedEvent(ComObjectType.DREHZAHLGRENZENEGATIV);
            RaiseComObjectChangedEvent(ComObjectType.DURCHDREHSCHUTZ);
        }

        /// <summary>
        /// Same rule as SetMotorMaxCurrent, but through WriteComObject, reading the nominal current
        /// through GetComObjectValue.
        /// </summary>
        private void WriteMotorMaxCurrent()
        {
            double result = CalculateMotorMaxCurrent();
            WriteComObject(ComObjectType.MOTORMAXCURRENT, result);
            
            if(this.GetComObjectValue<double>(ComObjectType.MOTORNOMINALCURRENT) > result - 0.1)
                WriteComObject(ComObjectType.MOTORNOMINALCURRENT, (result - 0.1));

            RaiseComObjectChangedEvent(ComObjectType.MOTORMAXCURRENT);
            RaiseComObjectChangedEvent(ComObjectType.MOTORNOMINALCURRENT);
        }

        /// <summary>
        /// This function will set the Details of the Motor used
        /// by including the details to Comobjects
        /// 1. Get motor data from the master list maintained during initialization
        /// 2. calculate Drehzahlgrenze at 110% and set them to the appropriate ComObjects
        /// 3. Set Maximum current to COmobject
        /// 4. Update the current motor object with the resulting limits and currents
        /// </summary>
        /// <param name="MotorProductNumber">Product Number of the intended motor</param>
        private void LoadMotorData(int MotorProductNumber)
        {
            // Step 1... get the details of the selected Motor from the Master list
            MotorData foundMotorInfo = GetMotorData(MotorProductNumber);
            // When the motor is not found, CurrentMotor stays unchanged and MotorChanged gets
            // null. The found branch raises no MotorChanged here.
            if (foundMotorInfo != null)
            {
                CalculateMotorData(foundMotorInfo);
                // The steps that follow read CurrentMotor, CurrentLMU and CurrentGearbox.
                SetDrehzahlGrenze(true);
                SetMotorMaxCurrent();
                UpdateCurrentMotorObject();
            }
            else if (MotorChanged != null)
                MotorChanged(this, null);
        }

        /// <summary>
        /// Copies the limits actually stored in the com objects back into CurrentMotor. Later calls
        /// with CanGoUp false compare against these values.
        /// </summary>
        private void UpdateCurrentMotorObject()
        {
            CurrentMotor.DrehzahlgrenzePositiv = Get(ComObjectType.DREHZAHLGRENZEPOSITIV).GetValue<double>(-1);
            CurrentMotor.DrehzahlgrenzeNegativ = Get(ComObjectType.DREHZAHLGRENZENEGATIV).GetValue<double>(-1);
            CurrentMotor.Durchdrehschutz = Get(ComObjectType.DURCHDREHSCHUTZ).GetValue<double>(-1);
            CurrentMotor.CalculatedMaximumCurrent_A = Get(ComObjectType.MOTORMAXCURRENT).GetValue<double>(-1);
            CurrentMotor.CalculatedNominalCurrent_A = Get(ComObjectType.MOTORNOMINALCURRENT).GetValue<double>(-1);
        }

        /// <summary>
        /// Returns true when the actual-position encoder selection differs from its value before
        /// this call. MOTORMAXCURRENT is written uncapped here from data.MaximumCurrent_A.
        /// </summary>
        private bool WriteMotorData(MotorData data)
        {
            CurrentMotor = data.Clone();

            // Step 2 .. update all comobject values
            WriteComObject(ComObjectType.PRODNOMOTOR, data.ProductNumber);
            WriteComObject(ComObjectType.POLEPAIRS, data.PolePairs);
            WriteComObject(ComObjectType.MOTORMAXCURRENT, data.MaximumCurrent_A);
            WriteComObject(ComObjectType.MOTORNOMINALCURRENT, data.NominalCurrent_A);
            WriteComObject(ComObjectType.TORQUECONSTANT, data.TorqueConstant);
            WriteComObject(ComObjectType.RESOLVEROFFSET, data.AngleEncoderOffset);
            WriteComObject(ComObjectType.TEMPSCHWELLE, data.AnalogTemperatureLimit);
            WriteComObject(ComObjectType.TEMPWARNSCHWELLE, data.MotorTemperatureWarning);
            WriteComObject(ComObjectType.CURRENTGAIN, data.CurrentGain);
            WriteComObject(ComObjectType.CURRENTTIME, data.CurrentTime);
            WriteComObject(ComObjectType.SPEEDACTUALFILTER, data.SpeedFilter);
            //PhaseInverted            
            //Hiwin motors run CCW, ItemI Smart CW
            //thats why we need to invert the motor direction even if it is set to 1
            if (CurrentController.Series == "BL")
                WriteComObject(ComObjectType.MOTOR_PHASEORDER, data.Direction ? 0 : 1);
            else
                WriteComObject(ComObjectType.MOTOR_PHASEORDER, !data.Direction ? 0 : 1);
            // Read before any encoder write, so the return value compares against the old
            // selection.
            uint oldAngleEncoder = this.GetComObjectValue<uint>(ComObjectType.RESOLVER_SELECTION_ACTUALPOSITION);
            uint newAngleEncoder = 0;
            //Position and Commutation
            if (data.AngleEncoder == "X2A")
            {
                newAngleEncoder = 1;
                WriteComObject(ComObjectType.RESOLVER_ENABLING, 5);
                WriteComObject(ComObjectType.RESOLVER_SELECTION_ACTUALPOSITION, 1);
                WriteComObject(ComObjectType.RESOLVER_SELECTION_KOMMUTIER, 1);
                WriteComObject(ComObjectType.RESOLVER_NUMERATOR_X2A, 1);
                WriteComObject(ComObjectType.RESOLVER_DENOMINATOR_X2A, 1);
            }
            else if (data.AngleEncoder == "X2B")
            {
                newAngleEncoder = 2;
                WriteComObject(ComObjectType.RESOLVER_ENABLING, 6);
                WriteComObject(ComObjectType.RESOLVER_SELECTION_ACTUALPOSITION, 2);
                WriteComObject(ComObjectType.RESOLVER_SELECTION_KOMMUTIER, 2);
                WriteComObject(ComObjectType.RESOLVER_RESOLUTION, (int)AbsEncoderResolutions.HiperfaceResolution16);
                WriteComObject(ComObjectType.HALL_OFFSET, 0.0);
                WriteComObject(ComObjectType.HALL_PHASEORDER, !data.Direction ? 0 : 1);
                WriteComObject(ComObjectType.RESOLVER_SETUP, (int)AbsEncoderSetupMode.HiperfaceAbsolute_x2B);
                WriteComObject(ComObjectType.RESOLVER_NUMERATOR_X2B, 1);
                WriteComObject(ComObjectType.RESOLVER_DENOMINATOR_X2B, 1);

                // The read-modify-write changes only bit 8 and keeps the other bits.
                uint configWord225 = this.GetComObjectValue<uint>(ComObjectType.CONFIGWORD225);
                configWord225 &= ~0x0000100u;//unset bit 8 - Endat for x10
                WriteComObject(ComObjectType.CONFIGWORD225, configWord225);
            }
            else if (data.AngleEncoder == "X10")
            {
                newAngleEncoder = 3;
                WriteComObject(ComObjectType.RESOLVER_ENABLING, 6);
                WriteComObject(ComObjectType.RESOLVER_SELECTION_ACTUALPOSITION, 3);
                WriteComObject(ComObjectType.RESOLVER_SELECTION_KOMMUTIER, (int)CommutationMode.EndatIncremental_x10);
                WriteComObject(ComObjectType.RESOLVER_NUMERATOR_X10, 1);
                WriteComObject(ComObjectType.RESOLVER_DENOMINATOR_X10, 1);
            }
            else
            {
                // Any other AngleEncoder string, including null, gets the X2A selection without
                // the ratio writes.
                newAngleEncoder = 1;
                WriteComObject(ComObjectType.RESOLVER_ENABLING, 5);
                WriteComObject(ComObjectType.RESOLVER_SELECTION_ACTUALPOSITION, 1);
                WriteComObject(ComObjectType.RESOLVER_SELECTION_KOMMUTIER, 1);
            }

            TorqueConstant = data.TorqueConstant;

            //Calculate any change if required and set speed limits and torque
            uint configWord7 = this.GetComObjectValue<uint>(ComObjectType.IOHCONTROLBITS);

            //Clear bits 4, 6 & 7
            configWord7 &= ~(0x0000010u | 0x0000040u | 0x00000080u);

            // Bits 4, 6 and 7 are rebuilt from the data and the other bits are kept. For example,
            // DigitalTemperatureType false with only AnalogTemperature true sets 0x50.
            if (data.DigitalTemperatureType == false)
                configWord7 |= 0x0000010;

            //Analog Temperature sensor
            if (data.AnalogTemperature == true)
                configWord7 |= 0x0000040;

            //Digital Temperature sensor
            if (data.DigitalTemperature == true)
                configWord7 |= 0x0000080;

            WriteComObject(ComObjectType.IOHCONTROLBITS, configWord7);

            UpdateCurrentMotorObject();

            // Subscribers receive a clone rather than CurrentMotor itself.
            MotorChanged?.Invoke(this, CurrentMotor.Clone());
            return newAngleEncoder != oldAngleEncoder;
        }

        #endregion Methods
    }
}

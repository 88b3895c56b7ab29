/*
 * Applies saved project files to a connected controller, finds controllers over UDP, serial ports
 * and USB, and reads and writes per-position motion data through a shared cache. Detection probes
 * each candidate through the shared Connection, reads identity ComObjects in GetConnectionInfo and
 * disconnects again, collecting results keyed by transport prefix and serial number. UDP discovery
 * sends a request to every host of each given subnet, while PortChecker_OnDataReceived gathers
 * reply senders into RespondingUDPEndpoints until UDPServerRunning is cleared. Position accesses
 * write POSITIONPOINTER first and then read or write that position's values under
 * PointerAccessLocker, with PositionData as the cache. Value writes pass through preprocessing,
 * bounds checks and postprocessing before they are sent to the controller or handled locally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Item.Ralvitia.ObjectService.Data;
using Item.Ralvitia.ObjectService.DHCP;
using Item.Ralvitia.ObjectService.IMD;
using Item.Logger;

namespace Item.Ralvitia.ObjectService
{
    public sealed partial class ObjectService : IObjectService
    {
        /// <summary>
        /// Loads a project file into the connected controller. The flags choose which parts are
        /// applied: factory reset plus component setup, scalar and array ComObjects, and positions.
        /// Updating is paused for the whole load and resumed afterwards, even when a step throws;
        /// the caller is then told that the file was only partly applied.
        /// </summary>
        private LogErrorCodes ProcessIMDv2Data(IMDFile_V2 Data, bool ProductInfo = true, bool ControllerSettings = true, bool Positions = true)
        {
            // Stays OK unless a step throws; per-item parse failures below are only logged and do
            // not change it.
            LogErrorCodes RetCode = LogErrorCodes.OK;
            PauseUpdating();

            try
            {
                // The factory reset comes before every other write, so the component setup,
                // ComObjects and positions below are written on top of the reset state rather than
                // being replaced by it.
                if (ProductInfo) SendDeviceCommandToController(RalvitiaCmd.DeviceSetFactoryValuesAndReset);

                // Blank or whitespace-only names fall back to the default project name; a blank
                // comment becomes the empty string.
                if (!string.IsNullOrWhiteSpace(Data.Project.name))
                    ProjectName = Data.Project.name;
                else
                    ProjectName = "MotionSoft Project";

                if (!string.IsNullOrWhiteSpace(Data.Project.comment))
                    ProjectComment = Data.Project.comment;
                else
                    ProjectComment = "";

                // The five product numbers are passed together, in gearbox, linear unit, motor,
                // temperature sensor, limit switch order.
                if (ProductInfo)
                    SetBasicComponentSetup(Data.Shared.ApplicationParameters.ProductNumber_Gearbox, Data.Shared.ApplicationParameters.ProductNumber_LinearUnit, Data.Shared.ApplicationParameters.ProductNumber_Motor, Data.Shared.ApplicationParameters.ProductNumber_TempSensor, Data.Shared.ApplicationParameters.ProductNumber_LimitSwitch);

                if (ControllerSettings)
                {
                    ComObject comObject = null;
                    // Scalar pass: an entry is skipped when its ID has no object, when the object
                    // is flagged as an array, when it is flagged as not saved, or when its Index
                    // is 0.
                    foreach (var item in Data.iMS.ComObjects)
                    {
                        comObject = Get((ComObjectType)item.ID);
                        if (comObject == null) continue;
                        if (comObject.HasFlag(ComStatusFlags.ISARRAY)) continue;//Array objects are handled below
                        if (comObject.HasFlag(ComStatusFlags.NOTSAVEDTOIMS)) continue;
                        if (comObject.Index == 0) continue;
                        // The range test relies on the numeric order of the enum: every ID from
                        // ILMUNAME1 to ILMUNAME3 inclusive is kept out of the normal write, and
                        // only ILMUNAME1's value is passed to WriteRALVITIAIdentification; the
                        // other two are dropped.
                        if (item.ID >= (int)(ComObjectType.ILMUNAME1) && item.ID <= (int)(ComObjectType.ILMUNAME3))
                        {
                            if (item.ID == (int)(ComObjectType.ILMUNAME1)) WriteRALVITIAIdentification(item.Value);
                            continue;
                        }
                        try
                        {
                            ComObject dataObject = Get((ComObjectType)item.ID);
                            // The file stores values as text, so each is parsed into the object's
                            // output type; doubles use the invariant culture, so 1.5 is read with
                            // a dot as decimal separator whatever the machine locale, while int
                            // and uint use the current culture. Other types are passed on as the
                            // string.
                            if (dataObject.OutVariableType == typeof(int)) WriteComObject((ComObjectType)item.ID, int.Parse(item.Value));
                            else if (dataObject.OutVariableType == typeof(uint)) WriteComObject((ComObjectType)item.ID, uint.Parse(item.Value));
                            else if (dataObject.OutVariableType == typeof(double)) WriteComObject((ComObjectType)item.ID, double.Parse(item.Value, CultureInfo.InvariantCulture));
                            else WriteComObject((ComObjectType)item.ID, item.Value);
                        }catch (Exception ex)
                        {
                            // A bad value costs only this entry: it is logged as a warning with
                            // IMD_IMS_Read_BadFormat and the loop goes on with the next one.
                            LogEvent("Exception while reading file on ComObject: " + item.Name + " with value: " + item.Value, (int)LogErrorCodes.IMD_IMS_Read_BadFormat, true, LogType.Warn, ex);
                        }
                    }
                    // Array pass: each entry carries the index object, the element index and the
                    // value object. There is no pre-filter here, so an ID for which Get yields
                    // null throws inside the try and is logged like a bad value.
                    foreach (var item in Data.iMS.ComObjectArrays)
                    {
                        try
                        {
                            ComObject dataObject = Get((ComObjectType)item.ID);
                            // Same parsing rules as the scalar pass; the four-argument overload
                            // receives IndexID, Index and ID along with the parsed value.
                            if (dataObject.OutVariableType == typeof(int)) WriteComObject((ComObjectType)item.IndexID, item.Index, (ComObjectType)item.ID, int.Parse(item.Value));
                            else if (dataObject.OutVariableType == typeof(uint)) WriteComObject((ComObjectType)item.IndexID, item.Index, (ComObjectType)item.ID, uint.Parse(item.Value));
                            else if (dataObject.OutVariableType == typeof(double)) WriteComObject((ComObjectType)item.IndexID, item.Index, (ComObjectType)item.ID, double.Parse(item.Value, CultureInfo.InvariantCulture));
                            else WriteComObject((ComObjectType)item.IndexID, item.Index, (ComObjectType)item.ID, item.Value);
                        }
                        catch (Exception ex)
                        {
                            LogEvent("Exception while reading file on ComObject: " + item.Name + " with value: " + item.Value, (int)LogErrorCodes.IMD_IMS_Read_BadFormat, true, LogType.Warn, ex);
                            continue;
                        }
                    }
                }

                if (Positions)
                {
                    // Held for the whole loop, so position accesses that take the same lock wait
                    // until every position from the file is cached and written.
                    lock(PointerAccessLocker)
                        foreach (var item in Data.Shared.Positions)
                        {
                            // The indexer overwrites any existing cache entry; if the file lists
                            // an index twice, the later entry wins in the cache and is written
                            // last.
                            PositionData[item.Index] = item;
                            WritePositionData(item.Index, item, false);
                        }
                }

                // Object checks run only when product info or controller settings were written; a
                // positions-only load skips them.
                if (ProductInfo || ControllerSettings) CheckObjects();

                ClearWarningsAndErrors();

                // Saving comes after all writes and the warning clearing; the final reset follows
                // it, and only when product info was applied.
                SendDeviceCommandToController(RalvitiaCmd.SaveData);

                if (ProductInfo) SendDeviceCommandToController(RalvitiaCmd.DeviceReset);
            }catch (Exception ex)
            {
                // A step that throws leaves the file only partly applied, which the caller is told.
                RetCode = LogErrorCodes.NoWrite_UnknownError;
            }

            // Runs exactly once per call, so each PauseUpdating here is matched by one resume.
            ResumeUpdating();
            return RetCode;
        }

        private void DHCPServer_OnOffer(DHCPMessageStruct RcvdDHCPMessage, string MacID) { }
        private void DHCPServer_OnRequest(DHCPMessageStruct RcvdDHCPMessage, string MacID) { }
        private void DHCPServer_OnDiscover(DHCPMessageStruct RcvdDHCPMessage, string MacID) { }

        private void DHCPServer_OnLogMessage(object sender, LogMessageEventArgs e)
        {
            // Forwards the DHCP server's log messages to this service's LogMessage subscribers
            // with this service as sender; with no subscribers nothing happens.
            LogMessage?.Invoke(this, e);
        }

        /// <summary>
        /// Finds controllers that answer a UDP probe on the given subnets and adds each one that
        /// accepts a connection to ret under the key UDP plus its serial number; a later device
        /// with the same serial replaces an earlier one. Any failure outside the per-host handlers,
        /// such as local port 60666 already being bound, ends the method with ret holding what was
        /// added so far.
        /// </summary>
        private void DetectRALVITIADevices_UDP(List<string> IP, List<int> Port, Dictionary<string, ConnectionInfo> ret)
        {
            try
            {
                // Cleared first so responders from an earlier scan are not probed again.
                RespondingUDPEndpoints.Clear();
                PortChecker = new UdpClient(60666);
                // The flag must be true before the listener task starts, or its loop would exit at
                // once.
                UDPServerRunning = true;
                Task t = PortChecker_OnDataReceived();
                byte[] Message = Encoding.ASCII.GetBytes("BOOT?");
                foreach (var item in IP)
                {
                    // Only the text up to and including the last dot is kept, and host numbers 1
                    // through 254 are appended, so each listed address stands for its whole
                    // last-octet range; with two ports that is 508 sends per listed address.
                    // Strings whose last dot is before index 5 are skipped.
                    int lastDot = item.LastIndexOf('.');
                    if (lastDot < 5) continue;

                    string netw = item.Substring(0, lastDot + 1);
                    for (int i = 1; i < 255; i++)
                    {
                        try
                        {
                            foreach (var port in Port)
                            {
                                try
                                {
                                    string target = netw + i.ToString();
                                    // A send failure for one host and port is ignored so the sweep
                                    // continues with the rest.
                                    PortChecker.Send(Message, Message.Length, target, port);
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                // Replies arriving within this one-second window are collected; later ones are
                // missed.
                Thread.Sleep(1000);
                UDPServerRunning = false;
                // Clearing the flag alone does not end a pending ReceiveAsync; closing the client
                // makes it fail, the listener's catch takes the exception, and the loop then sees
                // the flag cleared and exits. The wait for that is capped at 100 ms.
                PortChecker.Close();
                t.Wait(100);

                // Each responder is connected, identified and disconnected in turn; the finally
                // disconnects also after a successful read, so the next probe starts from a closed
                // connection.
                foreach (var item in RespondingUDPEndpoints)
                {
                    try
                    {
                        Connection.SetUDPIPAddress(item.IP, item.Port);
                        if (Connection.Connect(ComDeviceType.UDP) == ComDeviceType.UDP)
                        {
                            var inf = new ConnectionInfo() { URL = item.ToString() };
                            GetConnectionInfo(ref inf);
                            ret["UDP" + inf.Serial] = inf;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                    finally
                    {
                        Connection.Disconnect();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries every serial port whose name starts with COM as an RS232 connection and stores
        /// responders under SER plus serial; names without that prefix are skipped and a port that
        /// throws is passed over.
        /// </summary>
        private void DetectRALVITIADevices_Serial(Dictionary<string, ConnectionInfo> ret)
        {
            var ports = SerialPort.GetPortNames();
            foreach (var item in ports)
            {
                if (!item.StartsWith("COM")) continue;
                try
                {
                    Connection.SetComPort(item);
                    if (Connection.Connect(ComDeviceType.RS232) == ComDeviceType.RS232)
                    {
                        var inf = new ConnectionInfo() { URL = "serial://" + item };
                        GetConnectionInfo(ref inf);
                        ret["SER" + inf.Serial] = inf;
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    // Runs after both failure and success, so the Connection is closed before the
                    // next port is tried and when the method returns.
                    Connection.Disconnect();
                }
            }
        }

        private void DetectRALVITIADevices_USB(Dictionary<string, ConnectionInfo> ret)
        {
            // A null USBConnection yields a count of 0, so no index is tried.
            var count = Connection.USBConnection?.EnumerateAllConnectableDevices() ?? 0;
            for (int i = 0; i < count; i++)
            {
                try
                {
                    Connection.SetUSBIndex(i);
                    // The first index that does not connect ends the scan, even if later indexes
                    // would connect; the finally still disconnects it.
                    if (Connection.Connect(ComDeviceType.USB) != ComDeviceType.USB) break;
                    var inf = new ConnectionInfo() { URL = "usb://" + i.ToString() };
                    GetConnectionInfo(ref inf);
                    ret["USB" + inf.Serial] = inf;
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    Connection.Disconnect();
                }
            }
        }

        /// <summary>
        /// Same probe sequence as DetectRALVITIADevices_UDP, but returns the first responder whose
        /// serial text matches instead of collecting all of them.
        /// </summary>
        private ConnectionInfo FindRALVITIADevice_UDP(List<string> IP, List<int> Port, uint Serial)
        {
            try
            {
                RespondingUDPEndpoints.Clear();
                PortChecker = new UdpClient(60666);
                UDPServerRunning = true;
                Task t = PortChecker_OnDataReceived();
                byte[] Message = Encoding.ASCII.GetBytes("BOOT?");
                foreach (var item in IP)
                {
                    int lastDot = item.LastIndexOf('.');
                    if (lastDot < 5) continue;

                    string netw = item.Substring(0, lastDot + 1);
                    for (int i = 1; i < 255; i++)
                    {
                        try
                        {
                            foreach (var port in Port)
                            {
                                try
                                {
                                    string target = netw + i.ToString();
                                    PortChecker.Send(Message, Message.Length, target, port);
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                Thread.Sleep(1000);
                UDPServerRunning = false;
                PortChecker.Close();
                t.Wait(100);

                foreach (var item in RespondingUDPEndpoints)
                {
                    try
                    {
                        Connection.SetUDPIPAddress(item.IP, item.Port);
                        if (Connection.Connect(ComDeviceType.UDP) == ComDeviceType.UDP)
                        {
                            var inf = new ConnectionInfo() { URL = item.ToString() };
                            GetConnectionInfo(ref inf);
                            // Serial is compared as decimal text, so the uint 42 matches only the
                            // string 42. Both continue and return leave through the finally, so
                            // the connection is closed even for the device that is returned.
                            if (inf.Serial != Serial.ToString()) continue;
                            return inf;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                    finally
                    {
                        Connection.Disconnect();
                    }
                }
            }
            catch
            {
            }
            // Reached when no responder matched or the setup threw.
            return null;
        }

        /// <summary>
        /// Returns the first COM port whose controller reports the requested serial, or null when
        /// none does.
        /// </summary>
        private ConnectionInfo FindRALVITIADevice_Serial(uint Serial)
        {
            var ports = SerialPort.GetPortNames();
            foreach (var item in ports)
            {
                if (!item.StartsWith("COM")) continue;
                try
                {
                    Connection.SetComPort(item);
                    if (Connection.Connect(ComDeviceType.RS232) == ComDeviceType.RS232)
                    {
                        var inf = new ConnectionInfo() { URL = "serial://" + item };
                        GetConnectionInfo(ref inf);
                        if (inf.Serial != Serial.ToString()) continue;
                        return inf;
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    Connection.Disconnect();
                }
            }
            return null;
        }

        /// <summary>
        /// USB indexes are probed blindly from 0 up to 49 without asking for a device count; the
        /// first index that does not connect ends the search.
        /// </summary>
        private ConnectionInfo FindRALVITIADevice_USB(uint Serial)
        {
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    Connection.SetUSBIndex(i);
                    if (Connection.Connect(ComDeviceType.USB) != ComDeviceType.USB) break;
                    var inf = new ConnectionInfo() { URL = "usb://" + i.ToString() };
                    GetConnectionInfo(ref inf);
                    if (inf.Serial != Serial.ToString()) continue;
                    return inf;
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    Connection.Disconnect();
                }
            }
            return null;
        }

        /// <summary>
        /// ComStatus is set to CONNECTED for the read and to OFFLINE afterwards, regardless of its
        /// earlier value.
        /// </summary>
        private int GetConnectionSerial()
        {
            ComStatus = ComStatus.CONNECTED;
            ClearFlag(ComObjectType.SERIALNUMBER, ComStatusFlags.VALID);
            SetFlag(ComObjectType.SERIALNUMBER, ComStatusFlags.MINMAXVALID);
            uint iSerial = GetComObjectValue<uint>(ComObjectType.SERIALNUMBER);
            ComStatus = ComStatus.OFFLINE;
            // The uint is cast without a check, so a serial above int.MaxValue comes back
            // negative: 3000000000 becomes -1294967296.
            return (int)iSerial;
        }

        /// <summary>
        /// Fills ret for the device on the currently open connection. Before reading, the VALID
        /// flag is cleared and MINMAXVALID set on twelve identity and component objects, the same
        /// pattern GetConnectionSerial uses for one; ComStatus is CONNECTED during the reads and
        /// OFFLINE at the end.
        /// </summary>
        private void GetConnectionInfo(ref ConnectionInfo ret)
        {
            ComStatus = ComStatus.CONNECTED;
            ClearFlag(ComObjectType.ILMUNAME1, ComStatusFlags.VALID);
            ClearFlag(ComObjectType.ILMUNAME2, ComStatusFlags.VALID);
            ClearFlag(ComObjectType.ILMUNAME3, ComStatusFlags.VALID);
            ClearFlag(ComObjectType.SERIALNUMBER, ComStatusFlags.VALID);
            ClearFlag(ComObjectType.AXISTYPE, ComStatusFlags.VALID);
            ClearFlag(ComObjectType.FSMTYP, ComStatusFlags.VALID);
            ClearFlag(ComObjectType.TYPTECHMODUL1, ComStatusFlags.VALID);
            ClearFlag(ComObjectType.TYPTECHMODUL2, ComStatusFlags.VALID);
            ClearFlag(ComObjectType.PRODNOGEARBOX, ComStatusFlags.VALID);
            ClearFlag(ComObjectType.PRODNOLIMITSWITCH, ComStatusFlags.VALID);
            ClearFlag(ComObjectType.PRODNOLINEARUNIT, ComStatusFlags.VALID);
            ClearFlag(ComObjectType.PRODNOMOTOR, ComStatusFlags.VALID);

            SetFlag(ComObjectType.ILMUNAME1, ComStatusFlags.MINMAXVALID);
            SetFlag(ComObjectType.ILMUNAME2, ComStatusFlags.MINMAXVALID);
            SetFlag(ComObjectType.ILMUNAME3, ComStatusFlags.MINMAXVALID);
            SetFlag(ComObjectType.SERIALNUMBER, ComStatusFlags.MINMAXVALID);
            SetFlag(ComObjectType.AXISTYPE, ComStatusFlags.MINMAXVALID);
            SetFlag(ComObjectType.FSMTYP, ComStatusFlags.MINMAXVALID);
            SetFlag(ComObjectType.TYPTECHMODUL1, ComStatusFlags.MINMAXVALID);
            SetFlag(ComObjectType.TYPTECHMODUL2, ComStatusFlags.MINMAXVALID);
            SetFlag(ComObjectType.PRODNOGEARBOX, ComStatusFlags.MINMAXVALID);
            SetFlag(ComObjectType.PRODNOLIMITSWITCH, ComStatusFlags.MINMAXVALID);
            SetFlag(ComObjectType.PRODNOLINEARUNIT, ComStatusFlags.MINMAXVALID);
            SetFlag(ComObjectType.PRODNOMOTOR, ComStatusFlags.MINMAXVALID);

            // Identification is read before the numeric objects; ret.Name below takes the Name
            // property rather than a value read directly in this method.
            ReadRALVITIAIdentification();
            uint iSerial = GetComObjectValue<uint>(ComObjectType.SERIALNUMBER);
            int iAxisType = GetComObjectValue<int>(ComObjectType.AXISTYPE);
            int iFsmType = GetComObjectValue<int>(ComObjectType.FSMTYP);
            uint iTechModType1 = GetComObjectValue<uint>(ComObjectType.TYPTECHMODUL1);
            uint iTechModType2 = GetComObjectValue<uint>(ComObjectType.TYPTECHMODUL2);

            // Each product number is looked up in the component data; a lookup that returns null
            // later produces an empty name in ret.
            int iProductNoGearbox = GetComObjectValue<int>(ComObjectType.PRODNOGEARBOX);
            GearboxUnitData gearboxData = GetGearboxUnitData(iProductNoGearbox);

            int iProductNoLSwitch = GetComObjectValue<int>(ComObjectType.PRODNOLIMITSWITCH);
            LimitSwitchData lswitchData = GetLimitSwitchData(iProductNoLSwitch);

            int iProductNoLUnit = GetComObjectValue<int>(ComObjectType.PRODNOLINEARUNIT);
            LinearUnitData lunitData = GetLinearUnitData(iProductNoLUnit);

            int iProductNoMotor = GetComObjectValue<int>(ComObjectType.PRODNOMOTOR);
            MotorData motorData = GetMotorData(iProductNoMotor);

            // The controller entry is matched by ArsType against ControllerType. A match in
            // itemProducts.ControllerList is updated in place with version and hardware, so the
            // shared list entry changes; with no match a placeholder named Unknown is built with
            // the same fields.
            CurrentController = itemProducts.ControllerList.Find(x => x.ArsType == ControllerType);
            if(CurrentController != null)
            {
                CurrentController.SoftwareVersion = ControllerSoftwareVersion;
                CurrentController.HWConfig = ControllerHardware;
            }
            else
            {
                CurrentController = new ControllerData();
                CurrentController.SoftwareVersion = ControllerSoftwareVersion;
                CurrentController.Name = "Unknown";
                CurrentController.ArsType = ControllerType;
                CurrentController.HWConfig = ControllerHardware;
            }

            // Enum names come from the raw numbers; a number with no defined member prints as the
            // number itself.
            ret.FSMType = ((FsmType)iFsmType).ToString();
            // Both technology module names are joined by one space.
            ret.TechModuleType = ((TechModuleType)iTechModType1).ToString() + " " + ((TechModuleType)iTechModType2).ToString();
            ret.Name = Name;
            ret.Model = CurrentController.ArsType;
            ret.ControllerName = CurrentController.ShortName;
            ret.Series = CurrentController.Series;
            ret.Serial = iSerial.ToString();
            ret.AxisType = (AxisType)iAxisType;
            // UTC time as two-digit day, two-digit month and four-digit year separated by dots,
            // then 24-hour time.
            ret.LastConnection = DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss");
            ret.MotorName = motorData != null ? motorData.Name : "";
            ret.LinearUnitName = lunitData != null ? lunitData.Name : "";
            ret.LimitSwitchName = lswitchData != null ? lswitchData.Name : "";
            ret.GearboxName = gearboxData != null ? gearboxData.Name : "";

            LogEvent("Detected: " + ret.URL + " -> " + ret.Name + "  |  " + ret.Model + "  |  " + ret.Serial);

            ComStatus = ComStatus.OFFLINE;
        }

        /// <summary>
        /// Collects the sender address and port of each datagram received while UDPServerRunning is
        /// set; the payload is not examined. A host that answers twice is listed twice and is
        /// probed twice.
        /// </summary>
        private async Task PortChecker_OnDataReceived()
        {
            while (UDPServerRunning)
            {
                try
                {
                    var recv = await PortChecker.ReceiveAsync();
                    RespondingUDPEndpoints.Add(new ConnectionURL()
                    {
                        IP = recv.RemoteEndPoint.Address.ToString(),
                        Port = recv.RemoteEndPoint.Port,
                        ConnectMethod = ComDeviceType.UDP
                    });
                }catch(Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Reads every position from 0 to MAXPOSITIONS - 1 first, then returns the cached entries
        /// sorted by Index as a new list whose elements are the cache instances.
        /// </summary>
        internal List<PositionInfo> GetPositionDataListInternal()
        {
            for (int i = 0; i < MAXPOSITIONS; i++)
                this.ReadPosition(i);
            return this.PositionData.Values.OrderBy(x => x.Index).ToList();
        }

        /// <summary>
        /// Prepares and returns the Data of the given PositionIndex.
        /// </summary>
        /// <param name="PositionIndex"></param>
        /// <returns></returns>
        internal PositionInfo GetCachedPosition(int PositionIndex)
        {
            // Creates the entry on first use, or when it is null, with the current
            // TotalFeedConstant, and returns the cached instance itself, so changes callers make
            // go into the cache. Monitor locks are reentrant, so callers already holding
            // PointerAccessLocker can call this.
            lock (this.PointerAccessLocker)
            {
                if (!this.PositionData.ContainsKey(PositionIndex) || this.PositionData[PositionIndex] == null)
                    this.PositionData[PositionIndex] = new PositionInfo(this.TotalFeedConstant) { Index = PositionIndex };
                return this.PositionData[PositionIndex];
            }
        }

        internal Tuple<uint,uint> GetPositionSuccessorsFromController(int PositionIndex)
        {
            lock (this.PointerAccessLocker)
            {
                var posInfo = this.GetCachedPosition(PositionIndex);
                // Every controller access to a position writes POSITIONPOINTER first and only then
                // reads or writes the position objects, all inside the same lock; a failed pointer
                // write returns null here.
                if (this.WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex) != LogErrorCodes.OK) return null;
                // Successor is refreshed from the controller, and the returned pair is then taken
                // from the cache entry's Successor1 and Successor2.
                posInfo.Successor = ReadComObjectFromController_Internal(ComObjectType.POSITIONSUCCESSOR).GetValue<uint>(-1);
                posInfo.LastReadSuccessor = DateTime.UtcNow;
                return new Tuple<uint, uint>(posInfo.Successor1, posInfo.Successor2);
            }
        }

        internal bool GetIsPositionValidFromController(int PositionIndex)
        {
            lock (this.PointerAccessLocker)
            {
                var posInfo = this.GetCachedPosition(PositionIndex);
                if (this.WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex) != LogErrorCodes.OK) return false;
                posInfo.Endpos = ReadComObjectFromController_Internal(ComObjectType.POSITIONENDH).GetValue<double>(-1);
                posInfo.LastReadEndpos = DateTime.UtcNow;
                // An end position of exactly 0 counts as invalid, as does a pointer write that
                // fails.
                if (posInfo.Endpos == 0d)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// Queries and returns all ComObjects that correspond to the specified position index.
        /// </summary>
        /// <param name="PositionIndex"></param>
        /// <returns></returns>
        internal PositionInfo GetPositionFromController(int PositionIndex)
        {
            lock (this.PointerAccessLocker)
            {
                var posInfo = this.GetCachedPosition(PositionIndex);
                if (this.WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex) != LogErrorCodes.OK) return null;
                posInfo.Endpos = GetComObjectValue<double>(ComObjectType.POSITIONENDH);
                // An invalid position replaces the cache entry with a fresh default one and skips
                // reading the remaining fields.
                if(posInfo.IsInvalid)
                {
                    this.PositionData[PositionIndex] = new PositionInfo(this.TotalFeedConstant) { Index = PositionIndex };
                    posInfo = this.PositionData[PositionIndex];

                    // rand.Next(n) gives 0 to n - 1, so LastReadCompletely is pushed that many
                    // minutes into the future: with CacheValidIntervalInMins 10 a valid entry gets
                    // 0 to 4 extra minutes and an invalid one 0 to 9. The IsInvalid test here is
                    // on the freshly created entry.
                    posInfo.LastReadCompletely = DateTime.UtcNow + TimeSpan.FromMinutes(this.rand.Next((int)(0.5 * this.CacheValidIntervalInMins * (posInfo.IsInvalid ? 2d : 1d))));
                    posInfo.LastReadSuccessor = DateTime.UtcNow;
                    posInfo.LastReadEndpos = DateTime.UtcNow;
                    return posInfo.Clone();
                }
                posInfo.Controlword = (PositionControlword)GetComObjectValue<uint>(ComObjectType.POSITIONCONTROLWORD);
                posInfo.CurrentGain = GetComObjectValue<double>(ComObjectType.POSITIONCURRENTGAIN);
                posInfo.Successor = GetComObjectValue<uint>(ComObjectType.POSITIONSUCCESSOR);
                posInfo.Speed = GetComObjectValue<double>(ComObjectType.POSITIONSPEED);
                posInfo.Endspeed = GetComObjectValue<double>(ComObjectType.POSITIONENDSPEED);
                posInfo.Accel = GetComObjectValue<double>(ComObjectType.POSITIONACCEL);
                posInfo.Decel = GetComObjectValue<double>(ComObjectType.POSITIONDECEL);
                posInfo.TriggerRemainingDistance = GetComObjectValue<double>(ComObjectType.POSITIONRESTWEGTRIGGER);
                posInfo.TriggerRemainingTime = GetComObjectValue<double>(ComObjectType.POSITIONRESTZEITTRIGGER);
                posInfo.StartDelay = GetComObjectValue<double>(ComObjectType.POSITIONANFAHRVERZOEGERUNG);
                posInfo.JerkFree = GetComObjectValue<double>(ComObjectType.POSITIONRUCKFREI);
                posInfo.Controlword2 = (PositionControlword2)GetComObjectValue<uint>(ComObjectType.POSITIONCONTROLWORD2);
                posInfo.TorqueThreshold = GetComObjectValue<double>(ComObjectType.POSITIONDREHMOMENTSCHWELLE);
                posInfo.ToleranceTime = GetComObjectValue<double>(ComObjectType.POSITIONTOLERANZZEIT);
                // Same randomised offset as above; since LastReadCompletely lies ahead of now, the
                // cache check in ReadPositionTotalFeedConstantDependables holds for the interval
                // plus the offset, so entries read together do not all expire at once.
                posInfo.LastReadCompletely = DateTime.UtcNow + TimeSpan.FromMinutes(this.rand.Next((int)(0.5 * this.CacheValidIntervalInMins * (posInfo.IsInvalid ? 2d : 1d))));
                posInfo.LastReadSuccessor = DateTime.UtcNow;
                posInfo.LastReadEndpos = DateTime.UtcNow;
                // Returns posInfo.Clone() rather than the cached instance that GetCachedPosition
                // hands out.
                return posInfo.Clone();
            }
        }

        /// <summary>
        /// Queries the position properties that depend on the TotalFeedConstant using the cache. If the cache timeout expired, the controller is queried.
        /// </summary>
        /// <param name="PositionIndex"></param>
        /// <returns></returns>
        internal PositionInfo ReadPositionTotalFeedConstantDependables(int PositionIndex)
        {
            var posInfo = this.GetCachedPosition(PositionIndex);
            // Fresh while fewer than CacheValidIntervalInMins minutes have passed since
            // LastReadCompletely; with interval 10 and an offset of 3 minutes the entry stays
            // fresh until 13 minutes after the read. The controller path does not update
            // LastReadCompletely, so once stale every later call goes to the controller until a
            // full read.
            if ((DateTime.UtcNow - posInfo.LastReadCompletely).TotalMinutes < this.CacheValidIntervalInMins)
                return posInfo;
            else
                return this.GetPositionTotalFeedConstantDependablesFromController(PositionIndex);
        }

        /// <summary>
        /// Queries the position properties that depend on the TotalFeedConstant directly from the controller.
        /// </summary>
        /// <param name="PositionIndex"></param>
        /// <returns></returns>
        internal PositionInfo GetPositionTotalFeedConstantDependablesFromController(int PositionIndex)
        {
            lock (this.PointerAccessLocker)
            {
                var posInfo = this.GetCachedPosition(PositionIndex);
                // If the pointer cannot be set, the cached entry is returned unchanged.
                if (this.WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex) != LogErrorCodes.OK) return posInfo;
                posInfo.Endpos = GetComObjectValue<double>(ComObjectType.POSITIONENDH);
                posInfo.Speed = GetComObjectValue<double>(ComObjectType.POSITIONSPEED);
                posInfo.Endspeed = GetComObjectValue<double>(ComObjectType.POSITIONENDSPEED);
                posInfo.Accel = GetComObjectValue<double>(ComObjectType.POSITIONACCEL);
                posInfo.Decel = GetComObjectValue<double>(ComObjectType.POSITIONDECEL);
                return posInfo;
            }
        }

        /// <summary>
        /// Updates the Endpos, Speed, Endspeed, Accel and Decel Parameters with the already loaded position info.
        /// </summary>
        /// <param name="PositionIndex"></param>
        internal LogErrorCodes WritePositionTotalFeedConstantDependables(int PositionIndex)
        {
            lock (this.PointerAccessLocker)
            {
                if (!this.PositionDataBackup.ContainsKey(PositionIndex)) return LogErrorCodes.OK; //Since default has endpos = 0mm and is valid.
                // The five values are copied from PositionDataBackup into the cache entry before
                // they are sent, so the cache holds them even if the controller write then fails.
                var dataTarget = this.GetCachedPosition(PositionIndex);
                var dataSource = this.PositionDataBackup[PositionIndex];
                dataTarget.Endpos = dataSource.Endpos;
                dataTarget.Speed = dataSource.Speed;
                dataTarget.Endspeed = dataSource.Endspeed;
                dataTarget.Accel = dataSource.Accel;
                dataTarget.Decel = dataSource.Decel;
                return this.WritePositionTotalFeedConstantDependablesToController(PositionIndex, dataTarget);
            }
        }

        /// <summary>
        /// Updates the Endpos, Speed, Endspeed, Accel and Decel Parameters directly on the device.
        /// </summary>
        /// <param name="PositionIndex"></param>
        /// <param name="data"></param>
        internal LogErrorCodes WritePositionTotalFeedConstantDependablesToController(int PositionIndex, PositionInfo data)
        {
            lock (this.PointerAccessLocker)
            {
                LogErrorCodes ret = LogErrorCodes.OK;
                // A failed pointer write gives NoWrite_ErrorReturned; the codes from the five
                // value writes below are not folded into the returned code.
                if (this.WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex) != LogErrorCodes.OK) return LogErrorCodes.NoWrite_ErrorReturned;
                this.WriteComObject(ComObjectType.POSITIONENDH, data.Endpos);
                this.WriteComObject(ComObjectType.POSITIONSPEED, data.Speed);
                this.WriteComObject(ComObjectType.POSITIONENDSPEED, data.Endspeed);
                this.WriteComObject(ComObjectType.POSITIONACCEL, data.Accel);
                this.WriteComObject(ComObjectType.POSITIONDECEL, data.Decel);
                return ret;
            }
        }



        // COMOBJECT BLOCK

        private LogErrorCodes WriteComObject(ComObjectType ObjectType)
        {
            // Sends the object's current value unchanged; an unknown type gives
            // NoWrite_ObjectNotFound without contacting the controller.
            if (this.ComObjects.ContainsKey(ObjectType))
                return this.WriteComObject(this.ComObjects[ObjectType]);
            else
                return LogErrorCodes.NoWrite_ObjectNotFound;
        }

        /// <summary>
        /// Writes a value to a comObject.
        /// </summary>
        /// <param name="Object">Object which is to be set.</param>
        /// <param name="Value">Value which is to be set.</param>
        /// <returns>errorcode</returns>
        private LogErrorCodes WriteComObject(ComObject Object, object Value)
        {
            //Acquire readlock. Wait until exited.
            lock (Object.DataLocker)
            {
                //Encapsuled preprocessing: correct value in most cases.
                this.BeforeSettingComObjectValue(Object, ref Value);

                //Check value boundaries and set it to object.
                //Note: This only sets the main value of the object.
                Value = Object.CheckBounds(Value);
                // Position objects with POSL or POSH units take numeric values through SetValue64,
                // with int, uint and double each passed by their own cast; strings and any other
                // type go through SetValue like every other unit. A setter returning false ends
                // the method with NoWrite_UnknownError before postprocessing runs.
                if (Object.OutUnitType == ComUnitType.POSL || Object.OutUnitType == ComUnitType.POSH)
                {
                    if (Value.GetType() != typeof(string))
                    {
                        if (Value.GetType() == typeof(int))
                        {
                            if (!Object.SetValue64((int)Value)) return LogErrorCodes.NoWrite_UnknownError;
                        }
                        else if (Value.GetType() == typeof(uint))
                        {
                            if (!Object.SetValue64((uint)Value)) return LogErrorCodes.NoWrite_UnknownError;
                        }
                        else if (Value.GetType() == typeof(double))
                        {
                            if (!Object.SetValue64((double)Value)) return LogErrorCodes.NoWrite_UnknownError;
                        }
                        else
                        {
                            if (!Object.SetValue(Value)) return LogErrorCodes.NoWrite_UnknownError;
                        }
                    }
                    else
                    {
                        if (!Object.SetValue(Value)) return LogErrorCodes.NoWrite_UnknownError;
                    }
                }
                else
                {
                    if (!Object.SetValue(Value)) return LogErrorCodes.NoWrite_UnknownError;
                }

                //Encapsuled postprocessing.
                this.AfterSettingComObjectValue(Object);

                //COMOBJECT ACTIONS

                //ComObjects below the array variable range are sent to the controller.
                if ((int)Object.ID < 0xFF0000)
                    return this.WriteComObject(Object);

                //Special handling for PROFINETDEVICENAME as special read and write procedures are needed.
                if (Object.ID == ComObjectType.PROFINETDEVICENAME)
                {
                    // The device name is written through the pointer and data objects named here,
                    // and the method reports OK regardless; no change event is raised on this
                    // path.
                    this.WriteProfinetDevicename(ComObjectType.PROFINETNAMEPOINTER, ComObjectType.PROFINETNAMEDATA, Object.GetValue<string>());
                    return LogErrorCodes.OK;
                }

                //Raise ComObjectChangedEvent
                this.RaiseComObjectChangedEvent(Object.ID);
                // Only objects at or above 0xFF0000 other than PROFINETDEVICENAME reach this
                // event; DataLocker stays held while the send, the device-name write or the event
                // runs.
                return LogErrorCodes.OK;
            }
        }

        /// <summary>
        /// Handles preparing and writing the ComObject to the controller.
        /// </summary>
        /// <param name="Object"></param>
        /// <returns>errorcode</returns>
        private LogErrorCodes WriteComObject(ComObject Object)
        {
            // Postprocessing runs after the send whatever code it returned, and that code is
            // returned unchanged; if the send throws, the after-step is skipped.
            this.BeforeWritingComObjectValueToController(Object);
            var ret = this.SendComObjectToController_Internal(Object);
            this.AfterWritingComObjectValueToController(Object);
            return ret;
        }
    }
}

/*
 * Answers catalogue lookups, reports the connected controller's modules and current hardware data,
 * and wraps device actions: DHCP server start and stop, bus shutdown, hardware detection and
 * status polling. Catalogue and "current" getters hand out Clone results rather than the stored
 * entries in itemProducts or the service's current objects. The detection, find and serial-check
 * methods all take DetectionLocker, disconnect, hold ServiceMode at read-only while probing and
 * put the saved mode back before leaving. The Wait methods poll controller objects with a 50 ms
 * sleep between reads against a millisecond budget, and each Async method runs its synchronous
 * twin through TaskConverter.ToTaskAsync. DumpErrors steps an index object through the error and
 * warning buffers under PointerAccessLocker and saves what it read to an XML file.
 */
using Item.Logger;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using item.Translation;

namespace Item.Ralvitia.ObjectService
{
    public sealed partial class ObjectService : IObjectService, IDisposable
    {
        #region Master

        #region Lookup

        /// <summary>
        /// Filters SensorList on ProductNumber and returns the Clone of the first match in list
        /// order, so with duplicate numbers the earlier entry wins. No match and any exception
        /// thrown during the search both give null, so a caller cannot tell a missing sensor from a
        /// failed lookup.
        /// </summary>
        public TempSensorData GetTempSensorData(Int32 SensorNr)
        {
            try
            {
                IEnumerable<TempSensorData> result = itemProducts.SensorList.Where(x => x.ProductNumber == SensorNr);

                if (result.Count() > 0)
                    return result.First().Clone();
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same search as the numeric overload but on Name, using ordinal, case-sensitive string
        /// equality, so "Abc" and "abc" are different sensors. Being private, it is reachable only
        /// from inside this class.
        /// </summary>
        private TempSensorData GetTempSensorData(String SensorName)
        {
            try
            {
                IEnumerable<TempSensorData> result = itemProducts.SensorList.Where(x => x.Name == SensorName);

                if (result.Count() > 0)
                    return result.First().Clone();
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same lookup pattern as GetTempSensorData over LimitSwitchList: the first entry whose
        /// ProductNumber equals LimitSwitchNr, returned as its Clone, or null when none matches or
        /// the search throws.
        /// </summary>
        public LimitSwitchData GetLimitSwitchData(Int32 LimitSwitchNr)
        {
            try
            {
                IEnumerable<LimitSwitchData> result = itemProducts.LimitSwitchList.Where(x => x.ProductNumber == LimitSwitchNr);

                if (result.Count() > 0)
                    return result.First().Clone();
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Matches ModuleList on the exact product number and does not assign Slot, unlike
        /// GetCurrentModuleData, which matches module names by text and sets the slot on each
        /// result.
        /// </summary>
        public ModuleData GetModuleData(Int32 ModuleNr)
        {
            try
            {
                IEnumerable<ModuleData> result = itemProducts.ModuleList.Where(x => x.ProductNumber == ModuleNr);

                if (result.Count() > 0)
                    return result.First().Clone();
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same pattern over ControllerList: the first exact ProductNumber match as a Clone,
        /// otherwise null, also when the search throws.
        /// </summary>
        public ControllerData GetControllerData(Int32 ControllerNr)
        {
            try
            {
                IEnumerable<ControllerData> result = itemProducts.ControllerList.Where(x => x.ProductNumber == ControllerNr);

                if (result.Count() > 0)
                    return result.First().Clone();
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same pattern over LinearUnitList: the first exact ProductNumber match as a Clone,
        /// otherwise null, also when the search throws.
        /// </summary>
        public LinearUnitData GetLinearUnitData(Int32 LinearUnitNr)
        {
            try
            {
                IEnumerable<LinearUnitData> result = itemProducts.LinearUnitList.Where(x => x.ProductNumber == LinearUnitNr);

                if (result.Count() > 0)
                    return result.First().Clone();
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same pattern over GearboxUnitList: the first exact ProductNumber match as a Clone,
        /// otherwise null, also when the search throws.
        /// </summary>
        public GearboxUnitData GetGearboxUnitData(Int32 GearboxUnitNr)
        {
            try
            {
                IEnumerable<GearboxUnitData> result = itemProducts.GearboxUnitList.Where(x => x.ProductNumber == GearboxUnitNr);

                if (result.Count() > 0)
                    return result.First().Clone();
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion Lookup

        #region DHCP

        /// <summary>
        /// Creates the server only once and subscribes its four event handlers at that moment, so
        /// calling this again after a stop reuses the same instance without attaching the handlers
        /// a second time. StartDHCPServer on the instance is invoked on every call, whether it is
        /// new or not.
        /// </summary>
        public void StartDHCPServer()
        {
            if (DHCPServer == null)
            {
                DHCPServer = new DHCPServer();
                DHCPServer.LogMessage += DHCPServer_OnLogMessage;
                DHCPServer.DiscoverReceived += DHCPServer_OnDiscover;
                DHCPServer.RequestReceived += DHCPServer_OnRequest;
                DHCPServer.OfferReceived += DHCPServer_OnOffer;
            }
            DHCPServer.StartDHCPServer();
        }

        /// <summary>
        /// Only stops the server; the instance and its subscriptions stay in DHCPServer, so the
        /// next StartDHCPServer call restarts that same instance. A call before any start does
        /// nothing.
        /// </summary>
        public void StopDHCPServer()
        {
            if (DHCPServer != null)
            {
                DHCPServer.StopDHCPServer();
            }
        }

        #endregion DHCP

        #region ControllerInfo

        /// <summary>
        /// Bit din+1 of the DIGITALINPUTS value tells whether input din is enabled: the value is
        /// shifted right once, then tested against 1 &lt;&lt; din. For example, din 2 and a value
        /// of 8 (binary 1000) give 8 &gt;&gt; 1 = 4 and 1 &lt;&lt; 2 = 4, so the result is true.
        /// After the shift bit 31 is always clear, so din 31 yields false, and C# masks the shift
        /// count to five bits, so din 32 tests the same bit as din 0.
        /// </summary>
        public Boolean IsDinEnabled(Int32 din)
        {
            UInt32? dinconfig = Get(ComObjectType.DIGITALINPUTS)?.GetValue<UInt32>();

            return ((dinconfig.Value >> 1) & (1u << din)) != 0;
        }

        /// <summary>
        /// Runs the synchronous method through TaskConverter.ToTaskAsync; ConfigureAwait(false)
        /// lets the continuation resume without the captured synchronization context. The other
        /// Async methods in this file follow the same shape.
        /// </summary>
        public async Task<LogErrorCodes> WritePositionBackupIntoControllerAsync()
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => WritePositionBackupIntoController()).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the position backup only when it belongs to this controller:
        /// BackupControllerSerial must equal SerialNumber, otherwise NoWrite_BackupNoValidSerial is
        /// returned and nothing is written. Once the check passes the result is OK, since nothing
        /// from the loop feeds into ret.
        /// </summary>
        public LogErrorCodes WritePositionBackupIntoController()
        {
            LogErrorCodes ret = LogErrorCodes.OK;

            if (BackupControllerSerial != SerialNumber)
            {
                return LogErrorCodes.NoWrite_BackupNoValidSerial;
            }

            // Covers indexes 0 through 254, that is 255 calls to
            // WritePositionTotalFeedConstantDependables, one per index.
            for (int i = 0; i < 255; i++)
            {
                WritePositionTotalFeedConstantDependables(i);
            }

            return ret;
        }

        /// <summary>
        /// Passes straight through to USBCom.GetDriverInfo, with no connection check or error
        /// handling at this level.
        /// </summary>
        public string GetDeviceDriverInfo()
        {
            return USBCom.GetDriverInfo();
        }

        /// <summary>
        /// Picks the first entry in Languages whose culture has the given two-letter ISO name. .NET
        /// gives that name in lower case, so "de" matches and "DE" does not; with several regional
        /// variants of one language, such as de-DE and de-AT, the one listed first is chosen. False
        /// means nothing matched and SetSelectedLanguage was not called.
        /// </summary>
        public Boolean SetLanguage(String LanguageID)
        {
            LanguageModel lang = Languages.Where(x => x.Culture.TwoLetterISOLanguageName == LanguageID).FirstOrDefault();

            if (lang != null)
            {
                SetSelectedLanguage(lang);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a fresh list holding the Clone of every ComObjects value, in the dictionary's
        /// enumeration order; an empty dictionary gives an empty list, never null.
        /// </summary>
        public List<ComObjectValue> GetComObjectList()
        {
            List<ComObjectValue> ret = new List<ComObjectValue>();

            foreach (var item in ComObjects.Values)
            {
                ret.Add(item.Clone());
            }

            return ret;
        }

        /// <summary>
        /// Same as GetComObjectList for PositionData: one Clone per value, in enumeration order,
        /// and an empty list when PositionData holds nothing.
        /// </summary>
        public List<PositionInfo> GetPositionDataList()
        {
            List<PositionInfo> ret = new List<PositionInfo>();

            foreach (var item in PositionData.Values)
            {
                ret.Add(item.Clone());
            }

            return ret;
        }

        /// <summary>
        /// Returns CurrentMotor.Clone() rather than the stored object; the LMU, gearbox,
        /// temperature sensor, limit switch and controller getters below do the same for their
        /// objects.
        /// </summary>
        public MotorData GetCurrentMotorData()
        {
            return CurrentMotor.Clone();
        }

        public LinearUnitData GetCurrentLMUData()
        {
            return CurrentLMU.Clone();
        }

        public GearboxUnitData GetCurrentGearboxData()
        {
            return CurrentGearbox.Clone();
        }

        public TempSensorData GetCurrentTempSensorData()
        {
            return CurrentTempSensor.Clone();
        }

        public LimitSwitchData GetCurrentLimitSwitchData()
        {
            return CurrentLimitSwitch.Clone();
        }

        public async Task<List<ModuleData>> GetCurrentModuleDataAsync()
        {
            return await TaskConverter.ToTaskAsync<List<ModuleData>>(() => GetCurrentModuleData()).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the installed module list from three controller objects: the FSM type and the
        /// types of technology modules 1 and 2. Each type's enum name is searched for in the module
        /// names, upper-cased on both sides, and the first hit is cloned and tagged with its slot.
        /// Entries come in the order FSM, Module1, Module2, and a type with no matching name is
        /// left out, so the list holds zero to three entries.
        /// </summary>
        public List<ModuleData> GetCurrentModuleData()
        {
            List<ModuleData> ret = new List<ModuleData>();

            // FSMTYP is read as Int32 while both TYPTECHMODUL objects are read as UInt32; each
            // value is cast straight to its enum, so a value with no enum member turns into its
            // digits in ToString and the name search then looks for that number.
            FsmType Fsm = (FsmType)GetComObjectValue<Int32>(ComObjectType.FSMTYP);

            TechModuleType Tech1 = (TechModuleType)GetComObjectValue<UInt32>(ComObjectType.TYPTECHMODUL1);

            TechModuleType Tech2 = (TechModuleType)GetComObjectValue<UInt32>(ComObjectType.TYPTECHMODUL2);

            // The FSM entry is found by searching for "- " followed by the FSM type name, anywhere
            // in the module name and ignoring case. Each entry found is copied, so Slot is written
            // onto the returned module and not onto the shared product data.
            ModuleData FSM = itemProducts.ModuleList.Find(x => x.Name.ToUpper().Contains("- " + Fsm.ToString().ToUpper()))?.Clone();

            if (FSM != null)
            {
                FSM.Slot = ModuleSlot.FSM;
                ret.Add(FSM);
            }

            // Unlike the FSM search, no "- " prefix is required, so any module name containing the
            // type name anywhere matches, and List.Find returns the first such entry in ModuleList
            // order. Both technology slots use the same search, so equal types in slots 1 and 2
            // yield two clones of the same catalogue entry.
            ModuleData Mod1 = itemProducts.ModuleList.Find(x => x.Name.ToUpper().Contains(Tech1.ToString().ToUpper()))?.Clone();

            if (Mod1 != null)
            {
                Mod1.Slot = ModuleSlot.Module1;
                ret.Add(Mod1);
            }

            ModuleData Mod2 = itemProducts.ModuleList.Find(x => x.Name.ToUpper().Contains(Tech2.ToString().ToUpper()))?.Clone();

            if (Mod2 != null)
            {
                Mod2.Slot = ModuleSlot.Module2;
                ret.Add(Mod2);
            }

            return ret;
        }

        public ControllerData GetCurrentControllerData()
        {
            return CurrentController.Clone();
        }

        #endregion ControllerInfo

        #region Controller

        public async Task<LogErrorCodes> DeactivateAllBusSystemsAsync()
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => DeactivateAllBusSystems()).ConfigureAwait(false);
        }

        /// <summary>
        /// Clears only bit 0 of the PROFICOMM bitmask and writes the rest back, so other bits set
        /// there survive; for example binary 0101 becomes 0100. CANOPENCOMM is then set to 0
        /// outright.
        /// </summary>
        public LogErrorCodes DeactivateAllBusSystems()
        {
            UInt32 busconfigbitmask = GetComObjectValue<UInt32>(ComObjectType.PROFICOMM);

            LogErrorCodes ret = WriteComObject(ComObjectType.PROFICOMM, Bit.Unset(busconfigbitmask, 0));

            // The CANopen write is evaluated as an argument, so it runs even if the PROFICOMM
            // write failed; its result is merged into ret by ExecuteAndMergeError.
            ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.CANOPENCOMM, 0));

            return ret;
        }

        #endregion Controller

        #region Master

        public async Task<LogErrorCodes> SetClearanceSelectorAsync(ReglerFreigabeSelector NewSelector)
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => SetClearanceSelector(NewSelector)).ConfigureAwait(false);
        }

        /// <summary>
        /// A single write of the selector value to REGLERFREIGABESELECTOR; that write's error code
        /// is returned unchanged.
        /// </summary>
        public LogErrorCodes SetClearanceSelector(ReglerFreigabeSelector NewSelector)
        {
            return WriteComObject(ComObjectType.REGLERFREIGABESELECTOR, NewSelector);
        }

        #endregion Master
        #endregion Master

        #region Detection

        public async Task<Dictionary<String, ConnectionInfo>> DetectRALVITIAHardwareAsync(List<String> IP, List<Int32> Port)
        {
            return await TaskConverter.ToTaskAsync<Dictionary<String, ConnectionInfo>>(() => DetectRALVITIAHardware(IP, Port)).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the USB, serial and UDP probes in that order into one dictionary keyed by string,
        /// all while holding DetectionLocker. Monitor.TryEnter does not wait: if another detection,
        /// find or serial check holds the lock, the method returns null at once, unlike a run that
        /// gets the lock and returns a dictionary. The current connection is dropped before
        /// probing.
        /// </summary>
        public Dictionary<String, ConnectionInfo> DetectRALVITIAHardware(List<String> IP, List<Int32> Port)
        {
            if (!Monitor.TryEnter(DetectionLocker))
                return null;

            // Read before the try so the finally block can put it back even if Disconnect or a
            // probe throws.
            ObjectServiceMode mode = ServiceMode;

            try
            {
                Disconnect();

                // While probing, the service is held in read-only mode so nothing is written to a
                // device that was found along the way. The previous mode is restored afterwards,
                // also when a probe throws.
                ServiceMode = ObjectServiceMode.JustWatching_ReadOnly;

                // Aller Identifier-Informationen
                Dictionary<String, ConnectionInfo> ret = new Dictionary<String, ConnectionInfo>();

                // Schritt 1: Identifier über angeschlossene USB-Kabel identifizieren
                // Für alle Identifier wo eine Seriennummer zugeordnet werden kann
                // wird eine eintrag im Ergebnisdictionary angelegt
                DetectRALVITIADevices_USB(ret);

                // Schritt 2: Identifier über angeschlossene Seriell-Kabel identifizieren
                DetectRALVITIADevices_Serial(ret);

                // Schritt 3: Identifier über angeschlossenes Ethernet identifizieren
                DetectRALVITIADevices_UDP(IP, Port, ret);

                return ret;
            }
            finally
            {
                // The mode is restored before the lock is released, so a FindRALVITIAHardware or
                // ExistsSerialAtURL call waiting on DetectionLocker saves the caller's mode, not
                // the temporary read-only one.
                ServiceMode = mode;
                Monitor.Exit(DetectionLocker);
            }
        }

        public async Task<ConnectionInfo> FindRALVITIAHardwareAsync(List<String> IP, List<Int32> Port, UInt32 Serial)
        {
            return await TaskConverter.ToTaskAsync<ConnectionInfo>(() => FindRALVITIAHardware(IP, Port, Serial)).ConfigureAwait(false);
        }

        /// <summary>
        /// Tries USB, then serial, then UDP, and returns as soon as one probe yields a result;
        /// later probes are skipped. Every exit restores ServiceMode by hand because there is no
        /// finally block. An exception from any probe is swallowed and gives null, the same result
        /// as not finding the device.
        /// </summary>
        public ConnectionInfo FindRALVITIAHardware(List<String> IP, List<Int32> Port, UInt32 Serial)
        {
            // Unlike DetectRALVITIAHardware, this blocks until any running detection has finished.
            lock(DetectionLocker)
            {
                ObjectServiceMode mode = ServiceMode;

                try
                {
                    Disconnect();

                    ServiceMode = ObjectServiceMode.JustWatching_ReadOnly;

                    ConnectionInfo ret = FindRALVITIADevice_USB(Serial);

                    if (ret != null)
                    {
                        ServiceMode = mode;

                        return ret;
                    }

                    // Schritt 2: Identifier über angeschlossene Seriell-Kabel identifizieren
                    ret = FindRALVITIADevice_Serial(Serial);

                    if (ret != null)
                    {
                        ServiceMode = mode;

                        return ret;
                    }

                    // Schritt 3: Identifier über angeschlossenes Ethernet identifizieren
                    ret = FindRALVITIADevice_UDP(IP, Port, Serial);

                    ServiceMode = mode;

                    return ret;
                }
                catch
                {
                    // After the mode is restored, control leaves the lock and falls through to the
                    // null return below.
                    ServiceMode = mode;
                }
            }

            // Reached only after an exception was caught, since every path through the try block
            // returns.
            return null;
        }

        public async Task<Boolean> ExistsSerialAtURLAsync(String URL, UInt32 Serial)
        {
            return await TaskConverter.ToTaskAsync<Boolean>(() => ExistsSerialAtURL(URL, Serial)).ConfigureAwait(false);
        }

        /// <summary>
        /// Parses URL into a ConnectionURL, sets the COM port, UDP address and USB index on
        /// Connection, and connects with the method the URL names. True only when Connect returns
        /// something other than NONE and GetConnectionSerial equals Serial; a different serial or
        /// any exception gives false. Like FindRALVITIAHardware it waits on DetectionLocker instead
        /// of giving up.
        /// </summary>
        public Boolean ExistsSerialAtURL(String URL, UInt32 Serial)
        {
            lock (DetectionLocker)
            {
                ObjectServiceMode mode = ServiceMode;

                try
                {
                    Boolean ret = false;

                    Disconnect();

                    ServiceMode = ObjectServiceMode.JustWatching_ReadOnly;
                    {
                        ConnectionURL urlInfo = ConnectionURL.Parse(URL);

                        // All three settings are written from the parsed URL regardless of which
                        // method it names; only urlInfo.ConnectMethod is passed to Connect.
                        Connection.SetRS232Port(urlInfo.COMPort);
                        Connection.SetUDPIPAddress(urlInfo.IP, urlInfo.Port);
                        Connection.SetUSBIndex(urlInfo.USBIndex);

                        // The serial is read only when Connect returns something other than NONE;
                        // otherwise ret stays false.
                        if (Connection.Connect(urlInfo.ConnectMethod) != ComDeviceType.NONE)
                        {
                            ret = (GetConnectionSerial() == Serial);
                        }
                    }
                    ServiceMode = mode;

                    return ret;
                }
                catch
                {
                    ServiceMode = mode;
                }
            }

            // Reached only after an exception was caught, so a failing parse or connect reports
            // false, the same as a serial mismatch.
            return false;
        }

        #endregion Detection

        #region Utility

        public async Task<LogErrorCodes> WaitForReferencingOnAndThenOffAsync(Int32 TimeoutMS)
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => WaitForReferencingOnAndThenOff(TimeoutMS)).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits for a referencing run to start and then end by polling STATUSWORD with a 50 ms
        /// sleep between reads. If ReferenceFahrtAktiv does not appear within about the first
        /// second, the loop stops and CommandFailed is returned. Once it has appeared, the loop
        /// ends when that flag or EndstufeAktiv clears, and ReferenceIsValid in the last status
        /// decides between OK and NoReferencePosition.
        /// </summary>
        public LogErrorCodes WaitForReferencingOnAndThenOff(Int32 TimeoutMS)
        {
            Int32 PollingInterval = 50;
            StatusWord status;
            DateTime startTime = DateTime.UtcNow;
            Double TimeElapsedMs;
            bool ReferencingStarted = false;

            do
            {
                // Elapsed time is taken before the read, so the loop condition and the checks
                // after the loop use the time from the top of the last pass, not the moment the
                // loop actually ended.
                TimeElapsedMs = (DateTime.UtcNow - startTime).TotalMilliseconds;
                status = (StatusWord)ReadComObjectFromController_Internal(ComObjectType.STATUSWORD).GetValue<UInt32>();

                if (status.HasFlag(StatusWord.ReferenceFahrtAktiv))
                {
                    ReferencingStarted = true;
                }
                else
                {
                    // The one-second start window applies only while no start has been seen; once
                    // the flag was set, only TimeoutMS limits the wait.
                    if (!ReferencingStarted && TimeElapsedMs > 1000)
                    {
                        break;
                    }
                }

                Thread.Sleep(PollingInterval);

                // Tested after the sleep but on the status read before it. Losing EndstufeAktiv
                // also counts as the end of the run, and the ReferenceIsValid check below then
                // decides the result.
                if (ReferencingStarted && (!status.HasFlag(StatusWord.ReferenceFahrtAktiv) || !status.HasFlag(StatusWord.EndstufeAktiv)))
                {
                    break;
                }
            }
            while (TimeElapsedMs < TimeoutMS);

            // Checked first, so a run that never started reports CommandFailed even when the time
            // ran out; with TimeoutMS 500, for instance, the loop ends at about 500 ms, before the
            // one-second window closes, and still returns CommandFailed.
            if (!ReferencingStarted)
                return LogErrorCodes.CommandFailed;

            // Compares the elapsed time from the top of the last pass with TimeoutMS; a run that
            // ended inside the budget is then judged by ReferenceIsValid.
            if (TimeElapsedMs < TimeoutMS)
            {
                if (status.HasFlag(StatusWord.ReferenceIsValid))
                {
                    return LogErrorCodes.OK;
                }
                else
                {
                    return LogErrorCodes.NoReferencePosition;
                }
            }
            else
            {
                return LogErrorCodes.CommandTimeout;
            }
        }

        public async Task<LogErrorCodes> WaitForPowerStageToggleOnAndThenOffAsync(Int32 TimeoutMS)
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => WaitForPowerStageToggleOnAndThenOff(TimeoutMS)).ConfigureAwait(false);
        }

        /// <summary>
        /// Same scheme as WaitForReferencingOnAndThenOff but tracking only EndstufeAktiv: it must
        /// turn on within about one second, else CommandFailed, and the wait ends OK when it turns
        /// off again within TimeoutMS, or CommandTimeout otherwise.
        /// </summary>
        public LogErrorCodes WaitForPowerStageToggleOnAndThenOff(Int32 TimeoutMS)
        {
            Int32 PollingInterval = 50;
            StatusWord status;
            DateTime startTime = DateTime.UtcNow;
            Double TimeElapsedMs;
            Boolean PowerStageEnabled = false;

            do
            {
                TimeElapsedMs = (DateTime.UtcNow - startTime).TotalMilliseconds;
                status = (StatusWord)ReadComObjectFromController_Internal(ComObjectType.STATUSWORD).GetValue<UInt32>();

                if (status.HasFlag(StatusWord.EndstufeAktiv))
                {
                    PowerStageEnabled = true;
                }
                else
                {
                    if (!PowerStageEnabled && TimeElapsedMs > 1000)
                    {
                        break;
                    }
                }

                Thread.Sleep(PollingInterval);

                if (PowerStageEnabled && !status.HasFlag(StatusWord.EndstufeAktiv))
                {
                    break;
                }
            }
            while (TimeElapsedMs < TimeoutMS);

            if (!PowerStageEnabled)
                return LogErrorCodes.CommandFailed;

            if (TimeElapsedMs < TimeoutMS)
            {
                return LogErrorCodes.OK;
            }
            else
            {
                return LogErrorCodes.CommandTimeout;
            }
        }

        public async Task<LogErrorCodes> WaitForPowerStageToggleOnAsync(Int32 TimeoutMS)
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => WaitForPowerStageToggleOn(TimeoutMS)).ConfigureAwait(false);
        }

        /// <summary>
        /// Polls until EndstufeAktiv is set or TimeoutMS has passed; there is no start window and
        /// no CommandFailed. The 50 ms sleep runs even on the pass that sees the flag. Since
        /// elapsed time is never negative, a TimeoutMS of 0 or less gives one read and
        /// CommandTimeout whatever the status shows.
        /// </summary>
        public LogErrorCodes WaitForPowerStageToggleOn(Int32 TimeoutMS)
        {
            Int32 PollingInterval = 50;
            StatusWord status;
            DateTime startTime = DateTime.UtcNow;
            Double TimeElapsedMs;

            do
            {
                TimeElapsedMs = (DateTime.UtcNow - startTime).TotalMilliseconds;
                status = (StatusWord)ReadComObjectFromController_Internal(ComObjectType.STATUSWORD).GetValue<UInt32>();

                Thread.Sleep(PollingInterval);
            }
            while (!status.HasFlag(StatusWord.EndstufeAktiv) && TimeElapsedMs < TimeoutMS);

            if (TimeElapsedMs < TimeoutMS)
            {
                return LogErrorCodes.OK;
            }
            else
            {
                return LogErrorCodes.CommandTimeout;
            }
        }

        public async Task<LogErrorCodes> WaitForOperatingModeToggleAsync(Int32 TimeoutMS, BetriebsArt DesiredOperatingMode)
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => WaitForOperatingModeToggle(TimeoutMS, DesiredOperatingMode)).ConfigureAwait(false);
        }

        /// <summary>
        /// Like WaitForPowerStageToggleOn but compares BETRIEBSART, read as UInt32 and cast, with
        /// DesiredOperatingMode. OK follows when a read whose pass started inside TimeoutMS
        /// matches, CommandTimeout when none does.
        /// </summary>
        public LogErrorCodes WaitForOperatingModeToggle(Int32 TimeoutMS, BetriebsArt DesiredOperatingMode)
        {
            Int32 PollingInterval = 50;
            BetriebsArt mode;
            DateTime startTime = DateTime.UtcNow;
            Double TimeElapsedMs;

            do
            {
                TimeElapsedMs = (DateTime.UtcNow - startTime).TotalMilliseconds;
                mode = (BetriebsArt)ReadComObjectFromController_Internal(ComObjectType.BETRIEBSART).GetValue<UInt32>();

                Thread.Sleep(PollingInterval);
            }
            while (mode != DesiredOperatingMode && TimeElapsedMs < TimeoutMS);

            if (TimeElapsedMs < TimeoutMS)
            {
                return LogErrorCodes.OK;
            }
            else
            {
                return LogErrorCodes.CommandTimeout;
            }
        }

        public async Task<LogErrorCodes> WaitForPowerStageToggleOffAsync(Int32 TimeoutMS)
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => WaitForPowerStageToggleOff(TimeoutMS)).ConfigureAwait(false);
        }

        /// <summary>
        /// Mirror of WaitForPowerStageToggleOn: loops while EndstufeAktiv is still set, returning
        /// OK once a read shows it clear within TimeoutMS. With a positive TimeoutMS, a flag
        /// already clear gives OK after the first read and one 50 ms sleep.
        /// </summary>
        public LogErrorCodes WaitForPowerStageToggleOff(Int32 TimeoutMS)
        {
            Int32 PollingInterval = 50;
            StatusWord status;
            DateTime startTime = DateTime.UtcNow;
            Double TimeElapsedMs;

            do
            {
                TimeElapsedMs = (DateTime.UtcNow - startTime).TotalMilliseconds;
                status = (StatusWord)ReadComObjectFromController_Internal(ComObjectType.STATUSWORD).GetValue<UInt32>();

                Thread.Sleep(PollingInterval);
            }
            while (status.HasFlag(StatusWord.EndstufeAktiv) && TimeElapsedMs < TimeoutMS);

            if (TimeElapsedMs < TimeoutMS)
            {
                return LogErrorCodes.OK;
            }
            else
            {
                return LogErrorCodes.CommandTimeout;
            }
        }

        public async Task<LogErrorCodes> WaitForMovementStartAndEndAsync(Int32 TimeoutMS, Double Endpos)
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => WaitForMovementStartAndEnd(TimeoutMS, Endpos)).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits for a move to Endpos to start and finish. Each pass first reads the actual
        /// position as a magnitude; being within 0.010 of Endpos counts as started and finished at
        /// once, so a target already reached returns OK after one read. Otherwise a move counts as
        /// started when IstPositionErreicht is clear and the speed magnitude exceeds 0.25, and as
        /// finished when the speed drops below 0.10, IstPositionErreicht returns or EndstufeAktiv
        /// clears. No start within about one second gives CommandFailed.
        /// </summary>
        public LogErrorCodes WaitForMovementStartAndEnd(Int32 TimeoutMS, Double Endpos)
        {
            Int32 PollingInterval = 50;
            StatusWord status;
            DateTime startTime = DateTime.UtcNow;
            Double TimeElapsedMs;
            Boolean MovementStarted = false;
            double Velocity_mmS = 0;

            do
            {
                TimeElapsedMs = (DateTime.UtcNow - startTime).TotalMilliseconds;
                // Math.Abs drops the sign, so actual positions of -50.000 and 50.000 both match an
                // Endpos of 50, while an Endpos below -0.010 can never match.
                Double ActualPosition = Math.Abs(ReadComObjectFromController_Internal(ComObjectType.POSACTUAL).GetValue<double>());

                if (Math.Abs(ActualPosition - Endpos) < 0.010)
                {
                    MovementStarted = true;
                    break;
                }

                status = (StatusWord)ReadComObjectFromController_Internal(ComObjectType.STATUSWORD).GetValue<UInt32>();
                Velocity_mmS = Math.Abs(ReadComObjectFromController_Internal(ComObjectType.SPEEDACTUAL).GetValue<double>());

                // For example, moving to Endpos 100 from 0: the first read shows position 0 and
                // speed 30 with IstPositionErreicht clear, so the move counts as started; a later
                // read at 99.5 with speed 0.05 ends the loop through the check below, and OK
                // follows if that happens within TimeoutMS.
                if (!status.HasFlag(StatusWord.IstPositionErreicht) && Velocity_mmS > 0.25)
                {
                    MovementStarted = true;
                }
                else
                {
                    // Speeds from 0.10 to 0.25 land here too and end nothing by themselves; after
                    // a start the wait goes on until a slower read, the flags checked after the
                    // sleep, or the timeout ends it.
                    if (!MovementStarted && TimeElapsedMs > 1000)
                    {
                        break;
                    }

                    if (MovementStarted && Velocity_mmS < 0.10)
                        break;
                }

                Thread.Sleep(PollingInterval);

                if (MovementStarted && (status.HasFlag(StatusWord.IstPositionErreicht) || !status.HasFlag(StatusWord.EndstufeAktiv)))
                {
                    break;
                }
            }
            while (TimeElapsedMs < TimeoutMS);

            if (!MovementStarted)
                return LogErrorCodes.CommandFailed;

            if (TimeElapsedMs < TimeoutMS)
            {
                return LogErrorCodes.OK;
            }
            else
            {
                return LogErrorCodes.CommandTimeout;
            }
        }

        public async Task<LogErrorCodes> WaitForIdentStartAndEndAsync(Int32 TimeoutMS)
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => WaitForIdentStartAndEnd(TimeoutMS)).ConfigureAwait(false);
        }

        /// <summary>
        /// Same start-then-end scheme as the other toggle waits, watching the IdentRunning flag.
        /// Unlike them it reads the IdentMOKStatus member rather than calling
        /// ReadComObjectFromController_Internal, so it sees a change only once that member has been
        /// updated.
        /// </summary>
        public LogErrorCodes WaitForIdentStartAndEnd(Int32 TimeoutMS)
        {
            Int32 PollingInterval = 50;
            IdentMOKStatus mode;
            DateTime startTime = DateTime.UtcNow;
            Double TimeElapsedMs;
            Boolean StartDetected = false;

            do
            {
                TimeElapsedMs = (DateTime.UtcNow - startTime).TotalMilliseconds;
                mode = IdentMOKStatus;

                if (mode.HasFlag(IdentMOKStatus.IdentRunning))
                {
                    StartDetected = true;
                }
                else
                {
                    if (!StartDetected && TimeElapsedMs > 1000)
                    {
                        break;
                    }
                }

                Thread.Sleep(PollingInterval);

                if (StartDetected && !mode.HasFlag(IdentMOKStatus.IdentRunning))
                {
                    break;
                }
            }
            while (TimeElapsedMs < TimeoutMS);

            if (!StartDetected)
                return LogErrorCodes.CommandFailed;

            if (TimeElapsedMs < TimeoutMS)
            {
                return LogErrorCodes.OK;
            }
            else
            {
                return LogErrorCodes.CommandTimeout;
            }
        }

        public async Task<LogErrorCodes> ClearWarningsAndErrorsAsync()
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => ClearWarningsAndErrors()).ConfigureAwait(false);
        }

        /// <summary>
        /// Empties CurrentErrorCodes and raises ErrorsReported with the empty list before writing
        /// to the controller, so listeners see no errors even if the writes below fail. Then 1 is
        /// written to CLEARWARNINGS and to CLEARERRORS; the second write runs whatever the first
        /// returned, and ExecuteAndMergeError folds its result into ret.
        /// </summary>
        public LogErrorCodes ClearWarningsAndErrors()
        {
            CurrentErrorCodes = new List<string>();
            ErrorsReported?.Invoke(this, CurrentErrorCodes);

            LogErrorCodes ret = WriteComObject(ComObjectType.CLEARWARNINGS, 1);

            ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.CLEARERRORS, 1));

            return ret;
        }

        public async Task<LogErrorCodes> DumpErrorsAsync()
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => DumpErrors()).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the controller's error buffer, then its warning buffer, into an ErrorDump and
        /// saves it as ErrorDumpLog.xml. Each entry is selected by writing its index to ERRORINDEX
        /// and then reading the ERRORBUFFER objects, all under PointerAccessLocker so selection and
        /// reads stay together against other code taking that lock. Each entry's age is NowTime
        /// minus its buffer time, with NowTime read once from BETRIEBSDAUER before the loops. The
        /// returned code is that of the most recent ERRORINDEX write.
        /// </summary>
        public LogErrorCodes DumpErrors()
        {
            LogErrorCodes ret = LogErrorCodes.OK;

            ErrorDump Dump = new ErrorDump();

            UInt32 NowTime = GetComObjectValue<UInt32>(ComObjectType.BETRIEBSDAUER);

            lock (PointerAccessLocker)
            {
                {
                    //Index für Fehlerdatenbank ausschließlich im Bereich '0' bis '31'
                    Int32 ErrorIdx = 0;

                    do
                    {
                        ErrorDescription ErrDesc = new ErrorDescription();

                        ret = WriteComObject(ComObjectType.ERRORINDEX, ErrorIdx);

                        if (ret != LogErrorCodes.OK)
                        {
                            break;
                        }

                        ErrDesc.Index = ErrorIdx;

                        ErrDesc.ErrorValue = GetComObjectValue<UInt32>(ComObjectType.ERRORBUFFER_NR);
                        ErrDesc.Info = GetComObjectValue<UInt32>(ComObjectType.ERRORBUFFER_INFO);
                        // UInt32 subtraction: in the default unchecked context an entry time
                        // larger than NowTime wraps around, for example 100 - 200 gives 4294967196
                        // seconds.
                        ErrDesc.TimeValue = NowTime - GetComObjectValue<UInt32>(ComObjectType.ERRORBUFFER_TIME);
                        ErrDesc.Info2 = GetComObjectValue<UInt32>(ComObjectType.ERRORBUFFER_INFO2);
                        // Const keeps the low 16 bits, and Code joins bits 31 to 24 and bits 19 to
                        // 16 as two-digit numbers; for example 0x05020000 gives Const 0 and Code
                        // "05-02", translated via "Error_05-02". Bits 23 to 20 feed neither.
                        ErrDesc.Const = ErrDesc.ErrorValue & 0x0000FFFF;
                        ErrDesc.Code = ((ErrDesc.ErrorValue & 0xFF000000) >> 24).ToString("00") + "-" + ((ErrDesc.ErrorValue & 0x000F0000) >> 16).ToString("00");
                        ErrDesc.Msg = Translate("Error_" + ErrDesc.Code);

                        TimeSpan ts = TimeSpan.FromSeconds(ErrDesc.TimeValue);
                        // Splits the age into days, hours, minutes and seconds; 93784 seconds, for
                        // example, becomes "1d 2h 3m 4s".
                        ErrDesc.Time = ts.Days + "d " + ts.Hours + "h " + ts.Minutes + "m " + ts.Seconds + "s";

                        // The description is filled before this test, but an entry with a zero
                        // value or zero age ends the scan and is not added, so slots after the
                        // first empty one are never read.
                        if (ErrDesc.ErrorValue == 0 || ErrDesc.TimeValue == 0)
                        {
                            break;
                        }

                        Dump.Add(ErrDesc);

                        // At most indexes 0 to 31, so 32 error entries.
                        ErrorIdx++;
                    } while (ErrorIdx <= 31);

                    ErrorIdx = 0;

                    do
                    {
                        WarningDescription WrnDesc = new WarningDescription();

                        // Adding Int32.MinValue sets the highest bit of the written index and
                        // leaves the low bits as the warning index: index 3 is written as
                        // -2147483645, bit pattern 0x80000003. At most indexes 0 to 15, 16
                        // entries, are read.
                        ret = WriteComObject(ComObjectType.ERRORINDEX, ErrorIdx + Int32.MinValue);

                        if (ret != LogErrorCodes.OK)
                        {
                            break;
                        }

                        WrnDesc.Index = ErrorIdx;

                        WrnDesc.ErrorValue = GetComObjectValue<UInt32>(ComObjectType.ERRORBUFFER_NR);
                        WrnDesc.Info = GetComObjectValue<UInt32>(ComObjectType.ERRORBUFFER_INFO);
                        WrnDesc.TimeValue = NowTime - GetComObjectValue<UInt32>(ComObjectType.ERRORBUFFER_TIME);
                        WrnDesc.Info2 = GetComObjectValue<UInt32>(ComObjectType.ERRORBUFFER_INFO2);
                        WrnDesc.Const = WrnDesc.ErrorValue & 0x0000FFFF;
                        WrnDesc.Code = ((WrnDesc.ErrorValue & 0xFF000000) >> 24).ToString("00") + "-" + ((WrnDesc.ErrorValue & 0x000F0000) >> 16).ToString("00");
                        WrnDesc.Msg = Translate("Error_" + WrnDesc.Code);

                        TimeSpan ts = TimeSpan.FromSeconds(WrnDesc.TimeValue);
                        WrnDesc.Time = ts.Days + "d " + ts.Hours + "h " + ts.Minutes + "m " + ts.Seconds + "s";

                        // Same stop rule as the error loop, split into two tests: a zero value or
                        // a zero age ends the warning scan without adding the entry.
                        if (WrnDesc.ErrorValue == 0)
                        {
                            break;
                        }

                        if (WrnDesc.TimeValue == 0)
                        {
                            break;
                        }

                        Dump.Add(WrnDesc);

                        ErrorIdx++;
                    } while (ErrorIdx <= 15);
                }
            }

            // Saved even after a failed index write, holding the entries gathered before the
            // break.
            Dump.SerializeToXML("ErrorDumpLog.xml");

            return ret;
        }

        /// <summary>
        /// Same wrapper pattern, around SendDeviceCommandToController.
        /// </summary>
        public async Task<LogErrorCodes> SendDeviceCommandToControllerAsync(RalvitiaCmd Command)
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => SendDeviceCommandToController(Command)).ConfigureAwait(false);
        }

        #endregion Utility
    }
}

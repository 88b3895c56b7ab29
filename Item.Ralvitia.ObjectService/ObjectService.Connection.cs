/*
 * Manages the link to the controller and the state cached around it, as one part of the partial
 * ObjectService class. Connect records the target in ConnectInfo, configures every transport and
 * starts or reuses the ParametrierThread running Heartbeat. It then polls ComStatus until the
 * status leaves TRYCONNECTION or CONNECT_TIMEOUT passes. OnStartConnection and OnStopConnection
 * set up or clear CurrentController and all ComObjects, with the clearing placed between
 * PauseUpdating and ResumeUpdating, which raises whatever UpdateBacklog holds. Other helpers read
 * one due subscription per call, fill the position cache one position per call, decode the error
 * masks into translated codes and ramp Drehmoment until SPEEDACTUAL reaches ±1.0. The rest
 * forwards to the script and translation engines, stores the language choice, filters log output,
 * picks register types, maps ReferenzFlags bits to method numbers and returns cloned catalog
 * entries.
 */
using System;
using System.Xml.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using item.Translation;
using System.Linq;
using System.Windows.Threading;
using System.Configuration;
using Item.Logger;
using Item.Ralvitia.ObjectService.ScriptEngine;

namespace Item.Ralvitia.ObjectService
{
    public sealed partial class ObjectService : IObjectService, IDisposable
    {
        /// <summary>
        /// Makes sure a Heartbeat thread exists without starting a second one. A thread that has
        /// ended or is ending is replaced, because a Thread object cannot be started again after it
        /// stops. Any other state falls to the default branch, and the existing thread is kept.
        /// Connect calls this before it sets up the link, so the worker is running while Connect
        /// waits on ComStatus.
        /// </summary>
        private void ReStartThread()
        {
            // Dispose and Disconnect set StopThread before they join the thread. Clearing it here
            // undoes that request before a thread is reused or a new one is started.
            StopThread = false;
            if (this.ParametrierThread != null)
            {
                switch (ParametrierThread.ThreadState)
                {
                    case ThreadState.Stopped:
                    case ThreadState.Aborted:
                    case ThreadState.AbortRequested:
                    case ThreadState.StopRequested:
                        // The replacement thread gets the same name, so it can be told apart from
                        // other threads in a debugger or a log.
                        this.ParametrierThread = new Thread(Heartbeat) { Name = "ParametrierController" };
                        ParametrierThread.Start();
                        break;
                    default:
                        //thread is still alive and continues to run
                        break;
                }
            }
            else
            {
                this.ParametrierThread = new Thread(Heartbeat) { Name = "ParametrierController" };
                ParametrierThread.Start();
            }
        }
	
        /// <summary>
        /// Runs the connection setup in a fixed order: reset cached data, optionally push defaults,
        /// reapply the baud rate, prepare the ComObjects, raise Connected, resolve
        /// CurrentController and raise ControllerChanged. With ForceDefaults false, only the forced
        /// mode writes and the SaveData command are skipped.
        /// </summary>
        private void OnStartConnection(bool ForceDefaults = true)
        {
            // If the serial number differs from the last connected device, OnStopConnection(false)
            // clears every ComObject value and the position data but keeps the link open. If the
            // same device reconnects, only CurrentController is reset, so cached values survive
            // the reconnect.
            if (this.LastConnectedControllerSerial != SerialNumber)
            { 
                //only clear stored data on new/other devices
                OnStopConnection(false);
            }
            else
            {
                this.CurrentController = new ControllerData();
            }

            if (ForceDefaults )
            {
               //force translational mode and default bluetooth mode
               ForceTranslationalMode();
               ForceDefaultBluetoothMode();

               // The non-short-circuit | makes sure both Force methods always run. SaveData is
               // sent once if either of them returns true.
               if (ForceNoPositioningWithoutReference() | ForceAngleEncoderLoadAndSaveMasks())
               {
                    SendDeviceCommandToController(RalvitiaCmd.SaveData);
               }
            }

            if (ConnectInfo.ConnectMethod == ComDeviceType.RS232)
            {
                // On a serial link the baud rate is set again from the open port's current
                // BaudRate value.
                Connection.SetBaudrate(Connection.SerialConnection._serialPort.BaudRate );
            }

            // The ComObjects are prepared from the controller's product numbers first, because the
            // following full load or CheckObjects call works on those objects.
            InitializeComObjectsFromControllersProductNumbers();

            if (this.ServiceLoadAllComObjects)
            {
                this.LoadAllComObjectsFromController(false);
            }
            else
            {
                CheckObjects(); 
            }
           
            // Connected is raised before the controller lookup below. Its handlers therefore still
            // see the empty ControllerData set earlier in this method, not the resolved one.
            Connected?.Invoke(this);

            //if no entry for the controller type is available at least we have general controller data for further use
            CurrentController = itemProducts.ControllerList.Find(x => x.ArsType == ControllerType);

            // Find returns null when ControllerList has no entry with this ArsType; in that case a
            // new ControllerData named "Unknown" carries the type, version and hardware data. When
            // an entry is found, Find returns the list's own instance, so SoftwareVersion and
            // HWConfig are written into that catalog entry. GetControllerList later clones the
            // changed entry.
            if (CurrentController != null)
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
            // The serial number is stored only after setup is complete, so the next
            // OnStartConnection compares against the device that actually connected.
            // ControllerChanged is raised last, with the resolved or fallback controller.
            LastConnectedControllerSerial = SerialNumber;
            ControllerChanged?.Invoke(this, CurrentController);
        }

        /// <summary>
        /// With Permanently false only the cached state is cleared and the link stays up; with true
        /// the connection is also closed and Disconnected is raised before the cache is cleared,
        /// so its handlers still see the serial number of the axis that went.
        /// </summary>
        private void OnStopConnection(bool Permanently)
        {
            CurrentController = new ControllerData();
            // The attempt counter starts from zero again for the next connection, whether the link
            // was closed or only the cache was cleared.
            ConnectionAttempts = 0;

            if (Permanently)
            {
                Connection.Disconnect();
                ConnectInfo.ConnectMethod = ComDeviceType.NONE;
                ComStatus = ComStatus.OFFLINE;
                LogEvent("Connection closed");
                Disconnected?.Invoke(this);
            }

            //clear comobjects
            PauseUpdating(); //Inhibit all changes to the ComObjects variables
            // For every object, the VALID and HASVALUE flags and the value are cleared. Each
            // change goes through RaiseComObjectChangedEvent while updating is paused, and
            // ResumeUpdating afterwards raises what was held back.
            foreach (ComObject obj in ComObjects.Values)
            {
                obj.ClearFlag(ComStatusFlags.VALID);
                obj.ClearFlag(ComStatusFlags.HASVALUE);
                obj.ClearValue();
                RaiseComObjectChangedEvent(obj);
            }
            // The position data is cleared inside the same paused window as the ComObjects.
            ClearPositionData();
            ResumeUpdating(); //Restore normal update handling           
        }

        /// <summary>
        /// Reads at most one subscribed object per call, in round-robin order. The scan starts at
        /// NextUpdatedSubscribedComObject and wraps to 0 at the end of the queue. It reads the
        /// first object whose interval has elapsed and then stops. The stop test allows Count + 1
        /// checks, so with 3 subscriptions starting at index 2 it checks 2, 0, 1 and then 2 again
        /// before giving up. The index is kept between calls, so the next call continues after the
        /// object just checked.
        /// </summary>
        private void UpdateNextVolatileComObjectFromController()
        {
            if ( IsConnected )
            {
                /*
                Grab the next subscribed com object and update it from the 
                controller.
                The intention is to update all subscribed volatile com 
                objects.
                */
                var checkObjects = 0;
                while (true)
                {
                    if (NextUpdatedSubscribedComObject >= SubscribedComObjectQueue.Count)
                        NextUpdatedSubscribedComObject = 0;
                    ComObjectType objType = SubscribedComObjectQueue[NextUpdatedSubscribedComObject];
                    SubscriptionRequest sub = SubscribedComObjects[objType];
                    NextUpdatedSubscribedComObject += 1;
                    checkObjects++;
                    // Example: with IntervalInMS 500, an object last updated 600 ms ago is due,
                    // and one updated 400 ms ago is skipped. LastUpdated is set before the read,
                    // so a read that fails or throws still waits a full interval before it is
                    // tried again.
                    if ((DateTime.UtcNow - sub.LastUpdated).TotalMilliseconds > sub.IntervalInMS)
                    {
                        sub.LastUpdated = DateTime.UtcNow;
                        try                        
                        {                            
                            // VALID is cleared before the read. A history point is taken only when
                            // ReadComObjectFromController_Internal returns non-null.
                            sub.ComObjectPtr.ClearFlag(ComStatusFlags.VALID);
                            if (ReadComObjectFromController_Internal(sub.ComObjectPtr.ID) != null) 
                            {
                                if (sub.SendHistory)
                                {
                                    sub.History.Enqueue(new SubscriptionDataPoint()
                                    {
                                        ComObject = sub.ComObject,
                                        Time = DateTime.UtcNow,
                                        Value = sub.ComObjectPtr.GetValue<double>(-1)
                                    });
                                    // Only the 20 newest points are kept. Handlers get a List copy
                                    // of the queue, not the queue itself.
                                    while (sub.History.Count > 20)
                                        sub.History.Dequeue();
                                    DataHistoryChanged?.Invoke(this, sub.History.ToList());
                                }
                            }
                        }
                        catch (Exception)        
                        {
                        }
                        // The loop stops after the first due object, whether its read succeeded or
                        // not. This limits each call to one controller read.
                        break;
                    } 
                    //all objects checked and none is due for an update
                    if (checkObjects > SubscribedComObjectQueue.Count) 
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the actual position and both digital I/O objects on every call, whatever the
        /// subscriptions are.
        /// </summary>
        private void UpdateAlwaysReadObjects()
        {
            ReadComObjectFromController_Internal(ComObjectType.POSACTUAL);
            ReadComObjectFromController_Internal(ComObjectType.DIGITALINPUTS);
            ReadComObjectFromController_Internal(ComObjectType.DIGITALOUTPUTS);
        }

        /// <summary>
        /// Fills the position cache with one controller read per call. The scan runs from just
        /// after LastCachedPositionIndex to MAXPOSITIONS and skips positions that were read
        /// completely less than half of CacheValidIntervalInMins ago (with 10 minutes, anything
        /// read in the last 5). It stops at the first valid position and loads it. Only if none is
        /// found does it load the first invalid position it passed. Invalid positions skipped on
        /// the way to a valid one are not revisited until the index is reset to -1, which happens
        /// when nothing is left, so the next call starts again at 0.
        /// </summary>
        private void DoIdleWork()
        {
            PositionInfo p;
            int emptyPos = -1;
            int loadPos = -1;
            for (int i=LastCachedPositionIndex + 1; i < MAXPOSITIONS; i++)
            {
                p = GetCachedPosition(i);
                if ( (DateTime.UtcNow - p.LastReadCompletely).TotalMinutes < CacheValidIntervalInMins * 0.5)
                {
                    continue;
                }
                if (!IsPositionValid(i))
                {
                    if (emptyPos == -1)
                        emptyPos = i;
                }
                else
                {
                    loadPos = i;
                    break;
                }
            }
            if (loadPos >= 0)
            {
                p = GetPositionFromController( loadPos);
                PositionChanged?.Invoke(this, p);
                if (CacheReads < MAXPOSITIONS)
                {
                    CacheReads++;
                    // CacheReads counts reads, not distinct positions, and stops growing at
                    // MAXPOSITIONS. For example, with MAXPOSITIONS 200 and 50 reads the percentage
                    // is 25. The clamp keeps the value within 0 to 100.
                    PositionCachePercentage = Math.Min(100, Math.Max(0, (int)(((double)CacheReads / MAXPOSITIONS) * 100)));
                }
                LastCachedPositionIndex = loadPos;
            }
            else if (emptyPos >= 0)
            {
                p = GetPositionFromController(emptyPos);
                PositionChanged?.Invoke(this, p);
                if (CacheReads < MAXPOSITIONS)
                {
                    CacheReads++;
                    PositionCachePercentage = Math.Min(100, Math.Max(0, (int)(((double)CacheReads / MAXPOSITIONS) *100)));
                }
                // The invalid position becomes the new scan start, so later calls continue after
                // it.
                LastCachedPositionIndex = emptyPos;
            }
            else
            { 
                //done
                LastCachedPositionIndex = -1;
                PositionCachePercentage = 100;
            }
        }        
  
        /// <summary>
        /// Decodes three 32-bit main masks that cover main errors 1 to 96. For each set bit i, a
        /// sub mask is read through ERRORS_SUB_ERROR_INDEX with index i + 1, i + 33 or i + 65, and
        /// its bits 0 to 9 give the sub code. Example: bit 4 of ERRORS_MAIN_33_64 and bit 2 of its
        /// sub mask give "37-02", translated with the key "Error_37-02". Because the three masks
        /// are walked together for each i, the list order is 1, 33, 65, 2, 34, 66 and so on.
        /// </summary>
        private void GetAllErrors()
        {
            var errors_main_1_32 = this.GetComObjectValue<int>(ComObjectType.ERRORS_MAIN_1_32);
            var errors_main_33_64 = this.GetComObjectValue<int>(ComObjectType.ERRORS_MAIN_33_64);
            var errors_main_65_96 = this.GetComObjectValue<int>(ComObjectType.ERRORS_MAIN_65_96);
            bool ErrorChanged = false;
            List<string> errors = null;
            if (errors_main_1_32 > 0 || errors_main_33_64 > 0 || errors_main_65_96 > 0)
            {
                errors = new List<string>();
                for (int i = 0; i < 32; i++)
                {
                    if (Bit.IsSet(errors_main_1_32, i))
                    {
                        var err_op_1_32 = this.GetComObjectValue<int>(ComObjectType.ERRORS_SUB_ERROR_INDEX, i + 1, ComObjectType.ERRORS_SUB_ERROR_0_9);
                        if (err_op_1_32 > 0)
                        {
                            for (int j=0;j<10;j++)
                            {
                                if (Bit.IsSet(err_op_1_32, j))
                                {
                                    // Both parts are padded to two digits, so main 5 with sub 0
                                    // becomes "05-00".
                                    var err = (i + 1).ToString("00") + "-" + j.ToString("00");
                                    var err_desc = err + " " + Translate("Error_" + err);
                                    if (!CurrentErrorCodes.Contains(err_desc))
                                    {                                        
                                        ErrorChanged = true;
                                    }
                                    errors.Add(err_desc);
                                }
                            }
                        }
                        else
                        {
                            // A main bit whose sub mask reads 0 ends the method at once.
                            // CurrentErrorCodes and ErrorsReported stay as they were, and the
                            // codes gathered so far are discarded.
                            return;
                        }
                    }
                    if (Bit.IsSet(errors_main_33_64, i))
                    {
                        var err_op_33_64 = this.GetComObjectValue<int>(ComObjectType.ERRORS_SUB_ERROR_INDEX, i + 33, ComObjectType.ERRORS_SUB_ERROR_0_9);
                        if (err_op_33_64 > 0)
                        {
                            for (int j = 0; j < 10; j++)
                            {
                                if (Bit.IsSet(err_op_33_64, j))
                                {
                                    var err = (i + 33).ToString("00") + "-" + j.ToString("00");
                                    var err_desc = err + " " + Translate("Error_" + err);
                                    if (!CurrentErrorCodes.Contains(err_desc))
                                    {
                                        ErrorChanged = true;
                                    }
                                    errors.Add(err_desc);
                                }
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    if (Bit.IsSet(errors_main_65_96, i))
                    {
                        var err_op_65_96 = this.GetComObjectValue<int>(ComObjectType.ERRORS_SUB_ERROR_INDEX, i + 65, ComObjectType.ERRORS_SUB_ERROR_0_9);
                        if (err_op_65_96 > 0)
                        {
                            for (int j = 0; j < 10; j++)
                            {
                                if (Bit.IsSet(err_op_65_96, j))
                                {
                                    var err = (i + 65).ToString("00") + "-" + j.ToString("00");
                                    var err_desc = err + " " + Translate("Error_" + err);
                                    if (!CurrentErrorCodes.Contains(err_desc))
                                    {
                                        ErrorChanged = true;
                                    }
                                    errors.Add(err_desc);
                                }
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                }
            }
            else
            {
                // When all three masks are 0, an empty list is reported only if codes were
                // reported before. This keeps repeated calls with no errors from raising the event
                // again.
                if (CurrentErrorCodes.Count > 0)
                {
                    //Clear old error codes
                    CurrentErrorCodes = new List<string>();
                    ErrorsReported?.Invoke(this, CurrentErrorCodes);
                }
                return;
            }

            // A change is a code that is new to CurrentErrorCodes, or a different count. The new
            // list replaces the old one and is passed to handlers as it is.
            if (ErrorChanged || CurrentErrorCodes.Count != errors.Count)
            {
                CurrentErrorCodes = errors;
                ErrorsReported?.Invoke(this, CurrentErrorCodes);
            }
        }

        /// <summary>
        /// Ramps Drehmoment until the drive starts moving. While AnfahrmomentTimer is above 0, each
        /// call only counts it down. After that, Drehmoment grows by AnfahrmomentAccel per call (in
        /// MoveForward) or shrinks by it (in any other mode) until SPEEDACTUAL reaches +1.0 or
        /// -1.0. That value is then stored as Anfahrmoment and the status becomes NORMALEND. The
        /// limit is checked before each step, so with MaxAnfahrmoment 10 and steps of 3 the
        /// sequence is 0, 3, 6, 9, 12. Both objects are written on every call, including during the
        /// countdown.
        /// </summary>
        private void DoAnfahrmomentCalculation()
        {
            var statusword = this.GetComObjectValue<uint>(ComObjectType.STATUSWORD);
            var speed_actual = this.GetComObjectValue<double>(ComObjectType.SPEEDACTUAL);
            if (AnfahrmomentTimer > 0)
            {
                AnfahrmomentTimer--;
            }
            else
            {
                // Without EndstufeAktiv in the status word the movement is stopped before the
                // ramp continues.
                if ((statusword & (uint)StatusWord.EndstufeAktiv) == 0)
                {
                    //No enabled bit
                    Movement_AnfahrenStop();
                }

                if (MovementMode == MovementMode.MoveForward)
                {
                    // Once Anfahrmoment is non-zero, the ramp no longer changes. NORMALEND also
                    // switches MovementMode to NormalStop, so later calls take the other branch,
                    // which likewise does nothing while Anfahrmoment is set.
                    if (Anfahrmoment == 0)
                    {
                        if (speed_actual >= 1.0)
                        {
                            //Wir haben anfahrgeschwindigkeit erreicht
                            Anfahrmoment = Drehmoment;
                            SetMovementStatus(MovementStatus.NORMALEND);
                        }
                        else
                        {
                            if (Drehmoment < MaxAnfahrmoment)
                            {
                                Drehmoment += AnfahrmomentAccel;
                            }
                        }
                    }
                }
                else
                {
                    if (Anfahrmoment == 0)
                    {
                        if (speed_actual <= -1.0)
                        {
                            //Wir haben anfahrgeschwindigkeit erreicht
                            Anfahrmoment = Drehmoment;
                            SetMovementStatus(MovementStatus.NORMALEND);
                        }
                        else
                        {
                            if (Drehmoment > -MaxAnfahrmoment)
                            {
                                Drehmoment -= AnfahrmomentAccel;
                            }
                        }
                    }
                }
            }
            WriteComObject(ComObjectType.DREHMOMENTSOLLWERT, Drehmoment);
            WriteComObject(ComObjectType.ANFAHRMOMENT, Drehmoment); //Unbekannt welcher Wert hier geschrieben werden muss.
        }

        /// <summary>
        /// These public members forward straight to ScriptEngine. The two handlers below raise its
        /// ScriptSignal and LogMessage events again, with this service as the sender.
        /// </summary>
        public Dictionary<int, string> LoadScript(string rawScript)
        {
            return ScriptEngine.LoadScript(rawScript);
        }
        public bool StartScript()
        {
            return ScriptEngine.StartScript();
        }
        public void StopScript()
        {
            ScriptEngine.StopScript();
        }
        public string GetScript()
        {
            return ScriptEngine.GetScript();
        }
        public void SendScriptSignal(ScriptSignal signal)
        {
            ScriptEngine.SendScriptSignal(signal);
        }
        private void ScriptEngine_ScriptSignal(ScriptEngine.ScriptEngine sender, ScriptSignal e)
        {
            ScriptSignal?.Invoke(this, e);
        }
        private void ScriptEngine_LogMessage(ScriptEngine.ScriptEngine sender, Logger.LogMessageEventArgs e)
        {
            LogScriptOutput?.Invoke(this, e);
        }

        #region Plugin Manager

        /// <summary>
        /// Every error text in GetAllErrors passes through here, using the engine's current
        /// culture.
        /// </summary>
        private string Translate(string text)
        {
            return TranslationEngine.Engine.TranslateString(text);
        }

        /// <summary>
        /// The culture is switched first, and then its two-letter name is stored under "Language"
        /// in the executable's appSettings. The key is added if it is missing and then assigned.
        /// RefreshSection makes the next ConfigurationManager.AppSettings read, as in
        /// InitializeSelectedLanguage, return the new value instead of a cached one. Errors while
        /// opening or saving are swallowed, so the culture change holds for this run even when
        /// nothing is persisted.
        /// </summary>
        private void SetSelectedLanguage(LanguageModel language)
        {
            TranslationEngine.Engine.SetCulture(language.Culture);
            try
            {
                var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (configFile.AppSettings.Settings["Language"] == null)
                {
                    configFile.AppSettings.Settings.Add("Language", language.Culture.TwoLetterISOLanguageName);
                }
                configFile.AppSettings.Settings["Language"].Value = language.Culture.TwoLetterISOLanguageName;
                try
                {
                    configFile.Save(ConfigurationSaveMode.Minimal);
                }
                catch (Exception)
                {
                }
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the language in three steps: the stored "Language" setting, then the translation
        /// engine's current culture, then the entry whose Culture.Name is "en". The first two
        /// matches are only assigned. The English fallback also goes through SetSelectedLanguage,
        /// which sets the culture and writes it to the configuration. An error while reading the
        /// setting falls through to the second step.
        /// </summary>
        private void InitializeSelectedLanguage()
        {
            LanguageModel language = null;
            try
            {
                language = Languages.FirstOrDefault(x => x.Culture.TwoLetterISOLanguageName == ConfigurationManager.AppSettings["Language"]);
                if (language != null)
                {
                    SelectedLanguage = language;
                    return;
                }
            }
            catch
            {
            }
            language = Languages.FirstOrDefault(x => x.Culture.TwoLetterISOLanguageName == TranslationEngine.Engine.CurrentCulture.TwoLetterISOLanguageName);
            if (language != null)
            {
                SelectedLanguage = language;
                return;
            }
            SelectedLanguage = Languages.FirstOrDefault(x => x.Culture.Name == "en");
            SetSelectedLanguage(SelectedLanguage);
        }
        #endregion

        /// <summary>
        /// Only STARTED marks a movement as active. Each listed end status marks it inactive, logs
        /// the change of mode and resets MovementMode to NormalStop. Any other status only updates
        /// MovementStatus.
        /// </summary>
        private void SetMovementStatus(MovementStatus Status)
        {
            MovementStatus = Status;
            switch (Status)
            {
                case MovementStatus.STARTED:
                    MovementActive = true;                    
                    break;                
                case MovementStatus.IDLE:
                case MovementStatus.NORMALEND:
                case MovementStatus.STOPPED:
                case MovementStatus.ERROR:
                case MovementStatus.OFFLINE:
                case MovementStatus.NOREFERENCE:
                case MovementStatus.NOENABLE:
                case MovementStatus.NOSWITCH:
                case MovementStatus.EXCEPTION:
                    MovementActive = false;
                    LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + MovementMode.NormalStop.ToString());
                    this.MovementMode = MovementMode.NormalStop;
                    break;
            }
        }

        /// <summary>
        /// Debug, Info, Success and Warn are written only if their flag is set in
        /// ServiceLoggingMode. When the flag is missing, the method returns before LogMessage, so a
        /// filtered message never reaches the user, even with _ReportToUser set. Error and Fatal
        /// are always written. Success goes to the Info level. An unknown type writes nothing but
        /// can still be reported to the user.
        /// </summary>
        internal void LogEvent(string _Message, int _ErrorCode = 0, bool _ReportToUser = false, LogType _EventType = LogType.Info, Exception ex = null) 
        {
            switch( _EventType )
            {
                case LogType.Debug:
                    if (ServiceLoggingMode.HasFlag(LoggingMode.Debug))
                        Logger.Log.Debug(_Message, ex);
                    else
                        return;
                    break;
                case LogType.Info:
                    if (ServiceLoggingMode.HasFlag(LoggingMode.Info))
                        Logger.Log.Info(_Message, ex);
                    else
                        return;
                    break;
                case LogType.Success:
                    if (ServiceLoggingMode.HasFlag(LoggingMode.Success))
                        Logger.Log.Info(_Message, ex);
                    else
                        return;
                    break;
                case LogType.Warn:
                    if (ServiceLoggingMode.HasFlag(LoggingMode.Warn))
                        Logger.Log.Warn(_Message, ex);
                    else
                        return;
                    break;
                case LogType.Error:
                    Logger.Log.Error(_Message, ex);
                    break;
                case LogType.Fatal:
                    Logger.Log.Fatal(_Message, ex);
                    break;
                default: break;
            }
            
            if (_ReportToUser)
            {
                LogMessage?.Invoke(this, new LogMessageEventArgs()
                {
                    Message = _Message,
                    ErrorCode = _ErrorCode,
                    ReportToUser = _ReportToUser,
                    EventType = _EventType,
                    Exception = ex
                });
            }
        }

        private void AddComObject(ComObjectType _ComObjectType, Type _InVariableType, Type _OutVariableType, ComStatusFlags _Flags = 0 , ComUnitType _OutUnitType = ComUnitType.NONE, short _Index = 0, byte _SubIndex = 0, int _Value = 0, XMLCategory _Category = XMLCategory.NOCATEGORY, ComObjectType _PointerID = 0)
        {
            // The numeric id picks the register type, and each bound is exclusive. Above 0xFF0000
            // gives None, above 0x50000 gives Profibus, above 0x10000 gives CAN, and anything else
            // gives Controller. So 0x10000 itself is Controller and 0x10001 is CAN. The thresholds
            // are checked from the highest down, so each id matches only one branch.
            if ((int)_ComObjectType > 0xFF0000)
            {
                ComObjects.Add(_ComObjectType, new ComObject(this, (int)_ComObjectType, RegisterType.None, _InVariableType, _OutVariableType, _OutUnitType, _Flags, _Index, _SubIndex, _Value, _Category, _PointerID));
            }
            else if ((int)_ComObjectType > 0x50000)
            {
                ComObjects.Add(_ComObjectType, new ComObject(this, (int)_ComObjectType, RegisterType.Profibus, _InVariableType, _OutVariableType, _OutUnitType, _Flags, _Index, _SubIndex, _Value, _Category, _PointerID));
            }
            else if ((int)_ComObjectType > 0x10000)
            {
                ComObjects.Add(_ComObjectType, new ComObject(this, (int)_ComObjectType, RegisterType.CAN, _InVariableType, _OutVariableType, _OutUnitType, _Flags, _Index, _SubIndex, _Value, _Category, _PointerID));
            }
            else
            {
                ComObjects.Add(_ComObjectType, new ComObject(this, (int)_ComObjectType, RegisterType.Controller, _InVariableType, _OutVariableType, _OutUnitType, _Flags, _Index, _SubIndex, _Value, _Category, _PointerID));
            }
        }        

        /// <summary>
        /// Bit groups are tested in order: 0x01 gives the negative numbers, 0x02 the matching
        /// positive ones, then 0x04, then 0x08 (which gives 34). If several group bits are set, the
        /// first one tested wins. Within a group, 0x40 selects the sensor variants and 0x20 the
        /// Y-Spur ones. Bit 0x10 is ignored. Examples: 0x61 gives -2, 0x22 gives 18, 0x44 gives 11.
        /// With no group bit the result is 0.
        /// </summary>
        private int GetReferenzMethode(int ReferenzFlags)
        {
            if ((ReferenzFlags & 0x01) != 0 && (ReferenzFlags & 0x40) == 0)
            {
                if ((ReferenzFlags & 0x20) == 0)
                {
                    //An TPos mit Torque abfahren
                    return -17;
                }
                else
                {
                    //Auf TPos (Y-Spur) abfahren
                    return -18;
                }
            }
            else if ((ReferenzFlags & 0x01) != 0 && (ReferenzFlags & 0x40) != 0)
            {
                if ((ReferenzFlags & 0x20) == 0)
                {
                    //Auf Sensor mit Torque abfahren
                    return -1;
                }
                else
                {
                    //Auf Sensor (Y-Spur) abfahren
                    return -2;
                }
            }
            else if ((ReferenzFlags & 0x02) != 0 && (ReferenzFlags & 0x40) == 0)
            {
                if ((ReferenzFlags & 0x20) == 0)
                {
                    //An TPos mit Torque abfahren
                    return 17;
                }
                else
                {
                    //Auf TPos (Y-Spur) abfahren
                    return 18;
                }
            }
            else if ((ReferenzFlags & 0x02) != 0 && (ReferenzFlags & 0x40) != 0)
            {
                if ((ReferenzFlags & 0x20) == 0)
                {
                    //Auf Sensor mit Torque abfahren
                    return 1;
                }
                else
                {
                    //Auf Sensor (Y-Spur) abfahren
                    return 2;
                }
            }
            else if ((ReferenzFlags & 0x04) != 0 && (ReferenzFlags & 0x40) == 0)
            {
                if ((ReferenzFlags & 0x20) == 0)
                {
                    //auf TPos mit Shift_4
                    return 27;
                }
                else
                {
                    //Auf TPos (Y-Spur) abfahren Shift_4
                    return 23;
                }
            }
            else if ((ReferenzFlags & 0x04) != 0 && (ReferenzFlags & 0x40) != 0)
            {
                if ((ReferenzFlags & 0x20) == 0)
                {
                    //Auf Sensor mit Shift_4
                    return 11;
                }
                else
                {
                    //Auf Sensor (Y-Spur) abfahren Shift_4
                    return 7;
                }
            }
            else if ((ReferenzFlags & 0x08) != 0)
            {
                return 34;
            }

            return 0;
        }

        /// <summary>
        /// Builds flags from a method number, as the counterpart of GetReferenzMethode. Every
        /// method gets exactly one of 0x20 and 0x10, and 0x40 is added for the sensor methods.
        /// Example: 18 gives 0x02 | 0x20 = 0x22, which maps back to 18, and -2 gives 0x61, which
        /// maps back to -2. Several numbers share one result: 8 and 27 both give 0x14, which maps
        /// back to 27.
        /// </summary>
        private int GetReferenzFlags(int method)
        {
            int flags = 0;
            if (method == -17 || method == -18 || method == -1 || method == -2)
            {
                //Endswitch
                flags |= 0x01;
            }
            if (method == 17 || method == 18 || method == 1 || method == 2)
            {
                //Endswitch
                flags |= 0x02;
            }
            if (method == 27 || method == 23 || method == -27 || method == -23 || method == 7 || method == 11 || method == 8 || method == 12 || method == 14 || method == 10)
            {
                //Shift_4
                flags |= 0x04;
            }
            if (method == 34)
            {
                flags |= 0x08;
            }

            if (method == 2 || method == 7 || method == 18 || method == 23 || method == -2 || method == -23 || method == 33 || method == -18)
            {
                //Y-Spur
                flags |= 0x20;
            }
            else
            {
                flags |= 0x10;
            }

            if (method == -1 || method == -2 || method == 1 || method == 2 || method == 7 || method == 11 || method == 32 || method == 33)
            {
                //Sensor
                flags |= 0x40;
            }
            return flags;
        }

        /// <summary>
        /// When GetGearboxUnitData returns null, the result is 1, so multiplying or dividing by it
        /// leaves a value unchanged.
        /// </summary>
        private double GetGearReduction(int unitnr)
        {
            var data = GetGearboxUnitData(unitnr);
            if (data != null)
            {
                return data.GearReduction;
            }
            return 1;
        }

        /// <summary>
        /// Only sets the flag that RaiseComObjectChangedEvent consults. It must be paired with
        /// ResumeUpdating, or the events held back are never raised.
        /// </summary>
        private void PauseUpdating()
        {
            IsUpdatingInhibited = true;
        }
        /// <summary>
        /// The flag is cleared before the backlog is raised, so events raised while flushing are
        /// delivered at once instead of being queued again. The backlog is taken under its lock,
        /// as another thread (the worker, or a caller disconnecting) may queue into it meanwhile.
        /// </summary>
        private void ResumeUpdating()
        {
            IsUpdatingInhibited = false;
            List<ComObjectType> backlog;
            lock (UpdateBacklog)
            {
                backlog = new List<ComObjectType>(UpdateBacklog);
                UpdateBacklog.Clear();
            }
            foreach (var objType in backlog)
            {
                RaiseComObjectChangedEvent(objType);
            }
        }

        /// <summary>
        /// StopThread is set and the connection is closed before the join, so the thread can leave
        /// its loop. After 500 ms without exiting, the thread is aborted. Any exception is
        /// swallowed, and IsDisposed is set in every case, so a later Connect returns
        /// CommandFailed. A second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (!IsDisposed)
            {
                try
                {                    
                    StopThread = true;
                    Connection?.Disconnect();
                    if (ParametrierThread != null)
                    {
                        if (!ParametrierThread.Join(500))
                        {
                            ParametrierThread.Abort();                            
                        }
                        ParametrierThread = null;
                    }                    
                }
                catch 
                {
                }
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Returns an awaitable non blocking task to resolve the service connection result. Operations might still be done in a seperate thread.
        /// </summary>
        /// <param name="ConnectURL">[Method]://[Value]</param>
        /// <returns></returns>
        public async Task<LogErrorCodes> ConnectAsync(string ConnectURL)
        {
            // Wraps the blocking Connect in TaskConverter.ToTaskAsync. ConfigureAwait(false) keeps
            // the continuation off the caller's synchronization context.
            return await TaskConverter.ToTaskAsync(() => Connect(ConnectURL)).ConfigureAwait(false);
        }

        /// <summary>
        /// Connects the service to the RALVITIA system using the requested method.
        /// </summary>
        /// <param name="ConnectURL">[Method]://[Value] or just [Value(s)] means no method is provided Port,COM port or IP to connect to <example>3,COM02,192.169.0.82,usb://3</example></param>
        public LogErrorCodes Connect(string ConnectURL)
        {
            // If the URL parses to no method, this returns ConnectionLastTryFailed without
            // touching ConnectInfo or the connection. Otherwise the parsed IP, port, COM port and
            // USB index are passed on.
            var connectionURL = ConnectionURL.Parse(ConnectURL);
            if (connectionURL.ConnectMethod == ComDeviceType.NONE)
            {
                return LogErrorCodes.ConnectionLastTryFailed;
            }
            return Connect(connectionURL.ConnectMethod, connectionURL.IP, connectionURL.Port, connectionURL.COMPort, connectionURL.USBIndex);
        }

        /// <summary>
        /// Returns an awaitable non blocking task to resolve the service connection result. Operations might still be done in a seperate thread.
        /// </summary>
        /// <param name="ConnectMethod">The connect method to use</param>
        /// <param name="UDP_IPAddress">The UDP IP address to use</param>
        /// <param name="UDP_Port">The UDP port to connect to</param>
        /// <param name="COMPort">The COM port to connect to</param>
        /// <param name="USBIndex">The USB index to use</param>
        /// <returns></returns>
        public async Task<LogErrorCodes> ConnectAsync(ComDeviceType ConnectMethod = ComDeviceType.AUTO, string UDP_IPAddress = "192.168.0.82", int UDP_Port = 8802, string COMPort = "AUTO", int USBIndex = 0)
        {
            return await TaskConverter.ToTaskAsync(() => Connect(ConnectMethod, UDP_IPAddress, UDP_Port, COMPort, USBIndex)).ConfigureAwait(false);
        }

        /// <summary>
        /// Connects the service to the RALVITIA system using the requested method.
        /// </summary>
        /// <param name="ConnectMethod">The connect method to use</param>
        /// <param name="UDP_IPAddress">The UDP IP address to use</param>
        /// <param name="UDP_Port">The UDP port to connect to</param>
        /// <param name="COMPort">The COM port to connect to</param>
        /// <param name="USBIndex">The USB index to use</param>
        public LogErrorCodes Connect(ComDeviceType ConnectMethod = ComDeviceType.AUTO, string UDP_IPAddress = "192.168.0.82", int UDP_Port = 8802, string COMPort = "AUTO", int USBIndex = 0)
        {
            // After Dispose, every call fails at once, without starting a thread.
            if (IsDisposed)
            {
                return LogErrorCodes.CommandFailed;
            }

            ReStartThread();
           
            // When this condition holds, ComStatus is set to OFFLINE before the link is dropped.
            // That lets the step below move the status to TRYCONNECTION so the wait loop runs.
            if (this.ComStatus == ComStatus.CONNECTED && ConnectInfo.ConnectMethod != ConnectMethod || ConnectInfo.ConnectMethod != ComDeviceType.NONE ||
                (ConnectInfo.ConnectMethod == ComDeviceType.UDP && (ConnectInfo.IP != UDP_IPAddress || ConnectInfo.Port != UDP_Port)) ||
                (ConnectInfo.ConnectMethod == ComDeviceType.RS232 && ConnectInfo.COMPort != COMPort) ||
                (ConnectInfo.ConnectMethod == ComDeviceType.USB && ConnectInfo.USBIndex != USBIndex) ||
                (ConnectInfo.ConnectMethod == ComDeviceType.AUTO && (ConnectInfo.IP != UDP_IPAddress || ConnectInfo.Port != UDP_Port || ConnectInfo.USBIndex != USBIndex || ConnectInfo.COMPort != COMPort)))
            {
                //Disconnect first
                ComStatus = ComStatus.OFFLINE;
                Connection.Disconnect();
            }   
           
            // When NONE is requested, only the method is restored from LastTriedDevice. The
            // address fields in ConnectInfo keep their earlier values, while the Connection
            // setters below still take this call's arguments.
            if (ConnectMethod != ComDeviceType.NONE)
            {
                LastTriedDevice = ConnectMethod;
                ConnectInfo.ConnectMethod = ConnectMethod;
                ConnectInfo.IP = UDP_IPAddress;
                ConnectInfo.Port = UDP_Port;
                ConnectInfo.COMPort = COMPort;
                ConnectInfo.USBIndex = USBIndex;
            }
            else
            {
                ConnectInfo.ConnectMethod = LastTriedDevice;
            }

            // NONE here means nothing has been tried before, so there is nothing to connect with.
            if (ConnectInfo.ConnectMethod == ComDeviceType.NONE)
            {
                return LogErrorCodes.ConnectionAttemptFailed;
            }

            // All three transports are configured whatever the method is, so AUTO has every target
            // available.
            Connection.SetRS232Port(COMPort);
            Connection.SetUDPIPAddress(UDP_IPAddress, UDP_Port);
            Connection.SetUSBIndex(USBIndex);
            ConnectionAttempts = 0;
            
            // Only OFFLINE moves to TRYCONNECTION. If the status is already CONNECTED, the wait
            // loop is skipped and OK is returned at once.
            if (ComStatus == ComStatus.OFFLINE)
            {
                ComStatus = ComStatus.TRYCONNECTION;
            }

            string msg = "";
            // Methods other than the four listed leave the message empty.
            switch (ConnectInfo.ConnectMethod)
            {
                case ComDeviceType.AUTO:
                    msg = "USB: " + USBIndex.ToString() + "|Serial: " + COMPort + "|UDP: " + UDP_IPAddress + ":" + UDP_Port;
                    break;
                case ComDeviceType.RS232:
                    msg = "Serial: " + COMPort;
                    break;
                case ComDeviceType.UDP:
                    msg = "UDP: " + UDP_IPAddress + ":" + UDP_Port;
                    break;
                case ComDeviceType.USB:
                    msg = "USB: " + USBIndex.ToString();
                    break;
            }
            LogEvent("Connecting to RALVITIA via: " + msg, _ErrorCode : (int)LogErrorCodes.ConnectionAttempt);

            // Polls every 50 ms. The loop ends early only when ComStatus is changed elsewhere
            // while it sleeps. CONNECTED gives OK, still being in TRYCONNECTION after
            // CONNECT_TIMEOUT gives CommandTimeout, and any other status gives
            // ConnectionAttemptFailed.
            var connectStarted = DateTime.UtcNow;
            while (ComStatus == ComStatus.TRYCONNECTION && (DateTime.UtcNow - connectStarted).TotalMilliseconds < ObjectService.CONNECT_TIMEOUT)
            {
                Thread.Sleep(50);
            }
            if (this.ComStatus == ComStatus.CONNECTED)
            {
			   return LogErrorCodes.OK;
            }

            if (this.ComStatus == ComStatus.TRYCONNECTION)
            {
               return LogErrorCodes.CommandTimeout; 
            }
            return LogErrorCodes.ConnectionAttemptFailed;
        }        

        /// <summary>
        /// Grace terminates all connections made. Event if no connection was established the async for files etc & log to files.
        /// </summary>
        /// <returns></returns>
        public async Task<LogErrorCodes> DisconnectAsync()
        {
            // Wraps the blocking Disconnect in TaskConverter.ToTaskAsync, like ConnectAsync.
            return await TaskConverter.ToTaskAsync(() => Disconnect()).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Grace terminates all connections made. Event if no connection was established the async for files etc & log to files.
        /// </summary>        
        public LogErrorCodes Disconnect()
        { 
            // RestoreObjects runs while the connection is still open, before
            // OnStopConnection(true) closes it, raises Disconnected and clears the cache. The
            // thread gets 500 ms to exit. If it does not, or anything throws, the result is
            // CommandTimeout and ParametrierThread keeps its reference. Unlike Dispose, the thread
            // is not aborted here.
            RestoreObjects();            
            OnStopConnection(true);            
            try
            {
                StopThread = true;
                if (ParametrierThread != null)
                {
                    if (!ParametrierThread.Join(500))
                    {
                        throw new Exception("ParametrierThread.Join timed out.");
                    }
                    ParametrierThread = null;
                }
            }
            catch 
            {
                return LogErrorCodes.CommandTimeout;
            }
            return LogErrorCodes.OK;
        }

        /// <summary>
        /// Returns the local version of the xml data. To load the version of the running system connect first then ask for this no need to be online controller is used        
        /// </summary>
        /// <returns></returns>
        public int GetProductXMLVersion()
        {
            // Reads only the loaded product catalog. No controller access is needed.
            return itemProducts.FileVersion;
        }

        /// <summary>
        /// Returns supported motor data
        /// </summary>
        /// <returns></returns>
        public List<MotorData> GetMotorList()
        {
            // Each entry is cloned, so callers can change the returned items without touching the
            // catalog. The other list getters below follow the same pattern.
            List<MotorData> motors = new List<MotorData>();
            foreach (var c in itemProducts.MotorList)
            {
                motors.Add(c.Clone());
            }
            return motors;
        }

        /// <summary>
        /// Returns supported sensor data
        /// </summary>
        /// <returns></returns>
        public List<TempSensorData> GetTempSensorList()
        {
            List<TempSensorData> sensors = new List<TempSensorData>();
            foreach (var c in itemProducts.SensorList)
            {
                sensors.Add(c.Clone());
            }
            return sensors;
        }

        /// <summary>
        /// Returns supported limit switch data.
        /// </summary>
        /// <returns></returns>
        public List<LimitSwitchData> GetLimitSwitchList()
        {
            List<LimitSwitchData> limitSwitches = new List<LimitSwitchData>();
            foreach (var c in itemProducts.LimitSwitchList)
            {
                limitSwitches.Add(c.Clone());
            }
            return limitSwitches;
        }

        /// <summary>
        /// Returns supported module data.
        /// </summary>
        /// <returns></returns>
        public List<ModuleData> GetModuleList()
        {
            List<ModuleData> modules = new List<ModuleData>();
            foreach (var c in itemProducts.ModuleList)
            {
                modules.Add(c.Clone());
            }
            return modules;
        }

        /// <summary>
        /// Returns supported controller data.
        /// </summary>
        /// <returns></returns>
        public List<ControllerData> GetControllerList()
        {
            List<ControllerData> controllers = new List<ControllerData>();
            foreach (var c in itemProducts.ControllerList)
            {
                controllers.Add(c.Clone());
            }
            return controllers;
        }

        /// <summary>
        /// Returns supported linear unit data
        /// </summary>
        /// <returns></returns>
        public List<LinearUnitData> GetLinearUnitList()
        {
            List<LinearUnitData> linearunits = new List<LinearUnitData>();
            foreach (var c in itemProducts.LinearUnitList)
            {
                linearunits.Add(c.Clone());
            }
            return linearunits;
        }

        /// <summary>
        /// Returns supported gearbox units
        /// </summary>
        /// <returns></returns>
        public List<GearboxUnitData> GetGearboxList()
        {
            List<GearboxUnitData> data = new List<GearboxUnitData>();
            foreach (var c in itemProducts.GearboxUnitList)
            {
                data.Add(c.Clone());
            }
            return data;
        }

        /// <summary>
        /// Returns the data for the given motor product number
        /// </summary>
        /// <param name="MotorNr"></param>
        /// <returns></returns>
        public MotorData GetMotorData(int MotorNr)
        {
            try
            {
                // Returns a clone of the first motor with this product number. The result is null
                // when no motor matches or when the query throws.
                var all = itemProducts.MotorList.Where(x => x.ProductNumber == MotorNr);
                if (all.Count() > 0)
                {
                    return all.First().Clone();
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }        
    }
}

using System;
using System.Windows;
using System.Threading;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Item.Logger;
using log4net;

namespace Item.Ralvitia.ObjectService
{
    public sealed partial class ObjectService : IObjectService, IDisposable
    {

        #region Public Functions

        /// <summary>
        /// Set successor mode for a position and writes it into the controller
        /// </summary>
        public LogErrorCodes SetPositionSuccessorMode(int PositionIndex, SuccessorMode mode)
        {
            PositionInfo pos = null;
            LogErrorCodes ret = LogErrorCodes.OK;
            lock (PointerAccessLocker)
            {
                pos = GetCachedPosition(PositionIndex);
                // A non-zero result means the pointer was not set, so nothing is written and
                // nothing is raised.
                if (WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex) != 0)
                {
                    return LogErrorCodes.NoWrite_ErrorReturned;
                }

                // Re-read the controlword only after POSITIONPOINTER has selected this position;
                // both steps stay under PointerAccessLocker so another caller cannot move the
                // pointer in between.
                uint controlword = GetComObjectValue<uint>(ComObjectType.POSITIONCONTROLWORD);
                // A scratch PositionInfo is used only to merge the new successor mode into the raw
                // controlword without touching the other bits.
                var info = new PositionInfo(TotalFeedConstant);
                info.Controlword = (PositionControlword)controlword;
                info.SuccessorMode = mode;
                controlword = info.ControlwordInt32;  
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONCONTROLWORD, controlword));
                // The cached entry gets the new controlword even when the write reported an error,
                // so the cache can differ from the controller until its next full read.
                pos.ControlwordInt32 = controlword;
            }
            // The event runs outside the lock and gets a clone, so handlers can neither block
            // pointer access nor change the cached entry.
            PositionChanged?.Invoke(this, pos.Clone());
            return ret;
        }

        /// <summary>
        /// Asynchronously reads all information about the specified position
        /// </summary>
        public async Task<PositionInfo> ReadPositionAsync(int PositionIndex)
        {
            return await TaskConverter.ToTaskAsync(() => ReadPosition(PositionIndex));
        }

        /// <summary>
        /// Reads all information about the specified position
        /// </summary>
        public PositionInfo ReadPosition(int PositionIndex)
        {
            PositionInfo cached = GetCachedPosition(PositionIndex);

            // The cache counts as fresh for CacheValidIntervalInMins after the last complete read.
            // A never-read entry has a LastReadCompletely far in the past, so it goes to the
            // controller.
            if ((DateTime.UtcNow - cached.LastReadCompletely).TotalMinutes < CacheValidIntervalInMins)
            {
                return cached.Clone();
            }

            return GetPositionFromController(PositionIndex);
        }

        /// <summary>
        /// Asynchronously reads information about the specified position if valid. Otherwise returns null.
        /// </summary>
        public async Task<PositionInfo> ReadPositionIfValidAsync(int PositionIndex)
        {
            return await TaskConverter.ToTaskAsync(() => ReadPositionIfValid(PositionIndex));
        }

        /// <summary>
        /// Reads information about the specified position if valid. Otherwise returns null.
        /// </summary>
        public PositionInfo ReadPositionIfValid(int PositionIndex)
        {
            // Same freshness rule as ReadPosition, but an invalid cached position returns null
            // instead of a copy.
            var cached = GetCachedPosition(PositionIndex);
            if ((DateTime.UtcNow - cached.LastReadCompletely).TotalMinutes < CacheValidIntervalInMins)
            {
                if (cached.IsInvalid)
                {
                    return null;
                }
                else
                {
                    return cached.Clone();
                }
            }

            lock (PointerAccessLocker)
            {
                if (WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex) != 0)
                {
                    return null;
                }

                // Only the end position is read first, to decide whether the full and slower read
                // is needed at all.
                cached.Endpos = ReadComObjectFromController_Internal(ComObjectType.POSITIONENDH).GetValue<double>();
                cached.LastReadEndpos = DateTime.UtcNow;
                // An end position of exactly 0 is taken as an unused position, and it returns null
                // without a full read. LastReadEndpos is still updated, so IsPositionValid will
                // use this value.
                if (cached.Endpos == 0)
                {
                    return null;
                }
                return GetPositionFromController(PositionIndex);
            }
        }

        /// <summary>
        /// Asynchronously checks if the position is valid or the invalid bit in the controlword is set. 
        /// </summary>
        public async Task<bool> IsPositionValidAsync(int PositionIndex)
        {
            return await TaskConverter.ToTaskAsync(() => IsPositionValid(PositionIndex)).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks if the position is valid or the invalid bit in the controlword is set.
        /// </summary>
        public bool IsPositionValid(int PositionIndex)
        {
            PositionInfo info = GetCachedPosition(PositionIndex);
            // This uses LastReadEndpos rather than LastReadCompletely, so a recent
            // end-position-only read from ReadPositionIfValid is enough to answer.
            if ((DateTime.UtcNow - info.LastReadEndpos).TotalMinutes < CacheValidIntervalInMins)
            {
                return !info.IsInvalid;
            }

            return GetIsPositionValidFromController(PositionIndex);
        }

        /// <returns>A list containing the indexes of all positions, which are pointing at the position passed on. An empty list if none are pointing.</returns>
        public async Task<List<int>> GetReferencingPositionsAsync(int PositionIndex, bool IncludeInvalidPositions = false)
        {
            return await TaskConverter.ToTaskAsync(() => GetReferencingPositions(PositionIndex, IncludeInvalidPositions)).ConfigureAwait(false);
        }

        /// <returns>A list containing the indexes of all positions, which are pointing at the position passed on. An empty list if none are pointing.</returns>
        public List<int> GetReferencingPositions(int PositionIndex, bool IncludeInvalidPositions = false)
        {
            var ret = new List<int>();
            // This runs over every position from 0 to MAXPOSITIONS-1. Each call can hit the
            // controller when the cache is stale, so a cold cache costs at least one read per
            // position.
            for(int index = 0; index < MAXPOSITIONS; index++)
            {
                var successors = GetPositionSuccessors(index);
                // A position counts when either its principal or its alternate successor points at
                // PositionIndex. The int is compared to the uint successors, so a negative index
                // never matches.
                if (successors.Item1 == PositionIndex || successors.Item2 == PositionIndex)
                {
                    // The validity check runs only for matches, which keeps controller reads down.
                    if (IncludeInvalidPositions || IsPositionValid(index))
                    {
                        ret.Add(index);
                    }
                            
                }
            }
            return ret;
        }



        /// <returns>A tuple containing the positions principle and alternate successor</returns>
        public async Task<Tuple<uint, uint>> GetPositionSuccessorsAsync(int PositionIndex)
        {
            return await TaskConverter.ToTaskAsync(() => GetPositionSuccessors(PositionIndex)).ConfigureAwait(false);
        }

        /// <returns>A tuple containing the positions principle and alternate successor</returns>
        public Tuple<uint, uint> GetPositionSuccessors(int PositionIndex)
        {
            var cached = GetCachedPosition(PositionIndex);
            if ((DateTime.UtcNow - cached.LastReadSuccessor).TotalMinutes < CacheValidIntervalInMins)
            {
                return new Tuple<uint, uint>(cached.Successor1, cached.Successor2);
            }
            return GetPositionSuccessorsFromController(PositionIndex);
        }

        /// <summary>
        /// Asynchronously gets the value from the ComObject as the type specified. ComObject type and requested type must match!
        /// </summary>
        public async Task<T> GetComObjectValueAsync<T>(ComObjectType ObjectType)
        {
            return await TaskConverter.ToTaskAsync(() => GetComObjectValue<T>(ObjectType)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a ComObject's value as used in Motionsoft without the output unit applied. ComObject type and requested type must match!
        /// </summary>
        public T GetComObjectValue<T>(ComObjectType ObjectType)
        {
            ComObject obj = ReadComObjectFromController_Internal(ObjectType);
            if (obj == null)
            {
                // When the read fails, this returns default(T), which a caller cannot tell apart
                // from a real zero.
                return default(T);
            }
            return obj.GetValue<T>();
        }

        /// <summary>
        /// Asynchronously gets the value from the ComObject as the type specified in <see cref="ComObjectValue.Type"/>.
        /// </summary>
        public async Task<object> GetComObjectValueAsync(ComObjectType ObjectType)
        {
            return await TaskConverter.ToTaskAsync(() => GetComObjectValue(ObjectType)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a ComObject's value as used in Motionsoft without the output unit applied, 
        /// </summary>
        public object GetComObjectValue(ComObjectType ObjectType)
        {
            ComObject obj = ReadComObjectFromController_Internal(ObjectType);
            if (obj == null)
            {
                return null;
            }
            return obj.GetValue();
        }

        /// <summary>
        /// Asynchronously gets the value from the ComObject  as the type specified. Takes care of unit conversion and read/write serialization if necessary. ComObject type and requested type must match!
        /// </summary>
        public async Task<T> GetComObjectValueAsync<T>(ComObjectType ObjectType, ComUnitType Type)
        {
            return await TaskConverter.ToTaskAsync(() => GetComObjectValue<T>(ObjectType, Type)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a ComObject's value as used in Motionsoft with the specified Output unit applied.
        /// </summary>
        public T GetComObjectValue<T>(ComObjectType ObjectType, ComUnitType Type)
        {
            ComObject obj = ReadComObjectFromController_Internal(ObjectType);
            if (obj == null)
            {
                return default(T);
            }

            T value;
            // Unit conversion switches the shared object's output unit for a moment and then
            // restores it. This is not locked, so a parallel reader of the same object may see the
            // temporary unit.
            if (Type != obj.OutUnitType)
            {
                ComUnitType oldType = obj.OutUnitType;
                obj.SetUnitType(Type);
                value = obj.GetValue<T>();
                obj.SetUnitType(oldType);
            }
            else
            {
                value = obj.GetValue<T>();
            }
            return value;
        }

        /// <summary>
        /// Asynchronously gets a ComObject's value as a custom formatted string
        /// </summary>
        public async Task<string> GetComObjectTextAsync(ComObjectType ObjectType)
        {
            return await TaskConverter.ToTaskAsync(() => GetComObjectText(ObjectType)).ConfigureAwait(false);
        }


        /// <summary>
        /// Returns a ComObject's value as a custom formatted string 
        /// </summary>
        public string GetComObjectText(ComObjectType ObjectType)
        {
            ComObject obj = ReadComObjectFromController_Internal(ObjectType);
            if (obj == null)
            {
                return "";
            }
            return obj.ToString();
        }

        /// <summary>
        /// Asynchronously a ComObject pointing at another ComObjectType by using an index
        /// </summary>
        public async Task<object> GetComObjectValueAsync(ComObjectType ObjectIndex, int index, ComObjectType ObjectNr)
        {
            return await TaskConverter.ToTaskAsync(() => GetComObjectValue(ObjectIndex, index, ObjectNr)).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets a ComObject pointing at another ComObjectType by using an index
        /// </summary>
        public object GetComObjectValue(ComObjectType ObjectIndex, int index, ComObjectType ObjectNr)
        {
            // The pointer write and the dependent read must stay under one lock, or another thread
            // could re-point between them.
            lock (PointerAccessLocker)
            {
                // If ObjectIndex is not a known pointer object, no pointer is written, and the
                // read below returns whatever the pointer currently selects.
                if (ComObjects.ContainsKey(ObjectIndex))
                {
                    if (WriteComObject(ComObjects[ObjectIndex], index) != 0)
                    {
                        return null;
                    }
                }

                ComObject cOb = ReadComObjectFromController_Internal(ObjectNr);

                if (cOb == null)
                {
                    return null;
                }


                return cOb.GetValue();
            }
        }

        /// <summary>
        /// Asynchronously gets the value from a ComObject pointing at another ComObjectType by using an index
        /// </summary>
        public async Task<T> GetComObjectValueAsync<T>(ComObjectType ObjectIndex, int index, ComObjectType ObjectType)
        {
            return await TaskConverter.ToTaskAsync(() => GetComObjectValue<T>(ObjectIndex, index, ObjectType)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a ComObject pointing at another ComObjectType by using an index
        /// </summary>
        public T GetComObjectValue<T>(ComObjectType ObjectIndex, int index, ComObjectType ObjectType)
        {
            lock (PointerAccessLocker)
            {
                if (ComObjects.ContainsKey(ObjectIndex))
                {
                    if (WriteComObject(ComObjects[ObjectIndex], index) != 0)
                    {
                        return default(T);
                    }
                }

                ComObject cOb = ReadComObjectFromController_Internal(ObjectType);

                if (cOb == null)
                {
                    return default(T);
                }


                return cOb.GetValue<T>();
            }
        }

        /// <summary>
        /// Asynchronously gets a ComObject pointing at another ComObjectType by using an index as a formatted string value
        /// </summary>
        public async Task<string> GetComObjectTextAsync(ComObjectType ObjectIndex, int index, ComObjectType ObjectType)
        {
            return await TaskConverter.ToTaskAsync(() => GetComObjectText(ObjectIndex, index, ObjectType)).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets a ComObject pointing at another ComObjectType by using an index as a formatted sting value
        /// </summary>
        public string GetComObjectText(ComObjectType ObjectIndex, int index, ComObjectType ObjectType)
        {
            lock (PointerAccessLocker)
            {
                if (ComObjects.ContainsKey(ObjectIndex))
                {
                    if (WriteComObject(ComObjects[ObjectIndex], index) != 0)
                    {
                        return "";
                    }
                }

                ComObject cOb = ReadComObjectFromController_Internal(ObjectType);

                if (cOb == null)
                {
                    return "";
                }


                return cOb.ToString();
            }
        }

        /// <summary>
        /// Asynchroousl reads the raw value from an ComObject index and subindex (if it exists)
        /// </summary>
        public async Task<int> GetComObjectValueAsync(int Index, int SubIndex)
        {
            return await TaskConverter.ToTaskAsync(() => GetComObjectValue(Index, SubIndex)).ConfigureAwait(false);
        }

        /// <summary>
        /// Directly reads a raw value from an ComObject by specifying its index and subindex. Your problem if you get you wrong data....
        /// </summary>
        public int GetComObjectValue(int Index, int SubIndex)
        {
            RegisterType type = RegisterType.Controller;
            // Indexes from 4096 (0x1000) upward are taken as CAN registers, and lower ones as
            // controller registers.
            if (Index >= 4096)
            {
                type = RegisterType.CAN;
            }

            int value = 0;
            int ret = Connection.ReadComObjectFromController(type, 'R', Index, SubIndex, ref value);
            // Results from the connection: 1 means success, 0 means the connection failed, 2 means
            // the controller returned an error, and 3 means an unspecified error with an error
            // value. Every failure returns 0.
            if (ret == 1)
            {
                LogEvent(string.Format("Read: {0}|{1} = {2:0.#}", Index.ToString(), SubIndex.ToString(), value.ToString()), (int)LogErrorCodes.ReadCompleted, false, Logger.LogType.Debug);
                return value;
            }
            else if (ret == 0)
            {
                // Reads are expected to fail while disconnected, so they are logged only when a
                // connection is supposed to exist.
                if (IsConnected) // don't report error when not connected - this is normal
                    LogEvent($"ComObject: 0x{Index:X4}:{SubIndex} - Unable to read - Connection failed", (int)LogErrorCodes.NoRead_ConnectionFailed, true, Logger.LogType.Error);
            }
            else if (ret == 2)
            {
                ComError error = (ComError)GetConnectionErrorValue();
                LogEvent($"ComObject: 0x{Index:X4}:{SubIndex} - Unable to read - Error: {error.ToString()}", (int)LogErrorCodes.NoRead_ErrorReturned, true, Logger.LogType.Error);
            }
            else if (ret == 3)
            {
                ComError error = (ComError)GetConnectionErrorValue();
                LogEvent($"ComObject: 0x{Index:X4}:{SubIndex} - Unable to read - Unknown error: {error.ToString()}", (int)LogErrorCodes.NoRead_UnknownError, true, Logger.LogType.Error);
            }
            else
            {
                LogEvent($"ComObject: 0x{Index:X4}:{SubIndex} - Unable to read - Unknown error.", (int)LogErrorCodes.NoRead_UnknownError, true, Logger.LogType.Error);
            }
            return 0;
        }

        /// <summary>
        /// Returns the unit of a ComObject (with infos like ^)
        /// </summary>
        public string GetComObjectUnit(ComObjectType ObjectNr)
        {
            ComObject obj = Get(ObjectNr);

            if (obj != null)
            {
                return ComObject.GetUnit(obj.OutUnitType, true);
            }
            return "";
        }

        /// <summary>
        /// Asynchronously reads an entire ComObject's data from the controller
        /// </summary>
        public async Task<ComObjectValue> GetComObjectAsync(ComObjectType ObjectType)
        {
            return await TaskConverter.ToTaskAsync(() => GetComObject(ObjectType)).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads an entire ComObject's data from the controller
        /// </summary>
        public ComObjectValue GetComObject(ComObjectType ObjectType)
        {
            // Null when the object is unknown, as the other getters return a default value then.
            return ReadComObjectFromController_Internal(ObjectType)?.Clone();
        }

        /// <summary>
        /// Subscribes to a set of values, which are cached persistently within the ControllerService and are read from the controller in set intervals.
        /// This prevents delays in retrieving the data and does not interfere with other operations by improving the reading/writing queue for ComObjects.
        /// The interval and priority are adjustable in the SubscriptionRequest.
        /// </summary>
        public void Subscribe(List<SubscriptionRequest> RequestedSubscriptions)
        {
            foreach (var sub in RequestedSubscriptions)
            {
                Subscribe(sub);
            }
        }

        /// <summary>
        /// Unsubscribes to a set of ComObjects within the ControllerService and are read from the controller in set intervals.
        /// </summary>
        public void Unsubscribe(List<ComObjectType> ComObjectList)
        {
            foreach (var comObjectType in ComObjectList)
            {
                Unsubscribe(comObjectType);
            }
        }

        /// <summary>
        /// Subscribes to a set of values, which are cached persistently within the ControllerService and are read from the controller in set intervals.
        /// This prevents delays in retrieving the data and does not interfere with other operations by improving the reading/writing queue for ComObjects.
        /// The interval and priority are adjustable in the SubscriptionRequest.
        /// </summary>
        public void Subscribe(SubscriptionRequest RequestedSubscription)
        {
            lock (SubscriptionLocker)
            {
                RequestedSubscription.ComObjectPtr = Get(RequestedSubscription.ComObject);

                // A POSL object is the low half of a position pair. The subscription moves to the
                // object just before it in the enum, so the pair is updated through that entry.
                // An unknown type has no object and is skipped by the null check below.
                if (RequestedSubscription.ComObjectPtr?.OutUnitType == ComUnitType.POSL)
                {
                    RequestedSubscription.ComObject--;
                    RequestedSubscription.ComObjectPtr = Get(RequestedSubscription.ComObject);
                }
                if (RequestedSubscription.ComObjectPtr != null)
                {                   
                    SubscribedComObjects[RequestedSubscription.ComObject] = RequestedSubscription;
                    // The queue keeps one entry per object. Subscribing again only replaces the
                    // request, which holds the interval and priority.
                    if (!SubscribedComObjectQueue.Contains(RequestedSubscription.ComObject))
                    {
                        SubscribedComObjectQueue.Add(RequestedSubscription.ComObject);
                    }
                }              
            }
        }

        /// <summary>
        /// Unsubscribes a ComObject from the update cycle 
        /// </summary>
        public void Unsubscribe(ComObjectType ComObject)
        {
            lock (SubscriptionLocker)
            {
                SubscribedComObjects.Remove(ComObject);
                SubscribedComObjectQueue.Remove(ComObject);
                // The round-robin cursor is reset because removing an entry can shift the queue
                // and leave the cursor past the end.
                NextUpdatedSubscribedComObject = 0;
            }
        }

        /// <summary>
        /// Determines if a ComObject is already subscribed to
        /// </summary>
        public bool IsSubscribed(ComObjectType ComObject)
        {
            lock (SubscriptionLocker)
            {
                return SubscribedComObjects.ContainsKey(ComObject);
            }            
        }

        /// <summary>
        /// Subscribes to periodic controller updates. Automatically retrieves new data on a set interval. 
        /// The event <see cref="ObjectService.TelegramUpdated"/> is called when data has been updated.
        /// </summary>
        public void SubscribeToTelegram()
        {
            SubscribedToTelegram = true;
        }

        /// <summary>
        /// Unsubscribes from periodic controller updates.
        /// </summary>
        public void UnsubscribeFromTelegram()
        {
            SubscribedToTelegram = false;
        }

        /// <summary>
        /// Asynchronously loads configuration, controller and application settings plus position data
        /// </summary>
        public async Task<LogErrorCodes> LoadiMSiMDFileAsync(string Filename, bool ProductInfo = true, bool ControllerSettings = true, bool Positions = true)
        {
            return await TaskConverter.ToTaskAsync(() => LoadiMSiMDFile(Filename, ProductInfo, ControllerSettings, Positions)).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads configuration, controller and application settings plus position data
        /// </summary>
        public LogErrorCodes LoadiMSiMDFile(string Filename, bool ProductInfo = true, bool ControllerSettings = true, bool Positions = true)
        {
            double Version = IdentifyIMDVersion(Filename);
            // When no version is found, the file is parsed with the newest format.
            if(Version == -1)
            {
                LogEvent("LoadConfigurationFile failed - Version not detected. Defaulting to newest supported version and trying to import.", (int)LogErrorCodes.IMD_IMS_Read_VersionNotDetected, true, Logger.LogType.Warn);
                Version = 9999999;
            }

            LogErrorCodes RetCode = LogErrorCodes.OK;
            // Only version 1 has its own path. Every other value, including 9999999 and fractional
            // versions truncated by the int cast, goes to the V2 reader.
            switch ((int)Version)
            {
                case 1:
                    {
                        IMDFile_V1 Data;

                        RetCode = IMDFile_V1.DeserializeFromXML(this, Filename, out Data);

                        if(RetCode == LogErrorCodes.OK && Data != null)
                        {
                            RetCode = ProcessIMDv1Data(Data, ProductInfo, ControllerSettings, Positions);
                        }
                        break;
                    }
                default:
                    {
                        IMDFile_V2 Data;
                        RetCode = IMDFile_V2.DeserializeFromXML(this, Filename, out Data);
                        // The project name and comment are taken even when deserialization
                        // reported an error, as long as some data came back.
                        if(Data != null)
                        {
                            ProjectName = Data.Project.name;
                            ProjectComment = Data.Project.comment;
                        }

                        if (RetCode == LogErrorCodes.OK && Data != null)
                        {                
                            RetCode = ProcessIMDv2Data(Data, ProductInfo, ControllerSettings, Positions);
                        }
                        break;
                    }
            }

            return RetCode;
        }


        /// <summary>
        /// Asynchronously saves configuration 
        /// </summary>
        public async Task<LogErrorCodes> SaveiMSiMDFileAsync(string Filename, int Version = 2)
        {
            return await TaskConverter.ToTaskAsync(() => SaveiMSiMDFile(Filename, Version)).ConfigureAwait(false);
        }

        /// <summary>
        /// Saves configuration 
        /// </summary>
        public LogErrorCodes SaveiMSiMDFile(string Filename, int Version = 2)
        {
            // Update all known COM objects; nothing is saved when that read fails.
            LogErrorCodes RetCode = LoadAllComObjectsFromController(true);
            if (RetCode != LogErrorCodes.OK)
            {
                return RetCode;
            }
            switch (Version)
            {
                case 1:
                    {
                        RetCode = IMDFile_V1.SerializeCurrentStateToXML(this, Filename);
                        break;
                    }
                case 2:
                    {
                        RetCode = IMDFile_V2.SerializeCurrentStateToXML(this, Filename);
                        break;
                    }
                default:
                    {
                        LogEvent($"SaveConfigurationFile failed - Version not supported. Defaulting to newest supported version and saving.", (int)LogErrorCodes.IMD_IMS_Write_UnsupportedVersion, true, Logger.LogType.Warn);
                        RetCode = IMDFile_V2.SerializeCurrentStateToXML(this, Filename);
                        // An unsupported version still saves as V2. The distinct code tells the
                        // caller the file format differs from the one requested.
                        if(RetCode == LogErrorCodes.OK)
                        {
                            return LogErrorCodes.IMD_IMS_Write_UnsupportedVersion;
                        }
                        break;
                    }
            }

            return RetCode;
        }

        /// <summary>
        /// Asynchronously reads contents of IMS/IMD file on an SD-Card
        /// </summary>
        public async Task<LogErrorCodes> ReadFromSDCardAsync()
        {
            return await TaskConverter.ToTaskAsync(() => ReadFromSDCard()).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads contents of IMS/IMD file on an SD-CArd
        /// </summary>
        public LogErrorCodes ReadFromSDCard()
        {
           return SendDeviceCommandToController(RalvitiaCmd.ReadFromSD);
        }


        /// <summary>
        /// Asynchronously saves a configuration and position data to an SD-Card
        /// </summary>
        public async Task<LogErrorCodes> SaveToSDCardAsync()
        {
            return await TaskConverter.ToTaskAsync(() => SaveToSDCard()).ConfigureAwait(false);
        }

        /// <summary>
        /// Saves a configuration and position data to an SD-Card
        /// </summary>
        public LogErrorCodes SaveToSDCard()
        {
            return SendDeviceCommandToController(RalvitiaCmd.SaveToSD);
        }

        /// <summary>
        /// Asynchronous firmware download. Controls data flow towards the controller and cancels download if requested.
        /// </summary>
        /// <param name="Control"> Set to 0 to continue downloading, to -1 to cancel downloading.
        /// Upon success value is set to the current line to be sent. Defaults to 0 upon download end/cancel</param>
        public int FirmwareDownloadControl(int Control)
        {
            // 0 polls the progress, and a negative value asks for cancellation. Positive values do
            // nothing and return 0.
            if (Control == 0)
            {
                return DownloadLineCnt;
            }
            else if (Control < 0)
            {
                this.DownloadCancelled = true;
            }

            return 0;
        }

        /// <summary>
        /// Downloads a firmware file to the unit. The download can also be controlled by using the FirmwareDownloadControl method
        /// </summary>
        /// <param name="Filename">Full path to firmware file</param>
        public int FirmwareDownload(string Filename)
        {
            // Background updating is paused so that no polling traffic mixes with the S-record
            // stream. It resumes on every exit path below.
            PauseUpdating();

            int retVal = 0;

            try
            {
                DownloadLineCnt = 0;
                this.DownloadCancelled = false;
                bool SwitchedBaudrateBefore = false;
                using (StreamReader sr = new StreamReader(Filename))
                {
                    if(ConnectInfo.ConnectMethod == ComDeviceType.UDP)
                    {
                        Connection.SetUDPForwardMessageMode(true);
                    }

                    string inputLine;
                    while (!DownloadCancelled && (inputLine = sr.ReadLine()) != null)
                    {
                        if (DownloadLineCnt == 0)
                        {
                            // Before the first line, forwarding is cancelled to reset the target.
                            // Over RS232 only, one failed attempt triggers a switch to boot baud
                            // rate (9600, then boot, then 115200), and the cancel is retried once.
                            while (true)
                            {
                                Connection.ClearConnection();
                                retVal = Connection.SendForwardCancel();
                                if (retVal != -1 || SwitchedBaudrateBefore || ConnectInfo.ConnectMethod != ComDeviceType.RS232)
                                {
                                    break;
                                }
                                Connection.SetBaudrate(9600);
                                Connection.SetBootBaudrate();
                                Connection.SetBaudrate(115200);
                                SwitchedBaudrateBefore = true;
                            }
                            // The first line goes as the S0 header record, and every later line as
                            // a data record. Any non-zero result ends the loop.
                            if ((retVal = Connection.SendS0Record(inputLine)) != 0)
                                break;
                        }
                        else
                        {
                            if ((retVal = Connection.SendSRecord(inputLine)) != 0)
                                break;
                        }

                        DownloadLineCnt++;
                    }

                    if (DownloadCancelled)
                    {
                       retVal= Connection.SendForwardCancel();
                    }
                    else if ( retVal == 0 && DownloadLineCnt >0)
                    {
                        retVal = Connection.SendForwardEnd();
                        if (ConnectInfo.ConnectMethod == ComDeviceType.RS232)
                        {
                            Connection.SetBaudrate(9600);
                        }
                        int countdown = 0;
                        // -1 tells FirmwareDownloadControl pollers that the data is sent and the
                        // unit is rebooting.
                        DownloadLineCnt = -1;
                        // This waits up to 29 seconds, checking once a second, for the unit to
                        // report that it runs the new firmware. Cancellation also ends the wait.
                        while (!DownloadCancelled && ++countdown < 30)
                        {
                            System.Threading.Thread.Sleep(1000);
                            Connection.Connect(ComDeviceType.NONE);
                            Connection.ClearConnection();
                            if (Connection.GetBoot()) //keep checking to see if new firmware is running
                                break;
                        }
                        DownloadLineCnt = 0;
                    }
                }
            }
            catch (Exception e)
            {
                // File or transfer exceptions are reported as -2. Cleanup and the resume below
                // still run.
                retVal = -2;
            }

            try
            {
                if (ConnectInfo.ConnectMethod == ComDeviceType.UDP)
                {
                    Connection.SetUDPForwardMessageMode(false);
                }
                // The firmware version objects are read again so the cache shows the newly flashed
                // version.
                ReadComObjectFromController_Internal(ComObjectType.FWVERSION);
                ReadComObjectFromController_Internal(ComObjectType.FWREVISION);
                ReadComObjectFromController_Internal(ComObjectType.FWSUBREVISION);
            }
            catch (Exception e)
            {

            }

            ResumeUpdating();
            return retVal;
        }

        /// <summary>
        /// Asynchronously sets the Feed Constant to use when exchanging encoder position/speed/acceleration data with Drives using CANBus
        /// </summary>
        /// <param name="FeedConstant">in mm/Rev</param>
        public async Task<LogErrorCodes> SetCANFeedConstantAsync(double FeedConstant)
        {
            return await TaskConverter.ToTaskAsync(() => SetCANFeedConstant(FeedConstant)).ConfigureAwait(false);
        }        

        /// <summary>
        /// Synchronously sets the Feed Constant to use when exchanging encoder position/speed/acceleration data with Drives using CANBus
        /// </summary>
        /// <param name="FeedConstant">in mm/Rev</param>
        public LogErrorCodes SetCANFeedConstant(double FeedConstant)
        {
            byte PosDivisorUnit = (byte)Get(ComObjectType.CANPOSUNITS).GetValue<uint>();
            byte SpeedDivisorUnit = (byte)Get(ComObjectType.CANSPEEDUNITS).GetValue<uint>();
            byte AccelDivisorUnit = (byte)Get(ComObjectType.CANACCELUNITS).GetValue<uint>();
            uint AnTrieb = ComObjects[ComObjectType.CANABTRIEB].GetValue<uint>();

            // Decimal settings are negated into sbyte exponents. Values outside -128..127 wrap.
            sbyte PosDecimals = (sbyte)-ComObjects[ComObjectType.CANPOSDECIMALS].GetValue<int>();
            sbyte SpeedDecimals = (sbyte)-ComObjects[ComObjectType.CANSPEEDDECIMALS].GetValue<int>();
            sbyte AccelDecimals = (sbyte)-ComObjects[ComObjectType.CANACCELDECIMALS].GetValue<int>();

            int ReductionNumerator = (int)CurrentGearbox.GearReduction;

            int factornumerator;
            int factordivisor;

            GetCANFactors(PosDecimals, out factornumerator, out factordivisor);
            // Positions use 2^16 counts per revolution, speeds 2^12 and accelerations 2^8. Each is
            // scaled by the gearbox reduction and the decimal factor. With reduction 5 and factor
            // 1, the position numerator is 65536*5 = 327680. Large reductions can overflow int.
            int PositionFactorNumerator = (int)(Math.Pow(2, 16) * ReductionNumerator) * factornumerator;
            uint PositionFactorDivisor = GetCANDivisor(PosDivisorUnit, AnTrieb, factordivisor, FeedConstant);
            Reduce(ref PositionFactorNumerator, ref PositionFactorDivisor);


            GetCANFactors(SpeedDecimals, out factornumerator, out factordivisor);
            int SpeedFactorNumerator = (int)(Math.Pow(2, 12) * ReductionNumerator) * factornumerator;
            // Speed and acceleration divisors are also built from PosDivisorUnit, not from their
            // own unit bytes. The unit bytes only change the 60 scaling below.
            uint SpeedFactorDivisor = GetCANDivisor(PosDivisorUnit, AnTrieb, factordivisor, FeedConstant);
            // Unit code 209 gets numerator times 60. For acceleration, code 225 multiplies the
            // numerator by 60 and code 226 multiplies the divisor by 60.
            if (SpeedDivisorUnit == 209)
            {
                SpeedFactorNumerator *= 60;
            }
            Reduce(ref SpeedFactorNumerator, ref SpeedFactorDivisor);

            GetCANFactors(AccelDecimals, out factornumerator, out factordivisor);
            int AccelFactorNumerator = (int)(Math.Pow(2, 8) * ReductionNumerator) * factornumerator;
            uint AccelFactorDivisor = GetCANDivisor(PosDivisorUnit, AnTrieb, factordivisor, FeedConstant);
            if (AccelDivisorUnit == 225)
                AccelFactorNumerator *= 60;
            if (AccelDivisorUnit == 226)
                AccelFactorDivisor *= 60;
            Reduce(ref AccelFactorNumerator, ref AccelFactorDivisor);

            LogErrorCodes RetCode = WriteComObject(ComObjectType.CANANTRIEB, ReductionNumerator);            
            ExecuteAndMergeError(ref RetCode, WriteComObject(ComObjectType.CANPOSFACTORNUMERATOR, PositionFactorNumerator));
            ExecuteAndMergeError(ref RetCode, WriteComObject(ComObjectType.CANPOSFACTORDIVISOR, PositionFactorDivisor));
            ExecuteAndMergeError(ref RetCode, WriteComObject(ComObjectType.CANSPEEDFACTORNUMERATOR, SpeedFactorNumerator));
            ExecuteAndMergeError(ref RetCode, WriteComObject(ComObjectType.CANSPEEDFACTORDIVISOR, SpeedFactorDivisor));
            ExecuteAndMergeError(ref RetCode, WriteComObject(ComObjectType.CANACCELFACTORNUMERATOR, AccelFactorNumerator));
            ExecuteAndMergeError(ref RetCode, WriteComObject(ComObjectType.CANACCELFACTORDIVISOR, AccelFactorDivisor));

            int FeedFakeNum = 1;
            uint FeedFakeDiv = 1;
            GetNumDivfromFeedConstant(FeedConstant, ref FeedFakeNum, ref FeedFakeDiv);

            //write once for settle
            WriteComObject(ComObjectType.CANFEEDCONSTANTNUMERATOR, (uint)FeedFakeNum);
            WriteComObject(ComObjectType.CANFEEDCONSTANTDIVISOR, FeedFakeDiv);

            //write twice for good measure
            ExecuteAndMergeError(ref RetCode, WriteComObject(ComObjectType.CANFEEDCONSTANTNUMERATOR, (uint)FeedFakeNum));
            ExecuteAndMergeError(ref RetCode, WriteComObject(ComObjectType.CANFEEDCONSTANTDIVISOR, FeedFakeDiv));

            // The stored constant comes from the values read back and not from the input, so it
            // matches what the controller actually accepted. The numerator is kept at least 1, and
            // a 0 divisor counts as 1. Example: 5/2 gives 2.5.
            uint fakeNumGet = GetComObjectValue<uint>(ComObjectType.CANFEEDCONSTANTNUMERATOR);
            uint fakeDivGet = GetComObjectValue<uint>(ComObjectType.CANFEEDCONSTANTDIVISOR);

            CANFeedConstant = Math.Max(1.0, fakeNumGet) / (fakeDivGet == 0 ? 1.0 : fakeDivGet);           

            return RetCode;
        }



        /// <summary>
        /// Asynchronously sets the Feed Constant to use when exchanging encoder position/speed/acceleration data with Drives using Profibus
        /// </summary>
        /// <param name="FeedConstant">in mm/Rev</param>
        public async Task<LogErrorCodes> SetProfibusFeedConstantAsync(double FeedConstant)
        {
            return await TaskConverter.ToTaskAsync(() => SetProfibusFeedConstant(FeedConstant)).ConfigureAwait(false);
        }

        /// <summary>
        /// Synchronously sets the Feed Constant to use when exchanging encoder position/speed/acceleration data with Drives using Profibus
        /// </summary>
        /// <param name="FeedConstant">in mm/Rev</param>
        public LogErrorCodes SetProfibusFeedConstant(double FeedConstant)
        {
            int FeedFakeNum = 1;
            uint FeedFakeDiv = 1;
            GetNumDivfromFeedConstant(FeedConstant, ref FeedFakeNum, ref FeedFakeDiv);

            // Same write-twice and read-back rule as the CAN feed constant, here with signed
            // values.
            WriteComObject(ComObjectType.PROFIBUSFEEDCONSTANTNUMERATOR, FeedFakeNum);
            WriteComObject(ComObjectType.PROFIBUSFEEDCONSTANTDIVISOR, (int)FeedFakeDiv);

            LogErrorCodes RetCode = LogErrorCodes.OK;
            ExecuteAndMergeError(ref RetCode, WriteComObject(ComObjectType.PROFIBUSFEEDCONSTANTNUMERATOR, FeedFakeNum));
            ExecuteAndMergeError(ref RetCode, WriteComObject(ComObjectType.PROFIBUSFEEDCONSTANTDIVISOR, (int)FeedFakeDiv));

            int fakeNumGet = GetComObjectValue<int>(ComObjectType.PROFIBUSFEEDCONSTANTNUMERATOR);
            int fakeDivGet = GetComObjectValue<int>(ComObjectType.PROFIBUSFEEDCONSTANTDIVISOR);


            ProfibusFeedConstant = Math.Max(1.0, fakeNumGet) / (fakeDivGet == 0 ? 1.0 : fakeDivGet);


            return RetCode;
        }


        #endregion


        #region Private Functions

        private double IdentifyIMDVersion(string Filename)
        {
            int RetCode= -1;
            using (FileStream fstream = File.OpenRead(Filename))
            using (XmlReader reader = XmlReader.Create(fstream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                XDocument xDoc = XDocument.Load(reader);
                // A V1 file is recognised by the item_C_Series/Version element. Otherwise the
                // FileVersion attribute of the iMDFile root is used. A missing or unparsable
                // attribute gives -1.
                XElement Root = xDoc.XPathSelectElement($"/item_C_Series/Version");
                if (Root != null)
                {
                    return 1;
                }
                Root = xDoc.XPathSelectElement($"/iMDFile");
                if(Root != null)
                {
                    try
                    {
                        return double.Parse(Root.Attribute("FileVersion").Value, CultureInfo.InvariantCulture);
                    }
                    catch
                    { }
                }

                return RetCode;                  
            }
        }

        private LogErrorCodes ProcessIMDv1Data(IMDFile_V1 Data, bool ProductInfo = true, bool ControllerSettings = true, bool Positions = true)
        {
            LogErrorCodes RetCode = LogErrorCodes.OK;
            PauseUpdating();
            try
            {
                if (ProductInfo)
                {
                    // Loading the product info starts from factory values, so values missing from
                    // the file do not keep old settings.
                    SendDeviceCommandToController(RalvitiaCmd.DeviceSetFactoryValuesAndReset);
                }
                if (!string.IsNullOrWhiteSpace(Data.iMD.Project.name))
                {
                    ProjectName = Data.iMD.Project.name;
                }
                else
                {
                    ProjectName = "MotionSoft Project";
                }

                if (!string.IsNullOrWhiteSpace(Data.iMD.Project.comment))
                {
                    ProjectComment = Data.iMD.Project.comment;
                }
                else
                {
                    ProjectComment = "";
                }


                if (ProductInfo)
                {

                    // The file holds the feed constant as a raw controller integer. It is
                    // converted before positions are built, because they depend on it.
                    TotalFeedConstant = ComObject.ConvertControllerINTToDoubleValue(ComUnitType.FEEDCONSTANT, (int)Data.iMS.ApplicationParameters.TotalFeedConstant, 0, 1.0, 1.0);


                    Get(ComObjectType.PRODNOGEARBOX).SetValue(Data.iMS.ApplicationParameters.ProductNumber_Gearbox, false);
                    Get(ComObjectType.PRODNOLINEARUNIT).SetValue(Data.iMS.ApplicationParameters.ProductNumber_LinearUnit, false);
                    Get(ComObjectType.PRODNOMOTOR).SetValue(Data.iMS.ApplicationParameters.ProductNumber_Motor, false);


                    SetBasicComponentSetup(Data.iMS.ApplicationParameters.ProductNumber_Gearbox, Data.iMS.ApplicationParameters.ProductNumber_LinearUnit, Data.iMS.ApplicationParameters.ProductNumber_Motor, 0, 0, true, true, true);
                }
                if (ControllerSettings)
                {
                    foreach (var c in Data.iMS.ComObjects.Values)
                    {

                        try
                        {
                            // Each object is applied and written one by one. A bad value or
                            // unknown ID is skipped so the rest still load.
                            Get((ComObjectType)c.ID).SetValueFromController(int.Parse(c.Value), false);
                            WriteComObject((ComObjectType)c.ID);
                        }
                        catch
                        {
                            
                        }
                    }
                }
                if (Positions)
                {                    

                    // The position writes use the pointer object, so they are locked as a whole
                    // against other pointer users.
                    lock (PointerAccessLocker)
                    {
                        foreach (var p in Data.iMS.Positions)
                        {
                            PositionInfo info = PositionInfo.CreateFromControllerPosition(p.Index, p, TotalFeedConstant, TorqueConstant);
                            PositionData[p.Index] = info;
                            WritePositionData(info.Index, info, false);
                        }
                    }

                }
                if(ProductInfo || ControllerSettings)
                {
                    CheckObjects();
                }
                ClearWarningsAndErrors();

                // The loaded data is saved on the controller last. A reset then follows only when
                // factory values were loaded at the start.
                SendDeviceCommandToController(RalvitiaCmd.SaveData);
                if (ProductInfo)
                {
                    SendDeviceCommandToController(RalvitiaCmd.DeviceReset);
                }
            }
            catch (Exception e)
            {
                // A step that throws leaves the file only partly applied, which the caller is told.
                RetCode = LogErrorCodes.NoWrite_UnknownError;
            }

            ResumeUpdating();
            return RetCode;
        }
        #endregion
    }
}

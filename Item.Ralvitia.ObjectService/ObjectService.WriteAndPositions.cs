using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Management;
using System.Security.Cryptography;

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// Zugriff zum Parametrierpaket.
    /// </summary>
    public sealed partial class ObjectService : IObjectService, IDisposable
    {
        /// <summary>
        /// Writes motor parameters to encoder.
        /// </summary>
        /// <param name="ProductNumber">Product number to write to encoder.</param>
        public LogErrorCodes WriteMotorParametersToAngleEncoder(int ProductNumber)
        {
            try
            {
                MotorData Motor = GetMotorData(ProductNumber);
                if (Motor == null)
                {
                    LogEvent("WriteMotorParameters failed - motor not found in product list", (int)LogErrorCodes.MotorParameters_MotorNotFound, true, Logger.LogType.Error, null);
                    return LogErrorCodes.MotorParameters_MotorNotFound;
                }
                LogErrorCodes result = LogErrorCodes.OK;
                
                // Warnings and errors are cleared before each step, so a fault left over from the
                // previous step does not block the next command. Each step's result is merged into
                // result, and the sequence continues after a failure.
                ExecuteAndMergeError(ref result, ClearWarningsAndErrors());
                LogEvent("Loading Current Parameters", 0, true, Logger.LogType.Success, null);
                ExecuteAndMergeError(ref result, SendEncoderCommand(EncoderCommand.LOAD_PARAMETERS_AND_INIT_POS));
                
                LogEvent("Calibrating angle encoder", 0, true, Logger.LogType.Success, null);
                ExecuteAndMergeError(ref result, ClearWarningsAndErrors());
                ExecuteAndMergeError(ref result, SendMovementCommandToController(MovementMode.CalibrateAngleEncoder, 0, 0, 0, PositioningMode.NoChange, true));
                
                LogEvent("Calibrating motor voltage", 0, true, Logger.LogType.Success, null);
                ExecuteAndMergeError(ref result, ClearWarningsAndErrors());
                ExecuteAndMergeError(ref result, SendMovementCommandToController(MovementMode.CalibrateMotorVoltage, 0, 0, 0, PositioningMode.NoChange, true));
                
                LogEvent("Enabling controller", 0, true, Logger.LogType.Success, null);
                ExecuteAndMergeError(ref result, ClearWarningsAndErrors());
                ExecuteAndMergeError(ref result, SendDeviceCommandToController(RalvitiaCmd.EnableController));

                LogEvent("Setting reference to current position", 0, true, Logger.LogType.Success, null);
                ExecuteAndMergeError(ref result, ClearWarningsAndErrors());
                // The reference offset is set to zero before referencing without a drive, so the
                // current position becomes the reference.
                ExecuteAndMergeError(ref result, WriteComObject(ComObjectType.OFFSETREFPOSH, 0.0));
                ExecuteAndMergeError(ref result, SendMovementCommandToController(MovementMode.NoDriveReferencing, 0, 0, 0, PositioningMode.NoChange, true));
                System.Threading.Thread.Sleep(1000);

                LogEvent("Writing data to angle encoder", 0, true, Logger.LogType.Success, null);
                ExecuteAndMergeError(ref result, WriteComObject(ComObjectType.MOTOR_INFO_1, ProductNumber));
                ExecuteAndMergeError(ref result, WriteComObject(ComObjectType.MOTOR_INFO_2, itemProducts.FileVersion));
                // The current date is encoded as a decimal YYYYMMDD number. For example, 14 March
                // 2024 becomes 20240314.
                int dateInt = ((DateTime.Today.Year * 10000) + (DateTime.Today.Month * 100) + DateTime.Today.Day);
                ExecuteAndMergeError(ref result, WriteComObject(ComObjectType.MOTOR_INFO_3, dateInt));
                ExecuteAndMergeError(ref result, WriteComObject(ComObjectType.MOTORMAXCURRENT, Motor.MaximumCurrent_A));
                ExecuteAndMergeError(ref result, WriteComObject(ComObjectType.MOTORNOMINALCURRENT, Motor.NominalCurrent_A));

                LogEvent("Disabling controller", 0, true, Logger.LogType.Success, null);
                // The controller is disabled before the encoder stores the position offset and
                // saves its parameters.
                ExecuteAndMergeError(ref result, SendDeviceCommandToController(RalvitiaCmd.DisableController));
                ExecuteAndMergeError(ref result, SendEncoderCommand(EncoderCommand.SET_POSITION_OFFSET_AND_SAVE_PARAMETERS));
                System.Threading.Thread.Sleep(1000);
                LogEvent("DONE", 0, true, Logger.LogType.Success, null);

                return result;
            }
            catch (Exception exc)
            {
                LogEvent("WriteMotorParameters failed", (int)LogErrorCodes.MotorParameters_WriteFailed, true, Logger.LogType.Error, exc);
                return LogErrorCodes.MotorParameters_WriteFailed;
            }
        }

        /// <summary>
        /// Sets the Unit data type for a com object.
        /// </summary>
        /// <param name="ObjectType">Com object to modify the unit for.</param>
        /// <param name="UnitType">Unit to set <see cref="ComUnitType"/>.</param>
        public void SetComObjectUnit(ComObjectType ObjectType, ComUnitType UnitType)
        {
            if (ComObjects.ContainsKey(ObjectType))
            { ComObjects[ObjectType].SetUnitType(UnitType); RaiseComObjectUnitChangedEvent(ComObjects[ObjectType]); }
        }

        /// <summary>
        /// Writes a ComObject to ralvitia controller.
        /// </summary>
        /// <param name="Object">Com object to write.</param>
        /// <returns>Log Error Codes</returns>
        public async Task<LogErrorCodes> WriteComObjectAsync(ComObjectValue Object)
        {
            // The synchronous write runs through TaskConverter, and ConfigureAwait(false) keeps
            // the continuation off the caller's context.
            return await TaskConverter.ToTaskAsync(() => WriteComObject(Object.ID, Object.GetValue())).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes an ComObject to ralvitia controller.
        /// </summary>
        /// <param name="Object">Com object to write.</param>
        /// <returns>Log Error Codes</returns>
        public LogErrorCodes WriteComObject(ComObjectValue Object)
        {
            return WriteComObject(Object.ID, Object.GetValue());
        }

        /// <summary>
        /// Writes a value to the ralvitia controller.
        /// </summary>
        /// <param name="ObjectType">Type of COM Object.</param>
        /// <param name="Value">Value in COM format to write.</param>
        /// <returns>Log Error Codes</returns>
        public async Task<LogErrorCodes> WriteComObjectAsync(ComObjectType ObjectType, object Value)
        {
            return await TaskConverter.ToTaskAsync(() => WriteComObject(ObjectType, Value)).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes a value to the ralvitia controller.
        /// </summary>
        /// <param name="ObjectType">Type of COM Object.</param>
        /// <param name="Value">Value in COM format to write.</param>
        /// <returns>Log Error Codes</returns>
        public LogErrorCodes WriteComObject(ComObjectType ObjectType, object Value)
        {
            // Object IDs 0x5E7 through 0x5E9 are rejected before any lookup, so these
            // position-indexed objects are never written, even when they exist in ComObjects.
            if (((int)ObjectType >= 0x5E7) && ((int)ObjectType <= 0x5E9))	// PositionIndex based COM Objects are not writable
                return LogErrorCodes.NoWrite_ObjectNotWritable;

            // Enum values are passed as int so the typed overload receives a numeric value. An
            // unknown ObjectType is reported as NoWrite_UnknownError.
            if (ComObjects.ContainsKey(ObjectType))
                if (Value is Enum)
                    return WriteComObject(ComObjects[ObjectType], (int)Value);
                else
                    return WriteComObject(ComObjects[ObjectType], Value);
            return LogErrorCodes.NoWrite_UnknownError;
        }

        /// <summary>
        /// Writes value to com object.
        /// </summary>
        /// <param name="ObjectIndex">Type of ComObject for index.</param>
        /// <param name="index">Index to write.</param>
        /// <param name="ObjectType">Type of ComObject for value.</param>
        /// <param name="value">Value to write.</param>
        /// <returns>Log Error Codes</returns>
        public async Task<LogErrorCodes> WriteComObjectAsync(ComObjectType ObjectIndex, int index, ComObjectType ObjectType, object value)
        {
            return await TaskConverter.ToTaskAsync(() => WriteComObject(ObjectIndex, index, ObjectType, value)).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes value to com object.
        /// </summary>
        /// <param name="ObjectIndex">Type of ComObject for index.</param>
        /// <param name="index">Index to write.</param>
        /// <param name="ObjectType">Type of ComObject for value.</param>
        /// <param name="value">Value to write.</param>
        /// <returns>Log Error Codes</returns>
        public LogErrorCodes WriteComObject(ComObjectType ObjectIndex, int index, ComObjectType ObjectType, object value)
        {
            // The lock keeps the index write and the value write together, so another writer
            // cannot change the index in between. If ObjectIndex is unknown, the index write is
            // skipped and the value still goes to whatever index is current.
            lock (PointerAccessLocker)
            {
                if (ComObjects.ContainsKey(ObjectIndex))
                {
                    LogErrorCodes error = WriteComObject(ComObjects[ObjectIndex], index);
                    if (error != LogErrorCodes.OK)
                        return error;
                }
                if (ComObjects.ContainsKey(ObjectType))
                    if (value is Enum)
                        return WriteComObject(ComObjects[ObjectType], (int)value);
                    else
                        return WriteComObject(ComObjects[ObjectType], value);
                else
                    return LogErrorCodes.NoWrite_UnknownError;
            }
        }

        /// <summary>
        /// Writes a value to COM object.
        /// </summary>
        /// <param name="Index">Index in Object dictionary.</param>
        /// <param name="SubIndex">SubIndex of value.</param>
        /// <param name="DataSize">Size of data in Bytes.</param>
        /// <param name="Value">Value to write.</param>
        /// <returns>Log Error Codes</returns>
        public async Task<LogErrorCodes> WriteComObjectAsync(int Index, int SubIndex, int DataSize, int Value)
        {
            return await TaskConverter.ToTaskAsync(() => WriteComObject(Index, SubIndex, DataSize, Value)).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes a value to COM object.
        /// </summary>
        /// <param name="Index">Index in Object dictionary.</param>
        /// <param name="SubIndex">SubIndex of value.</param>
        /// <param name="DataSize">Size of data in Bytes.</param>
        /// <param name="Value">Value to write.</param>
        /// <returns>Log Error Codes</returns>
        public LogErrorCodes WriteComObject(int Index, int SubIndex, int DataSize, int Value)
        {
            RegisterType RegType = RegisterType.Controller;
            // Indices at 0x1000 and above go to the CAN register space, and lower indices go to
            // the controller's own registers.
            if (Index >= 0x1000)
                RegType = RegisterType.CAN;
            var ret = Connection.WriteComObjectToController(RegType, Index, SubIndex, Value, (byte)DataSize);

            // The connection returns a status code: 1 means written, 0 means no connection, 2
            // means the device returned an error, and 3 or any other value means an unknown
            // failure.
            if (ret == 1)
            {
                LogEvent(string.Format("Write: {0}|{1} = {2:0.#}", Index.ToString(), SubIndex.ToString(), Value.ToString()), (int)LogErrorCodes.WriteCompleted, false, Logger.LogType.Debug, null);
                return LogErrorCodes.OK;
            }
            else if (ret == 0)
            {
                // The connection state is switched to TRYCONNECTION and the error is logged only
                // when the link was thought to be up, so repeated failures while offline are not
                // logged.
                if (IsConnected)
                {
                    ComStatus = ComStatus.TRYCONNECTION;
                    LogEvent(string.Format("ComObject: 0x{0:X4}:{1} = {2} - Unable to write - Connection failed", Index, SubIndex, Value), (int)LogErrorCodes.NoWrite_ConnectionFailed, true, Logger.LogType.Error, null);
                }
                return LogErrorCodes.NoWrite_ConnectionFailed;
            }
            else if (ret == 2)
            {
                ComError comErr = (ComError)GetConnectionErrorValue();
                LogEvent(string.Format("ComObject: 0x{0:X4}:{1} = {2} - Unable to write - Error: {3}", Index, SubIndex, Value, comErr.ToString()), (int)LogErrorCodes.NoWrite_ErrorReturned, true, Logger.LogType.Error, null);
                return LogErrorCodes.NoWrite_ErrorReturned;
            }
            else if (ret == 3)
            {
                ComError comErr = (ComError)GetConnectionErrorValue();
                LogEvent(string.Format("ComObject: 0x{0:X4}:{1} = {2} - Unable to write - Unknown error: {3}", Index, SubIndex, Value, comErr.ToString()), (int)LogErrorCodes.NoWrite_UnknownError, true, Logger.LogType.Error, null);
                return LogErrorCodes.NoWrite_UnknownError;
            }
            else
            {
                LogEvent(string.Format("ComObject: 0x{0:X4}:{1} = {2} - Unable to write - Unknown error.", Index, SubIndex, Value), (int)LogErrorCodes.NoWrite_UnknownError, true, Logger.LogType.Error, null);
                return LogErrorCodes.NoWrite_UnknownError;
            }
        }

        /// <summary>
        /// Writes position data for given position index to controller.
        /// </summary>
        /// <param name="PositionIndex">Position index to update.</param>
        /// <param name="PositionData">Position data to write.</param>
        /// <param name="sic">Stop In Corridor.</param>
        /// <returns>Log Error Codes</returns>
        public async Task<LogErrorCodes> WritePositionDataAsync(int PositionIndex, PositionInfo PositionData, bool sic = false)
        {
            return await TaskConverter.ToTaskAsync(() => WritePositionData(PositionIndex, PositionData, sic)).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes position data for given position index to controller.
        /// </summary>
        /// <param name="PositionIndex">Position index to update.</param>
        /// <param name="data">Position data to write.</param>
        /// <param name="sic">Stop In Corridor.</param>
        /// <returns>Log Error Codes</returns>
        public LogErrorCodes WritePositionData(int PositionIndex, PositionInfo data, bool sic = false)
        {
            LogErrorCodes ret = LogErrorCodes.OK;
            // POSITIONPOINTER selects which record the following POSITION* writes address. The
            // lock stops another thread from moving the pointer between selecting the record and
            // writing its fields.
            lock (PointerAccessLocker)
            {
                // If the pointer cannot be set, the method returns before anything is cached or
                // written, and PositionChanged is not raised.
                ret = WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex);
                if (ret != LogErrorCodes.OK)
                    return LogErrorCodes.NoWrite_ErrorReturned;

                // The cache is updated before any field write succeeds, so it can hold values the
                // controller rejected.
                this.PositionData[PositionIndex] = data;

                // A zero end position is replaced by 0.001 unless sic is set. The cached object
                // stored above is the same instance, so it also sees the change.
                if (!sic && (data.Endpos == 0))
                    data.Endpos = 0.001;

                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONCONTROLWORD, data.Controlword));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONCURRENTGAIN, data.CurrentGain));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONSUCCESSOR, data.Successor));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONENDH, data.Endpos));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONSPEED, data.Speed));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONENDSPEED, data.Endspeed));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONACCEL, data.Accel));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONDECEL, data.Decel));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONRESTWEGTRIGGER, data.TriggerRemainingDistance));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONRESTZEITTRIGGER, data.TriggerRemainingTime));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONANFAHRVERZOEGERUNG, data.StartDelay));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONRUCKFREI, data.JerkFree));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONCONTROLWORD2, data.Controlword2));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONDREHMOMENTSCHWELLE, data.TorqueThreshold));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONTOLERANZZEIT, data.ToleranceTime));

                data.Index = PositionIndex;
                // The cache expiry is pushed into the future by a random number of whole minutes,
                // below half of CacheValidIntervalInMins, or below the full interval when the
                // record is invalid. For example, with a 10-minute interval a valid record gets 0
                // to 4 extra minutes, so records written together do not all expire at once.
                // rand.Next throws if the computed bound is negative.
                data.LastReadCompletely = DateTime.UtcNow + TimeSpan.FromMinutes((double)rand.Next((int)(0.5 * CacheValidIntervalInMins * (data.IsInvalid ? 2 : 1))));
                data.LastReadSuccessor = DateTime.UtcNow;
                data.LastReadEndpos = DateTime.UtcNow;
            }
            // The event is raised outside the lock with a clone, so handlers cannot change the
            // cached record or block other pointer users.
            if (PositionChanged != null)
                PositionChanged(this, data.Clone());
            return ret;
        }

        /// <summary>
        /// Deletes position data for given position index.
        /// </summary>
        /// <param name="PositionIndex">Position data to delete.</param>
        /// <returns>Log Error Codes</returns>
        public async Task<LogErrorCodes> DeletePositionAsync(int PositionIndex)
        {
            return await TaskConverter.ToTaskAsync(() => DeletePosition(PositionIndex)).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes position data for given position index.
        /// </summary>
        /// <param name="PositionIndex">Position data to delete.</param>
        /// <returns>Log Error Codes</returns>
        public LogErrorCodes DeletePosition(int PositionIndex)
        {
            PositionInfo data = null;
            LogErrorCodes ret = LogErrorCodes.OK;
            lock (PointerAccessLocker)
            {
                // Unlike WritePositionData, the cache entry is replaced with defaults before the
                // pointer is set. If the pointer write fails, the cache is already cleared while
                // the controller still holds the old record.
                PositionData[PositionIndex] = new PositionInfo(TotalFeedConstant) { Index = PositionIndex };
                data = PositionData[PositionIndex];
                data.LastReadCompletely = DateTime.UtcNow + TimeSpan.FromMinutes((double)rand.Next((int)(0.5 * CacheValidIntervalInMins * (data.IsInvalid ? 2 : 1))));
                data.LastReadSuccessor = DateTime.UtcNow;
                data.LastReadEndpos = DateTime.UtcNow;

                var error = WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex);
                if (error != LogErrorCodes.OK)
                    return LogErrorCodes.NoWrite_ErrorReturned;

                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONCONTROLWORD, data.Controlword));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONSUCCESSOR, data.Successor));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONENDH, data.Endpos));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONSPEED, data.Speed));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONENDSPEED, data.Endspeed));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONACCEL, data.Accel));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONDECEL, data.Decel));
            }
            if (PositionChanged != null)
                PositionChanged(this, data.Clone());
            return ret;
        }

        /// <summary>
        /// Delete all positions from controller.
        /// </summary>
        /// <returns>Log Error Codes</returns>
        public async Task<LogErrorCodes> DeleteAllPositionsAsync()
        {
            return await TaskConverter.ToTaskAsync(() => DeleteAllPositions()).ConfigureAwait(false);
        }

        /// <summary>
        /// Delete all positions from controller.
        /// </summary>
        /// <returns>Log Error Codes</returns>
        public LogErrorCodes DeleteAllPositions()
        {
            LogErrorCodes ret = LogErrorCodes.OK;
            PositionCachePercentage = 0;
            // Records 0 to 255 are cleared one by one. A record whose pointer write fails is
            // skipped silently and does not change the result.
            for (int i = 0; i < 256; i++)
            {
                PositionInfo data = null;
                lock (PointerAccessLocker)
                {
                    if (WriteComObject(ComObjectType.POSITIONPOINTER, i) != LogErrorCodes.OK)
                        continue;
                    ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONCONTROLWORD, 0));
                    ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONSUCCESSOR, 0));

                    // Record 0 is fully reset through ResetPosition, which takes the same lock
                    // again (allowed, because the lock is re-entrant) and raises its own
                    // PositionChanged event. That is why data stays null here and no second event
                    // is raised. Its result is merged like the other writes.
                    if (i == 0)
                    {
                        data = null;
                        ExecuteAndMergeError(ref ret, ResetPosition(0));
                    }
                    else
                    {
                        data = GetCachedPosition(i);
                        data.Controlword = (PositionControlword)0;
                        data.Successor = 0;
                        data.Endpos = 0;
                        ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONENDH, 0.0));
                    }
                }
                if (data != null && PositionChanged != null)
                    PositionChanged(this, data.Clone());

                // Progress counts records done, the current one included. For example, i = 127
                // gives 50, and the last record gives 100.
                PositionCachePercentage = Math.Min(100, Math.Max(0, (int)(((i + 1) / 256.0) * 100)));
            }

            return ret;
        }
        /// <summary>
        /// Löscht die Positionsdaten komplett aus dem Cache.
        /// </summary>
        private void ClearPositionData()
        {
            lock (PointerAccessLocker)
            {
                // Cache counters are reset together with the data, so the next caching pass starts
                // again from the first index.
                PositionData.Clear();
                CacheReads = 0;
                LastCachedPositionIndex = -1;
            }
        }

        /// <summary>
        /// Resets position by settings default values to given index.
        /// </summary>
        /// <param name="PositionIndex">Position to reset.</param>
        /// <returns>Log Error Codes</returns>
        public async Task<LogErrorCodes> ResetPositionAsync(int PositionIndex)
        {
            return await TaskConverter.ToTaskAsync(() => ResetPosition(PositionIndex)).ConfigureAwait(false);
        }

        /// <summary>
        /// Resets position by settings default values to given index.
        /// </summary>
        /// <param name="PositionIndex">Position to reset.</param>
        /// <returns>Log Error Codes</returns>
        public LogErrorCodes ResetPosition(int PositionIndex)
        {
            PositionInfo data = null;
            LogErrorCodes ret = LogErrorCodes.OK;
            lock (PointerAccessLocker)
            {
                PositionData[PositionIndex] = new PositionInfo(TotalFeedConstant) { Index = PositionIndex };
                data = PositionData[PositionIndex];
                data.LastReadCompletely = DateTime.UtcNow + TimeSpan.FromMinutes((double)rand.Next((int)(0.5 * CacheValidIntervalInMins * (data.IsInvalid ? 2 : 1))));
                data.LastReadSuccessor = DateTime.UtcNow;
                data.LastReadEndpos = DateTime.UtcNow;

                var error = WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex);
                if (error != LogErrorCodes.OK)
                    return LogErrorCodes.NoWrite_ErrorReturned;

                // These reads and all the following writes go to the record selected by the
                // pointer write, so they must stay inside the lock and after it.
                data.Successor = GetComObjectValue<uint>(ComObjectType.POSITIONSUCCESSOR);
                data.Controlword = (PositionControlword)GetComObjectValue<uint>(ComObjectType.POSITIONCONTROLWORD);
                // Only the low six bits (mask 63) of the controlword read from the controller are
                // kept. Every higher bit is cleared on reset.
                data.ControlwordInt32 &= 63u;
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONCONTROLWORD, data.ControlwordInt32));
                // An end position of exactly 0 is replaced by 0.001 here and in WritePositionData
                // and SetPosition, so a reset record is never written with a zero target.
                data.Endpos = 0.001;
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONCURRENTGAIN, data.CurrentGain));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONENDH, data.Endpos));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONSPEED, data.Speed));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONENDSPEED, data.Endspeed));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONACCEL, data.Accel));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONDECEL, data.Decel));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONRESTWEGTRIGGER, data.TriggerRemainingDistance));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONRESTZEITTRIGGER, data.TriggerRemainingTime));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONANFAHRVERZOEGERUNG, data.StartDelay));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONRUCKFREI, data.JerkFree));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONCONTROLWORD2, data.Controlword2));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONDREHMOMENTSCHWELLE, data.TorqueThreshold));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONTOLERANZZEIT, data.ToleranceTime));
            }
            if (PositionChanged != null)
                PositionChanged(this, data.Clone());
            return ret;
        }

        /// <summary>
        /// Sets parameters for a position.
        /// </summary>
        /// <param name="PositionIndex">Position index to set.</param>
        /// <param name="Modus">The positioning mode <see cref="PositioningMode"/>.</param>
        /// <param name="Ziel">The position in degrees.</param>
        /// <param name="Speed">The speed in RPM.</param>
        /// <param name="Accel">The acceleration in RPM.</param>
        /// <param name="Ruck">The anti-jerk value.</param>
        /// <param name="Successor1">The first successor to set.</param>
        /// <param name="Successor2">The second successor to set.</param>
        /// <param name="EndSpeed">The speed at the end of the position.</param>
        /// <returns>Log Error Codes</returns>
        public async Task<LogErrorCodes> SetPositionAsync(int PositionIndex, PositioningMode Modus, double Ziel, double Speed, double Accel, double Ruck = 5, int Successor1 = -1, int Successor2 = -1, double EndSpeed = 0)
        {
            return await TaskConverter.ToTaskAsync(() => SetPosition(PositionIndex, Modus, Ziel, Speed, Accel, Ruck, Successor1, Successor2, EndSpeed)).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets parameters for a position.
        /// </summary>
        /// <param name="PositionIndex">Position index to set.</param>
        /// <param name="Modus">The positioning mode <see cref="PositioningMode"/>.</param>
        /// <param name="Ziel">The position in degrees.</param>
        /// <param name="Speed">The speed in RPM.</param>
        /// <param name="Accel">The acceleration in RPM.</param>
        /// <param name="Ruck">The anti-jerk value.</param>
        /// <param name="Successor1">The first successor to set.</param>
        /// <param name="Successor2">The second successor to set.</param>
        /// <param name="EndSpeed">The speed at the end of the position.</param>
        /// <returns>Log Error Codes</returns>
        public LogErrorCodes SetPosition(int PositionIndex, PositioningMode Modus, double Ziel, double Speed, double Accel, double Ruck = 5, int Successor1 = -1, int Successor2 = -1, double EndSpeed = 0)
        {
            PositionInfo data = null;
            LogErrorCodes ret = LogErrorCodes.OK;
            lock (PointerAccessLocker)
            {
                // The cached record is fetched before the pointer is set. Only the fields written
                // below are updated in it.
                data = GetCachedPosition(PositionIndex);

                var error = WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex);
                if (error != LogErrorCodes.OK)
                    return LogErrorCodes.NoWrite_ErrorReturned;

                // The controlword is read from the selected record so that bits not owned by the
                // successor mode or Modus keep their controller value.
                uint value = GetComObjectValue<uint>(ComObjectType.POSITIONCONTROLWORD);
                var newData = new PositionInfo(TotalFeedConstant) { Controlword = (PositionControlword)value };
                if ((Successor1 >= 0) && (Successor2 >= 0))
                    newData.SuccessorMode = SuccessorMode.Dynamic;
                else if ((Successor1 >= 0) || (Successor2 >= 0))
                    newData.SuccessorMode = SuccessorMode.Static;
                else
                    newData.SuccessorMode = SuccessorMode.None;
                value = newData.ControlwordInt32;

                // Bits 2 to 4 select the waypoint behaviour and bits 0 and 1 select the position
                // behaviour. Each mode sets only its own group, so one call never changes both
                // groups. A mode not listed here leaves value as it came from newData.
                switch (Modus)
                {
                    case PositioningMode.WPAppendAfterSet:
                        value = Bit.Set(value, 2);
                        value = Bit.Set(value, 3);
                        value = Bit.Set(value, 4);
                        break;
                    case PositioningMode.WPAppendAfterWP:
                        value = Bit.Unset(value, 2);
                        value = Bit.Set(value, 3);
                        value = Bit.Set(value, 4);
                        break;
                    case PositioningMode.WPEndAfterSet:
                        value = Bit.Unset(value, 2);
                        value = Bit.Unset(value, 3);
                        value = Bit.Unset(value, 4);
                        break;
                    case PositioningMode.WPIgnore:
                        value = Bit.Unset(value, 2);
                        value = Bit.Unset(value, 3);
                        value = Bit.Set(value, 4);
                        break;
                    case PositioningMode.WPReplace:
                        value = Bit.Set(value, 2);
                        value = Bit.Unset(value, 3);
                        value = Bit.Set(value, 4);
                        break;

                    case PositioningMode.PosIgnore:
                        value = Bit.Unset(value, 0);
                        value = Bit.Unset(value, 1);
                        break;
                    case PositioningMode.PosReplace:
                        value = Bit.Set(value, 0);
                        value = Bit.Unset(value, 1);
                        break;
                    case PositioningMode.PosAppend:
                        value = Bit.Unset(value, 0);
                        value = Bit.Set(value, 1);
                        break;
                }
                // This is merged with a bitwise OR, unlike the ExecuteAndMergeError calls used
                // elsewhere. The controlword read above now carries the SuccessorMode chosen
                // by the successor arguments and the bits chosen by Modus. Bits that Modus does
                // not touch keep their read-back value.
                ret |= WriteComObject(ComObjectType.POSITIONCONTROLWORD, value);
                data.ControlwordInt32 = value;

                // A zero target is written as 0.001, and this adjusted value is also what gets
                // cached in data.Endpos below.
                if (Ziel == 0)
                    Ziel = 0.001;
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONENDH, Ziel));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONSPEED, Speed));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONACCEL, Accel));
                // Deceleration is always written with the acceleration value, because this method
                // has no separate deceleration parameter.
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONDECEL, Accel));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONRUCKFREI, Ruck));
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONENDSPEED, EndSpeed));

                data.Endpos = Ziel;
                data.Speed = Speed;
                data.Accel = Accel;
                data.Decel = Accel;
                data.JerkFree = Ruck;
                data.Endspeed = EndSpeed;
                data.LastReadEndpos = DateTime.UtcNow;

                if ((Successor1 >= 0) || (Successor2 >= 0))
                {
                    if ((Successor1 >= 0) && (Successor2 >= 0))
                    {
                        // Both successors are packed into one 32-bit value, with Successor2 in the
                        // high 16 bits and Successor1 in the low 16 bits. For example, Successor1
                        // = 5 and Successor2 = 7 gives 7 << 16 + 5 = 0x00070005. A value above
                        // 0xFFFF in Successor1 would spill into Successor2's half.
                        uint successor = (uint)(Successor2 << 16) + (uint)Successor1;
                        ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONSUCCESSOR, successor));
                        data.Successor = successor;
                        data.LastReadSuccessor = DateTime.UtcNow;
                    }
                    else
                    {
                        // When only one successor is given, the stored word is read back first so
                        // that the other half keeps its value on the controller.
                        uint value2 = GetComObjectValue<uint>(ComObjectType.POSITIONSUCCESSOR);
                        PositionInfo data2 = new PositionInfo(TotalFeedConstant) { Successor = value2 };
                        if (Successor1 >= 0)
                            data2.Successor1 = (uint)Successor1;
                        else
                            data2.Successor2 = (uint)Successor2;

                        ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONSUCCESSOR, data2.Successor));
                        data.Successor = data2.Successor;
                        data.LastReadSuccessor = DateTime.UtcNow;
                    }
                }
            }
            if (PositionChanged != null)
                PositionChanged(this, data.Clone());
            return ret;
        }

        /// <summary>
        /// Sets successors for a position.
        /// </summary>
        /// <param name="PositionIndex">Position index to modify.</param>
        /// <param name="Successor1">The first successor.</param>
        /// <param name="Successor2">The second successor.</param>
        /// <returns>Log Error Codes</returns>
        public async Task<LogErrorCodes> SetPositionSuccessorsAsync(int PositionIndex, int Successor1 = -1, int Successor2 = -1)
        {
            return await TaskConverter.ToTaskAsync(() => SetPositionSuccessors(PositionIndex, Successor1, Successor2)).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets successors for a position.
        /// </summary>
        /// <param name="PositionIndex">Position index to modify.</param>
        /// <param name="Successor1">The first successor.</param>
        /// <param name="Successor2">The second successor.</param>
        /// <returns>Log Error Codes</returns>
        public LogErrorCodes SetPositionSuccessors(int PositionIndex, int Successor1 = -1, int Successor2 = -1)
        {
            PositionInfo data = null;
            LogErrorCodes ret = LogErrorCodes.OK;
            lock (PointerAccessLocker)
            {
                data = GetCachedPosition(PositionIndex);

                var error = WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex);
                if (error != LogErrorCodes.OK)
                    return LogErrorCodes.NoWrite_ErrorReturned;

                if ((Successor1 >= 0) || (Successor2 >= 0))
                {
                    if ((Successor1 >= 0) && (Successor2 >= 0))
                    {
                        // Same packing as in SetPosition: Successor2 goes in the high 16 bits and
                        // Successor1 in the low 16 bits, so 5 and 7 become 0x00070005.
                        uint successor = (uint)(Successor2 << 16) + (uint)Successor1;
                        ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONSUCCESSOR, successor));
                        data.Successor = successor;
                        data.LastReadSuccessor = DateTime.UtcNow;
                    }
                    else
                    {
                        // When only one successor is given, the stored successor word is read back
                        // so that the half not passed in is preserved.
                        uint value = GetComObjectValue<uint>(ComObjectType.POSITIONSUCCESSOR);
                        PositionInfo data2 = new PositionInfo(TotalFeedConstant) { Successor = value };
                        if (Successor1 >= 0)
                            data2.Successor1 = (uint)Successor1;
                        else
                            data2.Successor2 = (uint)Successor2;

                        ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONSUCCESSOR, data2.Successor));
                        data.Successor = data2.Successor;
                        data.LastReadSuccessor = DateTime.UtcNow;
                    }
                }
            }
            if (PositionChanged != null)
                PositionChanged(this, data.Clone());
            return ret;
        }

        /// <summary>
        /// Sets a bit in the position control word.
        /// </summary>
        /// <param name="PositionIndex">Position index to change.</param>
        /// <param name="bit">Bit to set <see cref="PositionControlword"/>.</param>
        /// <param name="IsSet">Set or unset the bit.</param>
        /// <returns>Log Error Codes</returns>
        public async Task<LogErrorCodes> SetPositionControlwordBitAsync(int PositionIndex, PositionControlword bit, bool IsSet)
        {
            return await TaskConverter.ToTaskAsync(() => SetPositionControlwordBit(PositionIndex, bit, IsSet)).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets a bit in the position control word.
        /// </summary>
        /// <param name="PositionIndex">Position index to change.</param>
        /// <param name="bit">Bit to set <see cref="PositionControlword"/>.</param>
        /// <param name="IsSet">Set or unset the bit.</param>
        /// <returns>Log Error Codes</returns>
        public LogErrorCodes SetPositionControlwordBit(int PositionIndex, PositionControlword bit, bool IsSet)
        {
            PositionInfo data = null;
            LogErrorCodes ret = LogErrorCodes.OK;
            lock (PointerAccessLocker)
            {
                data = GetCachedPosition(PositionIndex);

                var error = WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex);
                if (error != LogErrorCodes.OK)
                    return LogErrorCodes.NoWrite_ErrorReturned;

                // This is a read-modify-write of the selected record's controlword, so only the
                // given bit or bits change.
                uint value = GetComObjectValue<uint>(ComObjectType.POSITIONCONTROLWORD);
                if (IsSet)
                    value |= (uint)bit;
                else
                    value &= ~(uint)bit;
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONCONTROLWORD, value));
                data.ControlwordInt32 = value;
            }
            if (PositionChanged != null)
                PositionChanged(this, data.Clone());
            return ret;
        }

        /// <summary>
        /// Sets a bit in the position control word 2.
        /// </summary>
        /// <param name="PositionIndex">Position index to change.</param>
        /// <param name="bit">Bit to set <see cref="PositionControlword2"/>.</param>
        /// <param name="IsSet">Set or unset the bit.</param>
        /// <returns>Log Error Codes</returns>
        public async Task<LogErrorCodes> SetPositionControlword2BitAsync(int PositionIndex, PositionControlword2 bit, bool IsSet)
        {
            return await TaskConverter.ToTaskAsync(() => SetPositionControlword2Bit(PositionIndex, bit, IsSet)).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets a bit in the position control word 2.
        /// </summary>
        /// <param name="PositionIndex">Position index to change.</param>
        /// <param name="bit">Bit to set <see cref="PositionControlword2"/>.</param>
        /// <param name="IsSet">Set or unset the bit.</param>
        /// <returns>Log Error Codes</returns>
        public LogErrorCodes SetPositionControlword2Bit(int PositionIndex, PositionControlword2 bit, bool IsSet)
        {
            PositionInfo data = null;
            LogErrorCodes ret = LogErrorCodes.OK;
            lock (PointerAccessLocker)
            {
                data = GetCachedPosition(PositionIndex);

                var error = WriteComObject(ComObjectType.POSITIONPOINTER, PositionIndex);
                if (error != LogErrorCodes.OK)
                    return LogErrorCodes.NoWrite_ErrorReturned;

                // Same read-modify-write as above, applied to controlword 2.
                uint value = GetComObjectValue<uint>(ComObjectType.POSITIONCONTROLWORD2);
                if (IsSet)
                    value |= (uint)bit;
                else
                    value &= ~(uint)bit;
                ExecuteAndMergeError(ref ret, WriteComObject(ComObjectType.POSITIONCONTROLWORD2, value));
                data.Controlword2Int32 = value;
            }
            if (PositionChanged != null)
                PositionChanged(this, data.Clone());
            return ret;
        }

        /// <summary>
        /// Sets the successsor mode for a position.
        /// </summary>
        /// <param name="PositionIndex">Position index to change.</param>
        /// <param name="mode">The successor mode to set <see cref="Item.Ralvitia.ObjectService.SuccessorMode"/>.</param>
        /// <returns>Log Error Codes</returns>
        public async Task<LogErrorCodes> SetPositionSuccessorModeAsync(int PositionIndex, SuccessorMode mode)
        {
            return await TaskConverter.ToTaskAsync(() => SetPositionSuccessorMode(PositionIndex, mode)).ConfigureAwait(false);
        }
    }
}

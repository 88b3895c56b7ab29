/*
 * Turns high-level requests into sequences of communication-object writes and reads on a connected
 * drive controller, and keeps the resulting connection and movement state on the shared
 * ObjectService instance. Device commands enable or disable the controller by polling STATUSWORD,
 * or reset, reload, save or restore it and then rebuild the connection through Connection and
 * OnStartConnection. Movement requests pass a fixed chain of checks and then a mode-specific
 * start. Some modes wait inside the call until a wait helper returns; others return while still
 * running and are ended later by SendMovementStopToController, which picks its stop sequence from
 * the stored MovementMode. Zero-point setting chains limit writes, a referencing run, an encoder
 * command and a parameter save, and each Async method runs its synchronous counterpart through
 * TaskConverter.ToTaskAsync.
 */
namespace Item.Ralvitia.ObjectService
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Threading;
    using System.Timers;

    using System.IO.Ports;
    using Item.Ralvitia.ComService;
    using Item.Ralvitia.Utils;
    using System.Resources;
    using Item.Logger;

    public sealed partial class ObjectService : IObjectService, IDisposable
    {
        #region IObjectService implementation

        /// <summary>
        /// Sends a command to the device itself
        /// </summary>
        /// <param name="Command">Command</param>
        public LogErrorCodes SendDeviceCommandToController(RalvitiaCmd Command)
        {
            // The command is logged before dispatch, so every request is recorded even when it
            // later fails or is not handled by the switch below.
            LogEvent("Send Controller Command: " + Command.ToString(), (int)LogErrorCodes.ControllerCommand, false, LogType.Info, null);
            // Commands with their own block return their own code. SendAllValuesToController,
            // ReadAllValuesFromController, RestoreTempObjectsAndDisconnect,
            // DeviceSetFactoryValuesWithoutCommParas and any unlisted command leave the switch and
            // return OK, whatever their calls reported.
            switch(Command)
            {
                case RalvitiaCmd.EnableController:
                    {
                        // Polls STATUSWORD until EndstufeAktiv is set or 2000 ms have passed since
                        // StartTime. Each pass that finds the bit clear writes REGLERFREIGABE =
                        // OnlyPC and sleeps 500 ms. With fast reads, writes happen near 0, 500,
                        // 1000 and 1500 ms and the loop gives up near 2000 ms.
                        DateTime StartTime = DateTime.UtcNow;
                        StatusWord StatusWord = 0;

                        do
                        {
                            StatusWord = (StatusWord)ReadComObjectFromController_Internal(ComObjectType.STATUSWORD).GetValue<uint>(-1);

                            // The write is sent only while the bit is clear. The check after it
                            // tests the same value that was read before the sleep, so a success
                            // caused by the write is only seen by the next pass's fresh read.
                            if (!StatusWord.HasFlag(StatusWord.EndstufeAktiv))
                            {
                                WriteComObject(ComObjectType.REGLERFREIGABE, (uint)ReglerFreigabeSelector.OnlyPC);
                                Thread.Sleep(500);
                            }

                            if (StatusWord.HasFlag(StatusWord.EndstufeAktiv))
                            {
                                break;
                            }

                            TimeSpan Delta = DateTime.UtcNow - StartTime;

                            // The time limit is measured from StartTime, so slow STATUSWORD reads
                            // also count against the 2000 ms budget.
                            if (Delta.TotalMilliseconds >= 2000.0)
                            {
                                break;
                            }

                        }while(true);

                        // The outcome comes from the last value read inside the loop: bit set
                        // returns OK, bit clear returns CommandTimeout.
                        if (!StatusWord.HasFlag(StatusWord.EndstufeAktiv))
                        {
                            return LogErrorCodes.CommandTimeout;
                        }

                        return LogErrorCodes.OK;
                    }

                case RalvitiaCmd.DisableController:
                    {
                        // Mirror image of EnableController. It writes REGLERFREIGABE = Disabled
                        // while EndstufeAktiv is still set and succeeds once a read shows the bit
                        // clear, with the same 500 ms pause and 2000 ms limit.
                        DateTime StartTime = DateTime.UtcNow;
                        StatusWord StatusWord = (StatusWord)ReadComObjectFromController_Internal(ComObjectType.STATUSWORD).GetValue<uint>(-1);

                        do
                        {
                            StatusWord = (StatusWord)ReadComObjectFromController_Internal(ComObjectType.STATUSWORD).GetValue<uint>(-1);

                            if (StatusWord.HasFlag(StatusWord.EndstufeAktiv)) {
                                WriteComObject(ComObjectType.REGLERFREIGABE, (uint)ReglerFreigabeSelector.Disabled);
                                Thread.Sleep(500);
                            }

                            if (!StatusWord.HasFlag(StatusWord.EndstufeAktiv))
                            {
                                break;
                            }

                            TimeSpan Delta = DateTime.UtcNow - StartTime;

                            if (Delta.TotalMilliseconds >= 2000.0)
                            {
                                break;
                            }

                        } while (true);

                        // CommandTimeout here means EndstufeAktiv was still set on the last read
                        // inside the loop.
                        if (StatusWord.HasFlag(StatusWord.EndstufeAktiv))
                        {
                            return LogErrorCodes.CommandTimeout;
                        }

                        return LogErrorCodes.OK;
                    }
                case RalvitiaCmd.DeviceReset:
                    {
                        // ComStatus is set to OFFLINE and position data is cleared before
                        // Connection.Reset. Other code reading them during the reset therefore
                        // sees the device as offline.
                        Thread.Sleep(250);
                        this.ComStatus = ComStatus.OFFLINE;
                        LogErrorCodes Error = LogErrorCodes.OK;

                        ClearPositionData();

                        // On success the connection is marked CONNECTED and
                        // OnStartConnection(false) runs. If DisableBusSystemsAfterReset is set,
                        // bus systems are deactivated and the clearance selector becomes OnlyPC.
                        // The flag is then cleared, so this extra step happens once per setting of
                        // the flag.
                        if (Connection.Reset())
                        {
                            this.ComStatus = ComStatus.CONNECTED;
                            OnStartConnection(false);

                            if (DisableBusSystemsAfterReset)
                            {
                                DeactivateAllBusSystems();
                                SetClearanceSelector(ReglerFreigabeSelector.OnlyPC);
                                DisableBusSystemsAfterReset = false;
                            }
                        }
                        else
                        {
                            // On failure the connection is stopped, ComStatus becomes
                            // TRYCONNECTION, and the method reports CommandTimeout.
                            OnStopConnection(false);
                            this.ComStatus = ComStatus.TRYCONNECTION;
                            Error = LogErrorCodes.CommandTimeout;
                        }

                        // This Success log entry is written on both branches, including the failed
                        // reset; only the returned code tells the two outcomes apart.
                        LogEvent("DeviceReset completed", (int)LogErrorCodes.DeviceResetCompleted, true, LogType.Success, null);

                        return Error;
                    }
                case RalvitiaCmd.SaveData:
                    {
                        Thread.Sleep(250);

                        // A false result from SaveParams is reported as SaveParamsFailed with a
                        // warning log, and no retry is made.
                        if (!Connection.SaveParams())
                        {
                            LogEvent("SaveParams failed", (int)LogErrorCodes.SaveParamsFailed, true, LogType.Warn, null);
                            return LogErrorCodes.SaveParamsFailed;
                        }

                        LogEvent("SaveParams completed", (int)LogErrorCodes.SaveParamsCompleted, true, LogType.Success, null);

                        return LogErrorCodes.OK;
                    }

                case RalvitiaCmd.SaveToSD:
                    {
                        Thread.Sleep(250);

                        // Success returns SaveToSDCompleted rather than OK, so a caller that only
                        // accepts OK treats a successful save as a failure. Any other write result
                        // is passed back unchanged.
                        LogErrorCodes Result = WriteComObject(ComObjectType.SDCARDCOMMAND, SDCardCommand.SAVE_TO_SD);

                        if (Result == LogErrorCodes.OK)
                        {
                            LogEvent("SaveToSD completed", (int)LogErrorCodes.SaveToSDCompleted, true, LogType.Success, null);
                            return LogErrorCodes.SaveToSDCompleted;
                        }

                        return Result;
                    }

                case RalvitiaCmd.ReadFromSD:
                    {
                        Thread.Sleep(250);

                        // The device is treated as offline as soon as the load command has been
                        // written, whatever the write returned. If the write failed, ComStatus
                        // goes back to CONNECTED and CommandFailed is returned.
                        LogErrorCodes Result = WriteComObject(ComObjectType.SDCARDCOMMAND, SDCardCommand.LOAD_FROM_SD);
                        this.ComStatus = ComStatus.OFFLINE;
                        ClearPositionData();

                        if (Result == LogErrorCodes.OK)
                        {
                            Thread.Sleep(10000); // we have to wait for the device read all parameters from SD card

                            int i = 0;

                            // After the 10 s wait, up to 19 reconnect attempts are made (i runs
                            // from 1 to 19). Each attempt is preceded by 250 ms, adding about 4.75
                            // s before the command gives up.
                            while (++i < 20)
                            {
                                Thread.Sleep(250);

                                // Any device type other than NONE counts as reconnected.
                                // ClearConnection and OnStartConnection(false) then run, and
                                // LoadFromSDCompleted is returned rather than OK.
                                if (Connection.Connect() != ComDeviceType.NONE)
                                {
                                    Connection.ClearConnection();
                                    this.ComStatus = ComStatus.CONNECTED;
                                    OnStartConnection(false);
                                    LogEvent("ReadFromSD completed", (int)LogErrorCodes.LoadFromSDCompleted, true, LogType.Success, null);

                                    return LogErrorCodes.LoadFromSDCompleted;
                                }
                            }

                            // Every attempt failed: the connection is stopped, ComStatus goes to
                            // TRYCONNECTION and CommandTimeout is returned.
                            OnStopConnection(false);
                            this.ComStatus = ComStatus.TRYCONNECTION;
                            Result = LogErrorCodes.CommandTimeout;
                        }
                        else
                        {
                            this.ComStatus = ComStatus.CONNECTED;
                            Result = LogErrorCodes.CommandFailed;
                        }

                        return Result;
                    }

                case RalvitiaCmd.DeviceSetFactoryValuesAndReset:
                    {
                        // Follows the DeviceReset pattern but calls Connection.Init instead of
                        // Connection.Reset and has no bus-system step. As with DeviceReset, the
                        // Success log runs on both branches.
                        Thread.Sleep(250);
                        this.ComStatus = ComStatus.OFFLINE;
                        LogErrorCodes Error = LogErrorCodes.OK;

                        ClearPositionData();

                        if (Connection.Init()) {
                            this.ComStatus = ComStatus.CONNECTED;
                            OnStartConnection(false);
                        }else {
                            OnStopConnection(false);
                            this.ComStatus = ComStatus.TRYCONNECTION;
                            Error = LogErrorCodes.CommandTimeout;
                        }

                        LogEvent("DeviceSetFactoryValuesAndReset completed", (int)LogErrorCodes.DeviceToFactorySettingsCompleted, true, LogType.Success, null);

                        return Error;
                    }

                case RalvitiaCmd.SendAllValuesToController:
                    // Pushes every communication object with ComStatusFlags.NONE. Its result is
                    // discarded and OK is returned.
                    WriteAllComObjectsToController(ComStatusFlags.NONE);
                    break;

                case RalvitiaCmd.ReadAllValuesFromController:
                    // Reuses the OnStartConnection(false) call that follows a successful reconnect
                    // in the reset and SD branches.
                    OnStartConnection(false);
                    break;

                case RalvitiaCmd.RestoreTempObjectsAndDisconnect:
                    // RestoreObjects runs before Connection.Disconnect, so any controller traffic
                    // it needs happens while the connection is still open.
                    RestoreObjects();
                    Connection.Disconnect();
                    break;

                case RalvitiaCmd.DeviceSetFactoryValuesWithoutCommParas:
                    {
                        Thread.Sleep(250);
                        ClearPositionData();
                        // Writes SETDEFAULT with CommParameterType.DEFAULT. Unlike
                        // DeviceSetFactoryValuesAndReset, ComStatus is left unchanged, no
                        // reconnect is attempted, and the write result is not returned.
                        WriteComObject(ComObjectType.SETDEFAULT, (int)CommParameterType.DEFAULT);
                    }
                    break;
            }

            // Reached only by the commands that break out of the switch and by commands the switch
            // does not list.
            return LogErrorCodes.OK;
        }


        public async Task<LogErrorCodes> SendMovementCommandToControllerAsync(MovementMode Movement, double Position = 0, double Speed = 0, double Acceleration = 0, PositioningMode Mode = PositioningMode.NoChange, bool ForceMode = true) {
            // Runs the blocking overload through TaskConverter.ToTaskAsync. ConfigureAwait(false)
            // lets the continuation resume without the caller's synchronization context.
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => SendMovementCommandToController(Movement, Position, Speed, Acceleration, Mode, ForceMode)).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks run in this order: connection, digital inputs, controller errors, reference
        /// (position moves only), power stage (non-calibration moves only). The first failing check
        /// sets MovementStatus and returns. NormalStop and NotAus skip every check after the connection
        /// test.
        /// </summary>
        public LogErrorCodes SendMovementCommandToController(MovementMode Movement, double Position = 0, double Speed = 0, double Acceleration = 0,  PositioningMode Mode = PositioningMode.NoChange, bool ForceMode = true) {
            // The connection test comes first and applies to every mode, including NormalStop and
            // NotAus, which then get MovementStatus OFFLINE and no stop command.
            if (ComStatus != ComStatus.CONNECTED) {
                MovementStatus = MovementStatus.OFFLINE;
                LogEvent("SendMovementCommandToController - Not connected to controller", (int)LogErrorCodes.NotConnected, true, LogType.Error, null);
                return LogErrorCodes.NotConnected;
            }

            LogEvent("SendMovementCommandToController(" + Movement.ToString() + ", " + Position.ToString("0.0") + ", " + Speed.ToString("0.0") + ", " + Acceleration.ToString("0.0") + ", " + Mode.ToString() + ", " + ForceMode.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);

            LogErrorCodes Error = LogErrorCodes.OK;

            // For NotAus and NormalStop, SendMovementStopToController picks its branch from the
            // mode stored by the previous call. this.MovementMode only takes the new value near
            // the end of this method.
            switch(Movement){
                case MovementMode.NotAus:
                    // For NotAus, the enable is withdrawn first and then the mode-specific stop is
                    // sent.
                    WriteComObject(ComObjectType.REGLERFREIGABE, (uint)ReglerFreigabeSelector.Disabled);
                    Error = SendMovementStopToController();
                break;
                case MovementMode.NormalStop:
                    Error = SendMovementStopToController();
                break;
            }

            // NormalStop and NotAus skip every remaining check. All other modes use the single
            // STATUSWORD value read here for both the reference check and the enable check.
            if (Movement != MovementMode.NormalStop && Movement != MovementMode.NotAus)
            {
                // The ReferenzPositionSet and EndstufeAktiv bits of the status word gate the moves
                // below.
                uint statusWord = GetComObjectValue<uint>(ComObjectType.STATUSWORD);

                // Inputs 4 and 5 are checked only when CurrentController requires them. Either
                // required input being off gives MovementStatus NOSWITCH and NoPowerOrNotEnabled.
                if ((!IsDinEnabled(4) && CurrentController.RequiresDin4) || (!IsDinEnabled(5) && CurrentController.RequiresDin5))
                {
                    MovementStatus = MovementStatus.NOSWITCH;
                    LogEvent("SendMovementCommandToController - Controller or power not enabled.", (int)LogErrorCodes.NoPowerOrNotEnabled, true, LogType.Error, null);
                    return LogErrorCodes.NoPowerOrNotEnabled;
                }

                // HasError blocks every non-stop mode, including calibration and referencing.
                if (HasError) {
                    MovementStatus = MovementStatus.ERROR;
                    LogEvent("SendMovementCommandToController - controller errors.", (int)LogErrorCodes.ControllerErrorsPresent, true, LogType.Error, null);
                    return LogErrorCodes.ControllerErrorsPresent;
                }

                // Only MoveToWaypoint and MoveToPosition require ReferenzPositionSet. Jogging,
                // torque, speed, calibration and referencing modes can run without it.
                if (Movement == MovementMode.MoveToWaypoint || Movement == MovementMode.MoveToPosition)
                {
                    if ((statusWord & (uint)StatusWord.ReferenzPositionSet) == 0)
                    {
                        MovementStatus = MovementStatus.NOREFERENCE;
                        LogEvent("SendMovementCommandToController - No reference position.", (int)LogErrorCodes.NoReferencePosition, true, LogType.Error, null);

                        return LogErrorCodes.NoReferencePosition;
                    }
                }

                GetComObjectValue<uint>(ComObjectType.REGLERFREIGABESELECTOR);

                // The four calibration modes skip the EndstufeAktiv test. Every other non-stop
                // mode needs that bit in the value read above.
                if (Movement != MovementMode.CalibrateMotor && Movement != MovementMode.CalibrateAngleEncoder && Movement != MovementMode.CalibrateMotorVoltage && Movement != MovementMode.CalibrateExtents) {
                    if ((statusWord & (uint)StatusWord.EndstufeAktiv) == 0)
                    {
                        MovementStatus = MovementStatus.NOENABLE;
                        LogEvent("SendMovementCommandToController - Controller not enabled.", (int)LogErrorCodes.ControllerNotEnabled, true, LogType.Error, null);

                        return LogErrorCodes.ControllerNotEnabled;
                    }
                }
            }

            // Cases that open their own block return from inside it and never reach the shared
            // bookkeeping at the end. Cases ending in break continue to it after their start call.
            switch (Movement)
            {
                case MovementMode.CalibrateMotor:
                    {
                        // The software limits are read before the identification and written back
                        // after it, clamped to the range -100000 to 100000. For example, a stored
                        // minimum of -250000 is written back as -100000, while a minimum of -500
                        // stays -500.
                        double SWENDSWITCHMINIMUMH = GetComObjectValue<double>(ComObjectType.SWENDSWITCHMINIMUMH);
                        double SWENDSWITCHMAXIMUMH = GetComObjectValue<double>(ComObjectType.SWENDSWITCHMAXIMUMH);
                        Error = Movement_CalibrateMotorStart();
                        LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + Movement.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);
                        this.MovementMode = Movement;

                        LastMovementSwitch = DateTime.UtcNow;
                        SetMovementStatus(MovementStatus.STARTED);

                        // Waits up to 120000 ms for the identification to start and end, and
                        // passes the wait result to ExecuteAndMergeError together with the start
                        // result.
                        ExecuteAndMergeError(ref Error, WaitForIdentStartAndEnd(120000));

                        // Unlike the other waiting cases, this one does not assign MovementMode
                        // afterwards. It stays CalibrateMotor, so a later stop takes the
                        // CalibrateMotor branch of SendMovementStopToController.
                        LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + MovementMode.NormalStop.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);

                        // The identification status and the listed parameters are read back from
                        // the controller after the wait and before the end status is decided.
                        ReadComObjectFromController_Internal(ComObjectType.IDENTSTATUS);
                        ReadComObjectFromController_Internal(ComObjectType.CURRENTGAIN);
                        ReadComObjectFromController_Internal(ComObjectType.CURRENTTIME);
                        ReadComObjectFromController_Internal(ComObjectType.SPEEDCONTROLGAIN);
                        ReadComObjectFromController_Internal(ComObjectType.SPEEDCONTROLTIME);
                        ReadComObjectFromController_Internal(ComObjectType.SPEEDACTUALFILTER);
                        ReadComObjectFromController_Internal(ComObjectType.POSCONTROLGAIN);
                        ReadComObjectFromController_Internal(ComObjectType.POLEPAIRS);
                        ReadComObjectFromController_Internal(ComObjectType.RESOLVEROFFSET);
                        ReadComObjectFromController_Internal(ComObjectType.MOTOR_PHASEORDER);

                        // The end status depends on IdentMOKStatus containing IdentSuccess, not on
                        // Error. An identification without that flag ends as ERROR even when Error
                        // is OK.
                        SetMovementStatus(IdentMOKStatus.HasFlag(IdentMOKStatus.IdentSuccess) ? MovementStatus.NORMALEND : MovementStatus.ERROR);

                        WriteComObject(ComObjectType.SWENDSWITCHMINIMUMH, Math.Max(-100000.0, SWENDSWITCHMINIMUMH));
                        WriteComObject(ComObjectType.SWENDSWITCHMAXIMUMH, Math.Min(100000.0, SWENDSWITCHMAXIMUMH));

                        return Error;
                    }

                case MovementMode.CalibrateExtents:
                    {
                        // MovementMode and STARTED are set before Movement_DoMessfahrt runs with
                        // ForceMode. Afterwards MovementMode stays CalibrateExtents, and no end
                        // status is set in this case.
                        LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + Movement.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);
                        this.MovementMode = Movement;

                        LastMovementSwitch = DateTime.UtcNow;
                        SetMovementStatus(MovementStatus.STARTED);

                        Error = Movement_DoMessfahrt(ForceMode);

                        LogEvent("Switching Movement: " + Movement.ToString() + " -> " + this.MovementMode.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);

                        return Error;
                    }

                case MovementMode.MoveToPosition:
                    {
                        // SetPosition receives Mode, Position, Speed and Acceleration together
                        // with the value 264, and Movement_PositionierenStart is then called with
                        // the same 264. The other literal arguments are passed as they stand.
                        SetPosition(264, Mode, Position, Speed, Acceleration, 5, -1, -1, 0);

                        Error = Movement_PositionierenStart(264, ForceMode);

                        LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + Movement.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);
                        this.MovementMode = Movement;

                        LastMovementSwitch = DateTime.UtcNow;
                        SetMovementStatus(MovementStatus.STARTED);

                        // Waits up to 120000 ms and passes the target Position to the wait.
                        // Afterwards MovementMode becomes NormalStop and the status NORMALEND,
                        // whatever Error holds.
                        ExecuteAndMergeError(ref Error, WaitForMovementStartAndEnd(120000, Position));

                        LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + MovementMode.NormalStop.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);
                        this.MovementMode = MovementMode.NormalStop;
                        SetMovementStatus(MovementStatus.NORMALEND);

                        return Error;
                    }


                case MovementMode.CalibrateMotorVoltage:
                    {
                        // Writes AUTOPARAM = MOTOR_ID_I and waits through
                        // WaitForPowerStageToggleOnAndThenOff with a 5000 ms limit. The end status
                        // is NORMALEND whatever Error holds, and only CURRENTGAIN and CURRENTTIME
                        // are read back.
                        Error = WriteComObject(ComObjectType.AUTOPARAM, (int)AutoParam2C8.MOTOR_ID_I);
                        LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + Movement.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);
                        this.MovementMode = Movement;

                        LastMovementSwitch = DateTime.UtcNow;
                        SetMovementStatus(MovementStatus.STARTED);

                        ExecuteAndMergeError(ref Error, WaitForPowerStageToggleOnAndThenOff(5000));

                        LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + MovementMode.NormalStop.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);
                        this.MovementMode = MovementMode.NormalStop;
                        SetMovementStatus(MovementStatus.NORMALEND);

                        ReadComObjectFromController_Internal(ComObjectType.CURRENTGAIN);
                        ReadComObjectFromController_Internal(ComObjectType.CURRENTTIME);

                        return Error;
                    }

                case MovementMode.CalibrateAngleEncoder:
                    {
                        // Same flow as CalibrateMotorVoltage but with MOTOR_ID_W. It reads back
                        // POLEPAIRS, RESOLVEROFFSET and MOTOR_PHASEORDER instead.
                        Error = WriteComObject(ComObjectType.AUTOPARAM, (int)AutoParam2C8.MOTOR_ID_W);
                        LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + Movement.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);
                        this.MovementMode = Movement;

                        LastMovementSwitch = DateTime.UtcNow;
                        SetMovementStatus(MovementStatus.STARTED);

                        ExecuteAndMergeError(ref Error, WaitForPowerStageToggleOnAndThenOff(5000));

                        LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + MovementMode.NormalStop.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);
                        this.MovementMode = MovementMode.NormalStop;
                        SetMovementStatus(MovementStatus.NORMALEND);

                        ReadComObjectFromController_Internal(ComObjectType.POLEPAIRS);
                        ReadComObjectFromController_Internal(ComObjectType.RESOLVEROFFSET);
                        ReadComObjectFromController_Internal(ComObjectType.MOTOR_PHASEORDER);

                        return Error;
                    }

                case MovementMode.StartReferencingProcess:
                    {
                        // Calls Movement_ReferenzfahrtStart directly, leaving REFERENZMETHODE and
                        // SETCONFIGWORD as they are, then waits up to 120000 ms.
                        // NULLIMPULSDISTANCE is read back after the run.
                        Error = Movement_ReferenzfahrtStart(ForceMode);
                        LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + Movement.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);
                        this.MovementMode = Movement;

                        LastMovementSwitch = DateTime.UtcNow;
                        SetMovementStatus(MovementStatus.STARTED);

                        ExecuteAndMergeError(ref Error, WaitForReferencingOnAndThenOff(120000));

                        LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + MovementMode.NormalStop.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);
                        this.MovementMode = MovementMode.NormalStop;
                        SetMovementStatus(MovementStatus.NORMALEND);

                        ReadComObjectFromController_Internal(ComObjectType.NULLIMPULSDISTANCE);

                        return Error;
                    }

                case MovementMode.NoDriveReferencing:
                    {
                        // Goes through StartReferencing with NO_MOVEMENT, which writes
                        // REFERENZMETHODE = NoDriveReferencing and SETCONFIGWORD before the start.
                        // The end handling matches StartReferencingProcess.
                        Error = StartReferencing(ReferenceDirection.NO_MOVEMENT, ForceMode);
                        LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + Movement.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);
                        this.MovementMode = Movement;

                        LastMovementSwitch = DateTime.UtcNow;
                        SetMovementStatus(MovementStatus.STARTED);

                        ExecuteAndMergeError(ref Error, WaitForReferencingOnAndThenOff(120000));

                        LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + MovementMode.NormalStop.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);
                        this.MovementMode = MovementMode.NormalStop;
                        SetMovementStatus(MovementStatus.NORMALEND);

                        ReadComObjectFromController_Internal(ComObjectType.NULLIMPULSDISTANCE);

                        return Error;
                    }

                case MovementMode.MoveToWaypoint:
                    // For waypoints, Position is truncated to int and passed to
                    // Movement_PositionierenStart; for example, 3.9 becomes 3. Unlike
                    // MoveToPosition, SetPosition is not written first.
                    Error = Movement_PositionierenStart((int)Position, ForceMode);
                    break;

                case MovementMode.MoveBackwards:
                    // Both directions call the same Movement_AnfahrenStart, and no direction is
                    // passed from here.
                    Error = Movement_AnfahrenStart(ForceMode);
                    break;

                case MovementMode.MoveForward:
                    Error = Movement_AnfahrenStart(ForceMode);
                    break;

                case MovementMode.MoveTorqueBackwards:
                    // The torque target is the DREHMOMENT object value, negated for backwards; for
                    // example, 2.5 becomes SollDrehmoment = -2.5. It is assigned before
                    // Movement_DrehmomentStart is called.
                    SollDrehmoment = -GetComObjectValue<double>(ComObjectType.DREHMOMENT);
                    Error = Movement_DrehmomentStart(ForceMode);
                    break;

                case MovementMode.MoveTorqueForward:
                    SollDrehmoment = GetComObjectValue<double>(ComObjectType.DREHMOMENT);
                    Error = Movement_DrehmomentStart(ForceMode);
                    break;

                case MovementMode.MoveRPMBackwards:
                    // The speed comes from the DREHZAHL object and is passed as an argument,
                    // negated for the backwards direction.
                    Error = Movement_DrehzahlStart(-GetComObjectValue<double>(ComObjectType.DREHZAHL), ForceMode);
                    break;

                case MovementMode.MoveRPMForward:
                    Error = Movement_DrehzahlStart(GetComObjectValue<double>(ComObjectType.DREHZAHL), ForceMode);
                    break;

                case MovementMode.StartReversingProcess:
                    // Movement_ReversierenStart takes no ForceMode, so the ForceMode argument has
                    // no effect for this mode.
                    Error = Movement_ReversierenStart();
                    break;

                case MovementMode.JogBackwards:
                    Error = Movement_JogBackward(ForceMode);
                    break;

                case MovementMode.JogForward:
                    Error = Movement_JogForward(ForceMode);
                    break;
            }

            // The non-blocking moves land here, still running when this method returns.
            // MovementMode is updated only after the start command. NormalStop and NotAus also
            // record their mode here but do not mark a movement as active.
            LogEvent("Switching Movement: " + this.MovementMode.ToString() + " -> " + Movement.ToString(), (int)LogErrorCodes.MovementCommand, false, LogType.Info, null);
            // The stop modes also record NormalStop or NotAus here. Neither is listed in
            // SendMovementStopToController, so a following stop request takes its default branch.
            this.MovementMode = Movement;

            if (Movement != MovementMode.NormalStop && Movement != MovementMode.NotAus)
            {
                // STARTED, MovementActive and LastMovementSwitch are set even when Error is not
                // OK.
                this.MovementStatus = MovementStatus.STARTED;
                MovementActive = true;

                LastMovementSwitch = DateTime.UtcNow;
            }

            return Error;
        }

        public async Task<LogErrorCodes> SendMovementStopToControllerAsync(){
            // Same TaskConverter wrapper pattern as the movement command.
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => SendMovementStopToController()).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a stop command to the controller
        /// </summary>
        public LogErrorCodes SendMovementStopToController()
        {
            // STATUSWORD is read once, up front. Only the reversing and referencing branches use
            // it: they write their REGLERFREIGABE value only while ReversierungAktiv or
            // ReferenzfahrtAktiv is set.
            uint _StatusWord = ReadComObjectFromController_Internal(ComObjectType.STATUSWORD).GetValue<uint>(-1);

            // The branch comes from this.MovementMode, the last mode recorded by
            // SendMovementCommandToController, not from anything the controller reports.
            switch (this.MovementMode)
            {
                case MovementMode.CalibrateMotor:
                    WriteComObject(ComObjectType.IDENTCONTROL, 0);
                    break;

                case MovementMode.CalibrateExtents:
                    MessfahrtStop(MovementStatus.STOPPED);
                    break;

                case MovementMode.StartReversingProcess:
                    if ((_StatusWord & (uint)StatusWord.ReversierungAktiv) != 0)
                    {
                        WriteComObject(ComObjectType.REGLERFREIGABE, (uint)ReglerFreigabeSelector.ProcessReversal);
                    }
                    break;

                case MovementMode.StartReferencingProcess:
                case MovementMode.NoDriveReferencing:
                    if ((_StatusWord & (uint)StatusWord.ReferenzfahrtAktiv) != 0)
                    {
                        WriteComObject(ComObjectType.REGLERFREIGABE, (uint)ReglerFreigabeSelector.ProcessenReferencing);
                        // NULLIMPULSDISTANCE is read back after a referencing stop, as the
                        // referencing cases also do at their normal end.
                        ReadComObjectFromController_Internal(ComObjectType.NULLIMPULSDISTANCE);
                    }
                    break;

                case MovementMode.MoveToWaypoint:
                case MovementMode.NotDocumented:
                case MovementMode.JogBackwards:
                case MovementMode.JogForward:
                    // These modes and the default branch write the same REGLERFREIGABE value 37u.
                    WriteComObject(ComObjectType.REGLERFREIGABE, 37u);
                    break;

                case MovementMode.CalibrateMotorVoltage:
                case MovementMode.CalibrateAngleEncoder:
                    // Both auto-parameter calibrations are stopped by writing STOP_AUTO_PARAM to
                    // AUTOPARAM rather than by changing REGLERFREIGABE.
                    WriteComObject(ComObjectType.AUTOPARAM, (int)AutoParam2C8.STOP_AUTO_PARAM);
                    break;

                case MovementMode.MoveBackwards:
                case MovementMode.MoveForward:
                case MovementMode.MoveTorqueBackwards:
                case MovementMode.MoveTorqueForward:
                case MovementMode.MoveRPMBackwards:
                case MovementMode.MoveRPMForward:
                    // Continuous moves are stopped by zeroing both targets and setting the speed
                    // and torque selection matrices to Acceleration and TorqueNoRamp.
                    // REGLERFREIGABE is not written on this path.
                    WriteComObject(ComObjectType.DREHMOMENTSOLLWERT, 0);
                    WriteComObject(ComObjectType.DREHZAHLSOLLWERT, 0);
                    WriteComObject(ComObjectType.SPEEDSELECTIONMATRIX, (int)SpeedSelectionMatrix.Acceleration);
                    WriteComObject(ComObjectType.TORQUESELECTIONMATRIX, (int)TorqueSelectionMatrix.TorqueNoRamp);


                    break;

                case MovementMode.MoveToPosition:
                default:
                    WriteComObject(ComObjectType.REGLERFREIGABE, 37u);
                    break;
            }

            // STOPPED and MovementActive = false are set after every branch, and OK is returned
            // without checking any write result.
            this.MovementStatus = MovementStatus.STOPPED;
            MovementActive = false;

            return LogErrorCodes.OK;
        }


        /// <summary>
        /// Sends an encoder command to the device
        /// </summary>
        public async Task<LogErrorCodes> SendEncoderCommandAsync(EncoderCommand cmd){
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => SendEncoderCommand(cmd)).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends an encoder command to the device
        /// </summary>
        public LogErrorCodes SendEncoderCommand(EncoderCommand cmd)
        {
            // Commands are sent only when CurrentMotor has an absolute encoder. Otherwise nothing
            // is written and NoEncoderCommandIgnored is returned, which SetZeroPoint then passes
            // to ExecuteAndMergeError.
            if (CurrentMotor.HasAbsoluteEncoder)
            {
                LogEvent("Send Encoder Command: " + cmd.ToString(), (int)LogErrorCodes.EncoderCommand, false, LogType.Info, null);
                Thread.Sleep(250);
                return WriteComObject(ComObjectType.ENCODER_SENDCOMMAND, (int)cmd);
            }

            return LogErrorCodes.NoEncoderCommandIgnored;
        }

        /// <summary>
        /// Sets the zero point to the current position. You must make sure that the maschine is in the position you want to have as your zero point.
        /// First of all, this sets the ReferenzMethode to the given method. After that it reads the usable distance and
        /// sets SWENDSWITCHMINIMUMH, SWENDSWITCHMAXIMUMH and OFFSETREFPOSH accordingly.
        /// AFTER the reference process was started, this method sets the current position offset in the absolute encoder.
        /// Finally, it saves the parameters.
        /// </summary>
        /// <param name="ZeroPointOffset">The offset that should be set for the zero position</param>
        /// <param name="NewRefMethod">The method that should be used for the reference method after setting the zero point</param>
        /// <param name="ForceMode">Indicates that existing reference methods are overwritten</param>
        public async Task<LogErrorCodes> SetZeroPointAsync(double ZeroPointOffset, ReferenceMethod NewRefMethod, bool ForceMode = true)
        {
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => SetZeroPoint(ZeroPointOffset, NewRefMethod, ForceMode)).ConfigureAwait(false);
        }

        /// <summary>
        /// Each later step runs even when an earlier one failed, because every result is passed to
        /// ExecuteAndMergeError together with Error instead of returning early.
        /// </summary>
        public LogErrorCodes SetZeroPoint(double ZeroPointOffset, ReferenceMethod NewRefMethod, bool ForceMode = true)
        {
            LogErrorCodes Error = LogErrorCodes.OK;
            double Delta = GetComObjectValue<double>(ComObjectType.USABLEDISTANCE);
            // The value returned by CalculateAndSetSecurityDistance is used only in OFFSETREFPOSH.
            double Sec = CalculateAndSetSecurityDistance();

            Error = WriteComObject(ComObjectType.REFERENZMETHODE, (int)NewRefMethod);

            // The six methods listed here select the first OFFSETREFPOSH formula, and every other
            // method uses the second.
            bool RequiresSimulationForFinalPosition = NewRefMethod == ReferenceMethod.EndSwitchPos || NewRefMethod == ReferenceMethod.EndSwitchZeroPulsePos || NewRefMethod == ReferenceMethod.LimitStopPos || NewRefMethod == ReferenceMethod.LimitStopZeroPulsePos || NewRefMethod == ReferenceMethod.RefSwitchPos || NewRefMethod == ReferenceMethod.RefSwitchZeroPulsePos;

            double SWENDSWITCHMAXIMUMH = 0.0, SWENDSWITCHMINIMUMH = 0.0, OFFSETREFPOSH = 0.0;

            // Both limits are computed the same way in both branches; only OFFSETREFPOSH differs.
            // With Delta = 500, ZeroPointOffset = 20, TOLERANCEDISTANCE = 5 and Sec = 10, the
            // maximum is 500 - 20 + 5 = 485 and the minimum is -20 - 5 = -25. OFFSETREFPOSH is
            // -500 + 20 - 10 = -490 for the listed methods, or 20 + 10 = 30 otherwise.
            if (RequiresSimulationForFinalPosition)
            {
                SWENDSWITCHMAXIMUMH = Delta - ZeroPointOffset + TOLERANCEDISTANCE;
                SWENDSWITCHMINIMUMH = -ZeroPointOffset - TOLERANCEDISTANCE;
                OFFSETREFPOSH = -Delta + ZeroPointOffset - Sec;
            }
            else
            {
                SWENDSWITCHMAXIMUMH = Delta - ZeroPointOffset + TOLERANCEDISTANCE;
                SWENDSWITCHMINIMUMH = -ZeroPointOffset - TOLERANCEDISTANCE;
                OFFSETREFPOSH = ZeroPointOffset + Sec;
            }

            ExecuteAndMergeError(ref Error, WriteComObject(ComObjectType.SWENDSWITCHMAXIMUMH, SWENDSWITCHMAXIMUMH));
            ExecuteAndMergeError(ref Error, WriteComObject(ComObjectType.SWENDSWITCHMINIMUMH, SWENDSWITCHMINIMUMH));
            ExecuteAndMergeError(ref Error, WriteComObject(ComObjectType.OFFSETREFPOSH, OFFSETREFPOSH));

            // CURRENTLY_SET matches none of StartReferencing's direction cases, so the
            // NewRefMethod written above stays in REFERENZMETHODE. SETCONFIGWORD is still written
            // before the start.
            ExecuteAndMergeError(ref Error, StartReferencing(ReferenceDirection.CURRENTLY_SET, ForceMode));
            ExecuteAndMergeError(ref Error, WaitForReferencingOnAndThenOff(120000));
            // The encoder offset command is sent only after WaitForReferencingOnAndThenOff has
            // returned. It is sent only when CurrentMotor has an absolute encoder.
            ExecuteAndMergeError(ref Error, SendEncoderCommand(EncoderCommand.SET_POSITION_OFFSET_AND_SAVE_PARAMETERS));

            // SaveData waits 250 ms and calls Connection.SaveParams. Its result is merged like the
            // others, so a failed save also shows in the returned code.
            ExecuteAndMergeError(ref Error, SendDeviceCommandToController(RalvitiaCmd.SaveData));

            return Error;
        }

        /// <summary>
        /// Starts the reference process according to current parameters in SWENDSWITCH, SWENDSWITCHH, OFFSETREFPOS or OFFSETREFPOSH, referenceMethod (REFERENZMETHODE) and reference setup (SETCONFIGWORD. You must make sure that the referencing mechanism is installed and is not crashing into a mechanical stop.
        /// Also, all switches beside the emergency switch (RefSwitchk, EndSwitch) which are used for the reference process must not be connected to emergency switch connection. Only the emergency switch connection (HALT) is used as an emergency switch with register ProdNoLimitSwitch, and no reference and endswitch connection can be used.
        /// </summary>
        /// <param name="_ReferenceDirection">Indicate if the reference process is positive or negative according to REFERENZMETHODE</param>
        /// <param name="ForceMode">Indicates that existing reference methods are overwritten</param>
        public async Task<LogErrorCodes> StartReferencingAsync(ReferenceDirection _ReferenceDirection = ReferenceDirection.CURRENTLY_SET, bool ForceMode = true){
            // Same TaskConverter wrapper pattern as the other Async methods.
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => StartReferencing(_ReferenceDirection, ForceMode)).ConfigureAwait(false);
        }

        /// <summary>
        /// Chooses REFERENZMETHODE from the direction, then always writes SETCONFIGWORD and calls
        /// Movement_ReferenzfahrtStart, merging each result into Error. CURRENTLY_SET writes no
        /// method and keeps whatever REFERENZMETHODE already holds.
        /// </summary>
        public LogErrorCodes StartReferencing(ReferenceDirection _ReferenceDirection = ReferenceDirection.CURRENTLY_SET, bool ForceMode = true)
        {
            LogErrorCodes Error = LogErrorCodes.OK;

            switch (_ReferenceDirection)
            {
                case ReferenceDirection.POSITIVE:
                    // A non-zero PRODNOLIMITSWITCH writes BlockPositivePos as it is. Zero, as well
                    // as whatever Get returns when GetValue falls back, writes the negated integer
                    // value, so a method value of 7 would be written as -7.
                    if (Get(ComObjectType.PRODNOLIMITSWITCH).GetValue<int>(-1) != 0)
                    {
                        // regular running block
                        Error = WriteComObject(ComObjectType.REFERENZMETHODE, (int)ReferenceMethod.BlockPositivePos);
                    }
                    else
                    {
                        // invert direction sign for running block for right-to-left feed devices
                        Error = WriteComObject(ComObjectType.REFERENZMETHODE, -(int)ReferenceMethod.BlockPositivePos);
                    }

                    break;

                case ReferenceDirection.NEGATIVE:
                    // Same sign rule as the positive direction, applied to BlockNegativePos.
                    if (Get(ComObjectType.PRODNOLIMITSWITCH).GetValue<int>(-1) != 0)
                    {
                        // regular running block
                        Error = WriteComObject(ComObjectType.REFERENZMETHODE, (int)ReferenceMethod.BlockNegativePos);   // reference going into a negative limit stop
                    }
                    else
                    {
                        // invert direction sign for running block for right-to-left feed devices
                        Error = WriteComObject(ComObjectType.REFERENZMETHODE, -(int)ReferenceMethod.BlockNegativePos);    // reference going into a negative limit stop
                    }

                    break;

                case ReferenceDirection.NO_MOVEMENT:
                    Error = WriteComObject(ComObjectType.REFERENZMETHODE, (int)ReferenceMethod.NoDriveReferencing);  // reference going to the current position (initial point)
                    break;
            }

            ExecuteAndMergeError(ref Error, WriteComObject(ComObjectType.SETCONFIGWORD, (int)ConfigWord.USE_OFFSETREFPOS_TO_SET_REFERENCE_POSITION));    // use the parameter OFFSETREFPOSH or OFFSETREFPOS always as a relative distance for setting the encoder distance

            // A failed method or config write does not prevent the start. The start still runs and
            // its result is merged into Error.
            ExecuteAndMergeError(ref Error, Movement_ReferenzfahrtStart(ForceMode));

            return Error;
        }

        /// <summary>
        /// Sets digital outputs of the RalvitiaPC. Note: the device must be in bootloader mode!
        /// </summary>
        public async Task<LogErrorCodes> SetDigitalOutputAsync(DigitalOut Which, bool Value){
            // Runs SetDigitalOutput through TaskConverter.ToTaskAsync like the other Async
            // wrappers.
            return await TaskConverter.ToTaskAsync<LogErrorCodes>(() => SetDigitalOutput(Which, Value)).ConfigureAwait(false);
        }
        #endregion
    }
}

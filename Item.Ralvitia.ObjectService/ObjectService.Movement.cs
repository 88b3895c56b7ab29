/*
 * Runs drive procedures on the controller through reads and writes of ComObjects.
 * Movement_DoMessfahrt is a blocking state machine that polls status, position, speed and inputs
 * every 25 ms. It prepares the controller, runs three alternating reference passes, averages the
 * measured travel of the last two, makes a final reference run and writes the derived distances
 * and switch positions. MessfahrtStop ends that loop by setting AbortMessfahrt and resetting
 * MessfahrtState, both of which the loop condition tests. The remaining methods prepare torque
 * mode, watch speed in torque mode, turn the feed constant into numerator and divisor pairs and
 * re-raise change events for unit-dependent objects.
 */
using Item.Logger;
using System;
using System.Linq;
using System.Threading;
using Item.Ralvitia.ComService;

namespace Item.Ralvitia.ObjectService
{
    public sealed partial class ObjectService : IObjectService, IDisposable
    {
        internal static int TRANSMISSION_TIMEOUT = 200;
        internal static int CONNECT_TIMEOUT = 5000;
        private static itemProductData itemProducts = null;
        private static double TOLERANCEDISTANCE = 5;
        /// <summary>
        /// Starting value of securityDist in Movement_DoMessfahrt; the Preparation step replaces it
        /// with the result of CalculateAndSetSecurityDistance before any pass runs.
        /// </summary>
        private static double SECURITYDISTANCE_LIMITSWITCH = 10;

        /// <summary>
        /// Returns MessfahrtAlreadyStarted while a run is active, MovementFailed_WrongMode when the
        /// mode is not positioning and ForceMode is false, MovementAbortedForError or
        /// MessfahrtTimeout from the final step, and MovementAbortedForException on any exception.
        /// It returns OK otherwise, including for runs ended earlier by MessfahrtStop. Each poll
        /// reads the inputs once and runs the case for the current MessfahrtState. Breaks inside
        /// cases only leave the switch, so LastInputs is still updated.
        /// </summary>
        private LogErrorCodes Movement_DoMessfahrt(bool ForceMode)
        {
            try
            {
                if (MessfahrtState != MessfahrtStep.None)
                {
                    return LogErrorCodes.MessfahrtAlreadyStarted;
                }
                // These values are written back before the error and timeout returns of the last
                // step and after the loop ends.
                double oldVergFiltTime = GetComObjectValue<double>(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT);
                uint oldRGS = GetComObjectValue<uint>(ComObjectType.REGLERFREIGABESELECTOR);
                MessfahrtState = MessfahrtStep.RequestedStart;
                AbortMessfahrt = false;
                uint currentInputs = 0;
                StatusWord status;
                double posActual = 0;
                double posActualOld = 0;
                bool refActive = false;
                bool refPositive = false;
                bool refActiveChecked = false;
                double speedActual;
                // The three timers measure time since the last counted movement, since the current
                // step began and since the controller cleared ReferenceFahrtAktiv.
                DateTime timerActualChange = DateTime.UtcNow;
                DateTime timerStep = DateTime.UtcNow;
                DateTime timerRefDone = DateTime.UtcNow;
                double hwEnd0 = 0;
                double hwEnd1 = 0;
                double hwRefSwitch = 0;
                double maxDist = 0;
                int passIndex = 0;
                double totalRawDistanceAccum = 0;
                int totalRawDistanceCount = 0;
                bool dirChanged = false;
                double distToReturn = 0;
                double securityDist = SECURITYDISTANCE_LIMITSWITCH;

                // MessfahrtStop sets AbortMessfahrt and resets the state to None, so the loop ends
                // after the iteration in which a step calls it.
                while (MessfahrtState != MessfahrtStep.None && !AbortMessfahrt)
                {
                    Thread.Sleep(25);
                    status = (StatusWord)GetComObjectValue<uint>(ComObjectType.STATUSWORD);
                    double posActualOldLocal = posActual;
                    posActual = GetComObjectValue<double>(ComObjectType.POSACTUAL);
                    speedActual = GetComObjectValue<double>(ComObjectType.SPEEDACTUAL);
                    // Movement only counts when the position has moved more than 0.01 from
                    // posActualOld and the speed magnitude exceeds 0.25. Then timerActualChange
                    // restarts and posActualOld takes the previous sample. Creep below these
                    // thresholds lets timerActualChangeMs grow, and the end and timeout checks
                    // rely on that.
                    if (Math.Abs(posActual - posActualOld) > 0.01 && Math.Abs(speedActual) > 0.25)
                    {
                        timerActualChange = DateTime.UtcNow;
                        posActualOld = posActualOldLocal;
                    }
                    double timerStartMs = (DateTime.UtcNow - timerStep).TotalMilliseconds;
                    double timerActualChangeMs = (DateTime.UtcNow - timerActualChange).TotalMilliseconds;
                    // The inputs are shifted right by one bit. The bit 6 and bit 7 masks, and the
                    // reference switch mask (shifted the same way), are applied to this shifted
                    // value.
                    currentInputs = GetComObjectValue<uint>(ComObjectType.DIGITALINPUTS) >> 1;
                    // After Preparation, losing EndstufeAktiv stops the run with STOPPED and
                    // leaves the loop directly. The saved values are then restored and OK is
                    // returned.
                    if ((int)MessfahrtState > (int)MessfahrtStep.Preparation && !status.HasFlag(StatusWord.EndstufeAktiv))
                    {
                        MessfahrtStop(MovementStatus.STOPPED);
                        break;
                    }
                    switch (MessfahrtState)
                    {
                        case MessfahrtStep.RequestedStart:
                            // Moves to the next enum value and starts the step timer used by the
                            // 1000 ms preparation timeout.
                            MessfahrtState += 1;
                            timerStep = DateTime.UtcNow;
                            break;
                        case MessfahrtStep.Preparation:
                            // Preparation does one corrective action per poll and re-checks on the
                            // next one. It first clears bit 8 of CONFIGWORD224, then gets
                            // EndstufeAktiv set, then sets positioning mode. Only when all three
                            // hold does it write the run parameters and move on. If this takes
                            // over 1000 ms from entering the step, the run stops with NOSWITCH.
                            uint configWord224 = GetComObjectValue<uint>(ComObjectType.CONFIGWORD224);
                            if ((configWord224 & (1 << 8)) != 0)
                            {
                                WriteComObject(ComObjectType.CONFIGWORD224, configWord224 & ~(uint)(1 << 8));
                            }
                            else if (!status.HasFlag(StatusWord.EndstufeAktiv))
                            {
                                uint configRegSelector = GetComObjectValue<uint>(ComObjectType.REGLERFREIGABESELECTOR);
                                // The && binds first: the PC enable is written when the selector
                                // is FieldbusAndPC with digital input 5 enabled, or when it is
                                // AlwaysTrue.
                                if (configRegSelector == (int)ReglerFreigabeSelector.FieldbusAndPC && IsDinEnabled(5) || configRegSelector == (int)ReglerFreigabeSelector.AlwaysTrue)
                                {
                                    WriteComObject(ComObjectType.REGLERFREIGABE, (uint)ReglerFreigabeType.PC_Enable);
                                    Thread.Sleep(500);
                                }
                                else if (CurrentController.Series == "BL" && configRegSelector != (int)ReglerFreigabeSelector.AlwaysTrue)
                                {
                                    // This only changes the selector; EndstufeAktiv is checked
                                    // again on later polls until the 1000 ms timeout.
                                    SetClearanceSelector(ReglerFreigabeSelector.OnlyPC);
                                }
                                else
                                {
                                    // MessfahrtStop ends the loop, so the break leaves the step
                                    // without reaching the timeout check.
                                    MessfahrtStop(MovementStatus.NOENABLE);
                                    LogEvent("DoMessfahrt - Unable to enable controller, please do so manually.", (int)LogErrorCodes.ControllerNotEnabled, true, LogType.Error, null);
                                    break;
                                }
                            }
                            else if (GetComObjectValue<uint>(ComObjectType.BETRIEBSART) != (int)BetriebsArt.Positioning)
                            {
                                if (ForceMode)
                                {
                                    WriteComObject(ComObjectType.BETRIEBSART, (uint)BetriebsArt.Positioning);
                                }
                                else
                                {
                                    // Without ForceMode a wrong operating mode ends the drive
                                    // without restoring the saved filter time or selector. The
                                    // state goes back to None so the drive can be started again.
                                    MessfahrtState = MessfahrtStep.None;
                                    return LogErrorCodes.MovementFailed_WrongMode;
                                }
                                // Reached only with ForceMode, after the new mode has been
                                // written.
                                WaitForOperatingModeToggle(500, BetriebsArt.Positioning);
                            }
                            else
                            {
                                // The software limits are at least 100000, or twice the current
                                // absolute position if that is larger. For example, position
                                // -70000 gives 140000 and position 3000 gives 100000. The same
                                // value is used below as the reference search range.
                                double swLimits = Math.Max(100000, Math.Abs(GetComObjectValue<double>(ComObjectType.POSACTUAL)) * 2); // BUGHUNT#80400_2; 01.09.2012; Since we might change the position actual offset set software endschalter furher out
                                // P5 #104875; 26.04.2013; Setting swend switches first so we have sw end switches while swapping units
                                WriteComObject(ComObjectType.SWENDSWITCHMINIMUMH, -swLimits);
                                WriteComObject(ComObjectType.SWENDSWITCHMAXIMUMH, swLimits);

                                MessfahrtSpeed = GetComObjectValue<double>(ComObjectType.REFSPEED);

                                securityDist = CalculateAndSetSecurityDistance();

                                // Default Position Pointer
                                WriteComObject(ComObjectType.POSITIONPOINTER, 0x102, ComObjectType.POSITIONSPEED, MessfahrtSpeed);

                                // P52 #79670; 17.07.2012; Per LIOBR-3182 making connections robust against reconnects
                                lock (PointerAccessLocker)
                                {
                                    // Ref. Pointer
                                    WriteComObject(ComObjectType.POSITIONPOINTER, 0x102, ComObjectType.POSITIONSPEED, MessfahrtSpeed);
                                    // Inside the PointerAccessLocker lock, the pointer writes and
                                    // the values that follow them happen without another holder of
                                    // the lock switching the pointer in between.
                                    WriteComObject(ComObjectType.POSITIONPOINTER, 0x100, ComObjectType.POSITIONCONTROLWORD, 0);
                                    WriteComObject(ComObjectType.POSITIONENDH, 100.0);
                                    WriteComObject(ComObjectType.POSITIONSPEED, MessfahrtSpeed);
                                    WriteComObject(ComObjectType.POSITIONENDSPEED, (double)0);
                                    WriteComObject(ComObjectType.POSITIONACCEL, (double)1000);
                                    WriteComObject(ComObjectType.POSITIONDECEL, (double)1000);
                                    WriteComObject(ComObjectType.POSITIONRESTWEGTRIGGER, (double)0);
                                    WriteComObject(ComObjectType.POSITIONRUCKFREI, 5);
                                    WriteComObject(ComObjectType.POSITIONCONTROLWORD2, 0);

                                    WriteComObject(ComObjectType.REFSUCHBEREICHH, swLimits);
                                    // The filter time of 150 set here is replaced by the saved
                                    // value when the run ends normally, by timeout or by error.
                                    WriteComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT, 150);
                                    WriteComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERNEGH, -5.0);
                                    WriteComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERPOSH, 5.0);
                                }

                                MessfahrtState = MessfahrtStep.StartRefPass;
                                timerStep = DateTime.UtcNow;
                                break;
                            }
                            if (timerStartMs > 1000)
                            {
                                MessfahrtStop(MovementStatus.NOSWITCH);
                                LogEvent("DoMessfahrt - Timeout while preparing the operation. Unable to set values.", (int)LogErrorCodes.MessfahrtTimeout, true, LogType.Error, null);
                            }
                            break;

                        case MessfahrtStep.StartRefPass:
                            // P51 #78296: Endschalterlage pruefen
                            WriteComObject(ComObjectType.SETCONFIGWORD, 1 << 9); // MC_CFGWORD400 Set Bit 9
                            // Even passes (0 and 2) use offset +1.0 and method 17, and the odd
                            // pass 1 uses -1.0 and method 18, so consecutive passes alternate. The
                            // method's sign is negative when PRODNOLIMITSWITCH reads 0.
                            if (passIndex % 2 == 0)
                            {
                                WriteComObject(ComObjectType.OFFSETREFPOSH, 1.00); // 1.0 mm
                                // P5 #104853; 26.04.2013; Check the limit switch we come over
                                if (Get(ComObjectType.PRODNOLIMITSWITCH).GetValue<int>() != 0)
                                {
                                    WriteComObject(ComObjectType.REFERENZMETHODE, 17);
                                }
                                else
                                {
                                    WriteComObject(ComObjectType.REFERENZMETHODE, -17);
                                }
                            }
                            else
                            {
                                WriteComObject(ComObjectType.OFFSETREFPOSH, -1.00); // -1.0 mm
                                                                                    // P5 #104853; 26.04.2013; Check the limit switch we come over
                                if (Get(ComObjectType.PRODNOLIMITSWITCH).GetValue<int>() != 0)
                                {
                                    WriteComObject(ComObjectType.REFERENZMETHODE, 18);
                                }
                                else
                                {
                                    WriteComObject(ComObjectType.REFERENZMETHODE, -18);
                                }
                            }
                            // Per-pass tracking is reset. distToReturn starts at double.MaxValue
                            // and timerActualChange at MinValue, so the start check in the next
                            // step cannot fire on movement seen before this pass.
                            maxDist = 0;
                            dirChanged = false;
                            distToReturn = double.MaxValue;
                            refActive = false;
                            refPositive = false;
                            timerActualChange = DateTime.MinValue;
                            Movement_ReferenzfahrtStart(ForceMode);
                            MessfahrtState = MessfahrtStep.WaitForRefCompletion;
                            timerStep = DateTime.UtcNow;
                            break;

                        case MessfahrtStep.WaitForRefCompletion:
                            // Phase one: the pass counts as started when the controller reports
                            // ReferenceFahrtAktiv, when movement was seen within 500 ms, or when
                            // 1500 ms have passed since the step began.
                            if (!refActive && !refPositive)
                            {
                                if (status.HasFlag(StatusWord.ReferenceFahrtAktiv) || timerActualChangeMs < 500 || timerStartMs > 1500)
                                {
                                    refActive = true;
                                    refActiveChecked = false;
                                    timerActualChange = DateTime.UtcNow;
                                }
                            }
                            else if (!refPositive)
                            {
                                double absPosActual = Math.Abs(posActual);
                                // While the absolute position keeps growing, maxDist and
                                // distToReturn follow it. After the first smaller sample,
                                // dirChanged stays set, and distToReturn drops to any smaller
                                // absolute position above both securityDist and half of maxDist.
                                // Example with securityDist 10: a reading of 800 sets both to 800,
                                // then 795 and 790 lower distToReturn to 790. A reading of 300 is
                                // ignored because it is not above 400.
                                if (absPosActual >= maxDist)
                                {
                                    maxDist = absPosActual;
                                    distToReturn = absPosActual;
                                }
                                else
                                {
                                    dirChanged = true;
                                }
                                if (dirChanged && absPosActual < distToReturn && absPosActual > securityDist && absPosActual > maxDist * 0.5)
                                {
                                    distToReturn = absPosActual;
                                }
                                uint flag = 1U << 6;
                                // Edges are found by comparing with the previous poll: bit 6 going
                                // from 1 to 0 records hwEnd0, and bit 7 going from 0 to 1 records
                                // hwEnd1. Only the last such edge of a pass is kept.
                                if ((currentInputs & flag) != (LastInputs & flag) && (currentInputs & flag) == 0)
                                {
                                    hwEnd0 = posActual;
                                }
                                flag = 1U << 7;
                                if ((currentInputs & flag) != (LastInputs & flag) && (currentInputs & flag) != 0)
                                {
                                    hwEnd1 = posActual;
                                }

                                // BUGHUNT#80400_3; 01.09.2012; The ref. limit switch is separate from PNP0/1 and will be send via internal commands
                                flag = (uint)GetComObjectValue<int>(ComObjectType.DIGINREFSWITCH) >> 1;
                                if ((currentInputs & flag) != (LastInputs & flag) && (currentInputs & flag) != 0)
                                {
                                    hwRefSwitch = posActual;
                                }

                                // Once the flag clears, timerRefDone starts the first time only.
                                // refPositive is set after 250 ms without counted movement or 10 s
                                // after the flag cleared, whichever comes first.
                                if (!status.HasFlag(StatusWord.ReferenceFahrtAktiv))
                                {
                                    if (!refActiveChecked)
                                    {
                                        refActiveChecked = true;
                                        timerRefDone = DateTime.UtcNow;
                                    }

                                    // set refPositive to true in special cases where movement without actual movement occurrs or ref.
                                    // was done without setting the 'ReferenzFahrtActive' flag.
                                    if (timerActualChangeMs > 250 || (DateTime.UtcNow - timerRefDone).TotalMilliseconds > 10000)
                                    {
                                        refActive = false;
                                        refPositive = true;
                                    }
                                }
                            }
                            else
                            {
                                if (Math.Abs(posActual) > maxDist)
                                    maxDist = Math.Abs(posActual);
                                // Phase three: pass 0 is not counted, and passes 1 and 2 each add
                                // distToReturn + 2 to the sum. After pass 2, passIndex is 3 and
                                // the final run starts. The break skips the timeout check below.
                                if (!HasError)
                                {
                                    if (passIndex > 0)
                                    {
                                        totalRawDistanceAccum += distToReturn + 2;
                                        ++totalRawDistanceCount;
                                    }
                                    ++passIndex;
                                    if (passIndex < 3)
                                        MessfahrtState = MessfahrtStep.StartRefPass;
                                    else
                                        MessfahrtState = MessfahrtStep.StartReturnToNegativeLimit;
                                    timerStep = DateTime.UtcNow;
                                    break;
                                }
                                else
                                {
                                    MessfahrtStop(MovementStatus.ERROR);
                                }
                            }
                            // The timeout needs both conditions, over 2000 ms in this step and
                            // over 2000 ms without counted movement, so a long pass that keeps
                            // moving is not cut off.
                            if (timerStartMs > 2000 && timerActualChangeMs > 2000)
                            {
                                MessfahrtStop(MovementStatus.NOSWITCH);
                                LogEvent("DoMessfahrt - Timeout while waiting for RefPositive completion.", (int)LogErrorCodes.MessfahrtTimeout, true, LogType.Error, null);
                            }
                            break;

                        case MessfahrtStep.StartReturnToNegativeLimit:
                            // The final run uses securityDist as the reference offset and the same
                            // method choice as the even passes.
                            WriteComObject(ComObjectType.OFFSETREFPOSH, securityDist); // P46 #68161 Return to pos. SW limit
                            WriteComObject(ComObjectType.SETCONFIGWORD, 1 << 9); // MC_CFGWORD400 Set Bit 9

                            if (Get(ComObjectType.PRODNOLIMITSWITCH).GetValue<int>() != 0)
                            {
                                WriteComObject(ComObjectType.REFERENZMETHODE, 17);
                            }
                            else
                            {
                                WriteComObject(ComObjectType.REFERENZMETHODE, -17);
                            }
                            refActive = false;
                            refPositive = false;
                            timerActualChange = DateTime.MinValue;
                            Movement_ReferenzfahrtStart(ForceMode);
                            MessfahrtState = MessfahrtStep.WaitForNegativeLimitAndCleanup;
                            timerStep = DateTime.UtcNow;
                            break;

                        case MessfahrtStep.WaitForNegativeLimitAndCleanup:
                            // Same start and end detection as WaitForRefCompletion, without
                            // recording distances or switch edges.
                            if (!refActive && !refPositive)
                            {
                                if (status.HasFlag(StatusWord.ReferenceFahrtAktiv) || timerActualChangeMs < 500 || timerStartMs > 1500)
                                {
                                    refActive = true;
                                    refActiveChecked = false;
                                    timerActualChange = DateTime.UtcNow;
                                }
                            }
                            else if (!refPositive)
                            {
                                if (!status.HasFlag(StatusWord.ReferenceFahrtAktiv))
                                {
                                    if (!refActiveChecked)
                                    {
                                        refActiveChecked = true;
                                        timerRefDone = DateTime.UtcNow;
                                    }

                                    // Set refPositive to true in special cases where movement without actual movement or a ref. without setting the 'ReferenzFahrtActive' flag occurrs.
                                    if (timerActualChangeMs > 250 || (DateTime.UtcNow - timerRefDone).TotalMilliseconds > 10000)
                                    {
                                        refActive = false;
                                        refPositive = true;
                                    }
                                }
                            }
                            else
                            {
                                SetDefaultTippSpeed();

                                // Average of the two counted passes. Example: distToReturn values
                                // of 798 and 800 give (800 + 802) / 2 = 801. With securityDist 10,
                                // usableDistance is 781, the software maximum becomes 781 - 10 + 5
                                // = 776 and the search range becomes 901.
                                double totalDistance = totalRawDistanceAccum / totalRawDistanceCount;
                                double usableDistance = totalDistance - securityDist * 2;
                                // Results are written only when no error is pending and
                                // usableDistance is positive. Otherwise the run is logged with its
                                // error codes and stopped, and the saved values are restored
                                // before returning.
                                if (!HasError && usableDistance > 0)
                                {
                                    // P51 #78296: Wenn alles gut ging die im Testlauf Ermittelten Parameter permanent setzen.
                                    WriteComObject(ComObjectType.TOTALDISTANCE, totalDistance);
                                    WriteComObject(ComObjectType.USABLEDISTANCE, usableDistance);
                                    WriteComObject(ComObjectType.HWENDSWITCH0, hwEnd0);
                                    WriteComObject(ComObjectType.HWENDSWITCH1, hwEnd1);
                                    WriteComObject(ComObjectType.HWREFSWITCH, hwRefSwitch);
                                    WriteComObject(ComObjectType.SWENDSWITCHMINIMUMH, -5.0);
                                    WriteComObject(ComObjectType.SWENDSWITCHMAXIMUMH, usableDistance - securityDist + 5);
                                    WriteComObject(ComObjectType.REFSUCHBEREICHH, totalDistance + 100);
                                    SendEncoderCommand(EncoderCommand.SET_POSITION_OFFSET_AND_SAVE_PARAMETERS);

                                    // After MessfahrtStop, the loop condition ends the loop, and
                                    // the common exit restores the saved values and returns OK.
                                    MessfahrtStop(MovementStatus.NORMALEND);
                                    timerStep = DateTime.UtcNow;
                                    LogEvent("DoMessfahrt - Completed with " + CurrentErrorCodes.Count + " errors.", 0, true, LogType.Success, null);
                                    break;
                                }
                                else
                                {
                                    var errors = string.Join(" | ", CurrentErrorCodes);
                                    LogEvent("DoMessfahrt - Aborted with " + CurrentErrorCodes.Count + " errors and UsableDistance of " + usableDistance.ToString("0.0")
                                        + (string.IsNullOrWhiteSpace(errors) ? "" : " Error: " + errors), (int)LogErrorCodes.MovementAbortedForError, true, LogType.Error, null);
                                    MessfahrtStop(MovementStatus.ERROR);
                                    WriteComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT, oldVergFiltTime);
                                    SetClearanceSelector((ReglerFreigabeSelector)oldRGS);
                                    return LogErrorCodes.MovementAbortedForError;
                                }
                            }
                            // Only this last step returns directly on timeout. The earlier
                            // timeouts stop the run and fall through to the common exit, which
                            // returns OK.
                            if (timerStartMs > 2000 && timerActualChangeMs > 2000)
                            {
                                MessfahrtStop(MovementStatus.NOSWITCH);
                                LogEvent("DoMessfahrt - Timeout while waiting for ReturnToZero completion.", (int)LogErrorCodes.MessfahrtTimeout, true, LogType.Error, null);
                                WriteComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT, oldVergFiltTime);
                                SetClearanceSelector((ReglerFreigabeSelector)oldRGS);
                                return LogErrorCodes.MessfahrtTimeout;
                            }
                            break;
                    }
                    // Previous inputs, used by the next poll's edge detection.
                    LastInputs = currentInputs;
                }
                WriteComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT, oldVergFiltTime);
                SetClearanceSelector((ReglerFreigabeSelector)oldRGS);
                return LogErrorCodes.OK;
            }
            catch (Exception e)
            {
                // On any exception, the PC enable is written, the run is stopped with EXCEPTION,
                // and MovementMode and MovementActive are reset before logging.
                WriteComObject(ComObjectType.REGLERFREIGABE, (uint)ReglerFreigabeType.PC_Enable);
                MessfahrtStop(MovementStatus.EXCEPTION); // BUGHUNT#80405; 01.09.2012; Message exception had no default label
                MovementMode = MovementMode.NormalStop;
                MovementActive = false;
                LogEvent("DoMessfahrt - Aborted due to exception!", (int)LogErrorCodes.MovementAbortedForException, true, LogType.Error, e);
                return LogErrorCodes.MovementAbortedForException;
            }
        }

        /// <summary>
        /// Sets AbortMessfahrt and returns MessfahrtState to None, which ends the
        /// Movement_DoMessfahrt loop and lets a new run start. When bit 11 of the status word reads
        /// as set, it also writes REGLERFREIGABE with the value 38.
        /// </summary>
        private void MessfahrtStop(MovementStatus Status)
        {
            AbortMessfahrt = true;
            SetMovementStatus(Status);
            MessfahrtState = MessfahrtStep.None;
            if ((GetComObjectValue<uint>(ComObjectType.STATUSWORD) & (1 << 11)) != 0)
            {
                // Also Reglerfreigabe Fieldbus&PC FB wenn aktiv gesetzt
                WriteComObject(ComObjectType.REGLERFREIGABE, 38u);
            }
        }

        /// <summary>
        /// Acts only when the torque setpoint read from the controller is 0. It then compares the
        /// absolute speed with the value stored by the previous such call. At 60 or more and
        /// rising, VerticalDirection records whether the speed is negative, and REGLERFREIGABE is
        /// written with 2. Example: a previous value of 55 and a current speed of -70 set
        /// VerticalDirection true. Always returns OK.
        /// </summary>
        private LogErrorCodes CheckDrehmoment()
        {
            if (ReadComObjectFromController_Internal(ComObjectType.DREHMOMENTSOLLWERT).GetValue<double>() == 0)
            {
                // SYNCLIO#5 #73265; 22.06.2012; Checking vertical direction to take wrong usage of the device into account
                double actualSpeed = ReadComObjectFromController_Internal(ComObjectType.SPEEDACTUAL).GetValue<double>();
                double absActualSpeed = Math.Abs(actualSpeed);
                if (absActualSpeed >= 60 && LastActualSpeed >= 0.0 && absActualSpeed > LastActualSpeed)
                {
                    VerticalDirection = actualSpeed < 0;
                    WriteComObject(ComObjectType.REGLERFREIGABE, 2u); 
                }
                LastActualSpeed = absActualSpeed;
            }
            return LogErrorCodes.OK;
        }
        /// <summary>
        /// Switches to torque mode the way Movement_DoMessfahrt switches to positioning, returning
        /// MovementFailed_WrongMode without ForceMode. TORQUESELECTORA is set to 1 first. With a
        /// nonzero DREHZAHLGRENZE, the speed setpoint becomes that limit with the sign of
        /// SollDrehmoment; for example, a limit of 1500 and SollDrehmoment -2 give -1500. With a
        /// zero limit, the setpoint is 0 and the selection matrix is 0x10. The PC enable is written
        /// only when RegelbereitAktiv is clear.
        /// </summary>
        private LogErrorCodes DrehmomentPrepare(bool ForceMode)
        {
            if (Get(ComObjectType.BETRIEBSART).GetValue<uint>() != (uint)BetriebsArt.ControlledByTorque)
            {
                if (ForceMode)
                {
                    WriteComObject(ComObjectType.BETRIEBSART, (uint)BetriebsArt.ControlledByTorque);
                }
                else
                {
                    return LogErrorCodes.MovementFailed_WrongMode;
                }
                WaitForOperatingModeToggle(500, BetriebsArt.ControlledByTorque);
            }
            ComObject co = Get(ComObjectType.TORQUESELECTORA);
            co.SetValue(1);
            SendComObjectToController_Internal(co);
            if (ComObjects[ComObjectType.DREHZAHLGRENZE].GetValue<double>() != 0.0)
            {
                if (Get(ComObjectType.TORQUESELECTIONMATRIX).GetValue<int>() != (int)TorqueSelectionMatrix.TorqueNoRamp)
                {
                    WriteComObject(ComObjectType.TORQUESELECTIONMATRIX, (int)TorqueSelectionMatrix.TorqueNoRamp);
                }
                WriteComObject(ComObjectType.REFMUX10, 0x3);

                co = Get(ComObjectType.TORQUESELECTORB);
                co.SetValue(0);
                SendComObjectToController_Internal(co);
                double newRefSpeed = ComObjects[ComObjectType.DREHZAHLGRENZE].GetValue<double>();
                if (SollDrehmoment < 0)
                {
                    newRefSpeed = -newRefSpeed;
                }
                WriteComObject(ComObjectType.DREHZAHLSOLLWERT, newRefSpeed);
            }
            else
            {
                WriteComObject(ComObjectType.DREHZAHLSOLLWERT, 0);
                WriteComObject(ComObjectType.TORQUESELECTIONMATRIX, 0x10);
            }
            if ((ComObjects[ComObjectType.STATUSWORD].GetValue<uint>() & (uint)StatusWord.RegelbereitAktiv) == 0)
            {
                WriteComObject(ComObjectType.REGLERFREIGABE, (uint)ReglerFreigabeType.PC_Enable);
            }
            return LogErrorCodes.OK;
        }

        /// <summary>
        /// Position ratio: a whole number n gives 1 over n, so 5 gives 1 over 5. Otherwise it is
        /// 10000000 divided by the constant, truncated, over 10000000, so 2.5 gives 4000000 over
        /// 10000000. Speed and acceleration both use 60 times the position numerator over the same
        /// divisor, so 5 gives 60 over 5.
        /// </summary>
        private void WriteTotalFeedConstant()
        {
            // 100 is written back into TotalFeedConstant, so later calls and readers see the
            // replaced value.
            if (TotalFeedConstant == 0)
            {
                TotalFeedConstant = 100;
            }
            int numerator;
            int divisor;
            if (TotalFeedConstant - (int)TotalFeedConstant == 0)
            {
                numerator = 1;
                divisor = (int)TotalFeedConstant;
            }
            else
            {
                numerator = (int)(10000000 / TotalFeedConstant);
                divisor = 10000000;
            }
            WriteComObject(ComObjectType.POSNUMERATOR, numerator);
            WriteComObject(ComObjectType.POSDIVISOR, divisor);
            // Below about 0.28, 60 times the numerator passes the int range; numerator and divisor
            // are then divided by 10 together. Example: 0.25 gives 240000000 over 1000000.
            long speedNumerator = numerator * 60L;
            while (speedNumerator > int.MaxValue)
            {
                speedNumerator /= 10;
                divisor /= 10;
            }
            numerator = (int)speedNumerator;
            WriteComObject(ComObjectType.SPEEDNUMERATOR, numerator);
            WriteComObject(ComObjectType.SPEEDDIVISOR, divisor);
            WriteComObject(ComObjectType.ACCELNUMERATOR, numerator);
            WriteComObject(ComObjectType.ACCELDIVISOR, divisor);
        }
        /// <summary>
        /// When MOTIONTYPE reads 0, the constant is 1. Otherwise it is CurrentLMU's FeedConstant
        /// divided by the gearbox reduction, computed in double so that 10 and 4 give 2.5 rather
        /// than 2.
        /// </summary>
        internal void CalculateTotalFeedConstant()
        {
            TotalFeedConstant = Get(ComObjectType.MOTIONTYPE).GetValue<uint>() == 0 ? 1 : (double)CurrentLMU.FeedConstant / CurrentGearbox.GearReduction;
        }

        /// <summary>
        /// Raises the changed event for SCALEAOUT0, SCALEAOUT1 and every object whose OutUnitType
        /// is one of the listed position, speed, acceleration or rotor angle units. Other objects
        /// get no event.
        /// </summary>
        private void UpdateMotionObjects()
        {
            foreach (var item in ComObjects.Values)
            {
                if (item.ID == ComObjectType.SCALEAOUT0 || item.ID == ComObjectType.SCALEAOUT1 || //Analog Channels
                    item.OutUnitType == ComUnitType.POS || item.OutUnitType == ComUnitType.POSH || item.OutUnitType == ComUnitType.POSMM || item.OutUnitType == ComUnitType.ACCEL
                    || item.OutUnitType == ComUnitType.SPEEDMMS || item.OutUnitType == ComUnitType.SPEED || item.OutUnitType == ComUnitType.ROTORANGLE1000)
                {
                    RaiseComObjectChangedEvent(item);
                }
            }
        }
        /// <summary>
        /// Same pattern for objects whose OutUnitType is TORQUE, TORQUESCALE or TORQUECHANGE.
        /// </summary>
        private void UpdateTorqueObjects()
        {
            foreach (var item in ComObjects.Values)
            {
                if (item.OutUnitType == ComUnitType.TORQUE || item.OutUnitType == ComUnitType.TORQUESCALE || item.OutUnitType == ComUnitType.TORQUECHANGE)
                {
                    RaiseComObjectChangedEvent(item);
                }
            }
        }
    }
}

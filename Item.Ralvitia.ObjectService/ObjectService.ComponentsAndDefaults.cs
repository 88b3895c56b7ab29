/*
 * Applies catalogue data for a motor, gearbox, linear motion unit, temperature sensor and limit
 * switch to the drive's communication objects, writes default commissioning values, and starts the
 * various movement modes. Each component comes as a Load, Calculate and Write trio. Load looks the
 * product number up and either passes the record to Calculate or raises the component's changed
 * event with null. Calculate replaces the matching Current property and fills objects through
 * Set/Set64, while Write uses WriteComObject and also writes the product number. The movement
 * starters share one pattern: check BETRIEBSART, switch it and wait only when ForceMode is true,
 * then write a command word to REGLERFREIGABE.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Item.Ralvitia.ComService;

namespace Item.Ralvitia.ObjectService
{
	public sealed partial class ObjectService : IObjectService, IDisposable
	{
		#region Private

		/// <summary>
		/// Stores a clone as CurrentMotor, pushes motor constants through Set, recomputes the
		/// temperature bits in IOHCONTROLBITS, and finally raises MotorChanged with a further clone
		/// so subscribers never hold the stored instance.
		/// </summary>
		private void CalculateMotorData(MotorData data)
		{
			CurrentMotor = data.Clone();

			Set(ComObjectType.POLEPAIRS, data.PolePairs);
			Set(ComObjectType.TORQUECONSTANT, data.TorqueConstant);
			Set(ComObjectType.RESOLVEROFFSET, data.AngleEncoderOffset);
			Set(ComObjectType.TEMPSCHWELLE, data.AnalogTemperatureLimit);
			Set(ComObjectType.TEMPWARNSCHWELLE, data.MotorTemperatureWarning);

			// Phase order is inverted by controller series: with Direction true, a "BL" controller
			// gets 0 and any other series gets 1.
			if (CurrentController.Series == "BL")
			{
				// Im EC hat's halt andersrum zu sein, weil wir den Stecker um 180° drehen...
				// ...und im BL ist's normalerweise umgekehrt codiert
				Set(ComObjectType.MOTOR_PHASEORDER, data.Direction ? 0 : 1);
			}
			else
			{
				Set(ComObjectType.MOTOR_PHASEORDER, data.Direction ? 1 : 0);
			}

			TorqueConstant = data.TorqueConstant;

			// Read-modify-write, so bits of IOHCONTROLBITS outside the three temperature flags
			// keep their current values.
			uint Flags = GetComObjectValue<uint>(ComObjectType.IOHCONTROLBITS);

			// Lüfter und digitalen Sensor rausnehmen
			Flags &= ~(uint)(IOHControlBitsFlag.DigitalTemperature | IOHControlBitsFlag.DigitalTemperatureType | IOHControlBitsFlag.AnalogTemperature);

			// This flag is set when the data property is false, the opposite sense to the two
			// flags below; e.g. DigitalTemperatureType=false, AnalogTemperature=true,
			// DigitalTemperature=false sets DigitalTemperatureType and AnalogTemperature only.
			if (!data.DigitalTemperatureType)
			{
				Flags |= (uint)IOHControlBitsFlag.DigitalTemperatureType;
			}

			if (data.AnalogTemperature)
			{
				Flags |= (uint)IOHControlBitsFlag.AnalogTemperature;
			}

			if (data.DigitalTemperature)
			{
				Flags |= (uint)IOHControlBitsFlag.DigitalTemperature;
			}

			Set(ComObjectType.IOHCONTROLBITS, Flags);

			MotorChanged?.Invoke(this, CurrentMotor.Clone());
		}

		/// <summary>
		/// On a catalogue hit, recomputes the speed limit and maximum current after the gearbox is
		/// applied, because both are called only after CalculateGearboxUnitData has replaced
		/// CurrentGearbox; on a miss nothing is changed except that GearboxChanged fires with null.
		/// </summary>
		private void LoadGearboxData(int GearboxProductNumber)
		{
			var data = GetGearboxUnitData(GearboxProductNumber);

			if(data != null)
			{
				CalculateGearboxUnitData(data);

				SetDrehzahlGrenze(true);
				SetMotorMaxCurrent();

				UpdateCurrentMotorObject();
			}
			else
			{
				GearboxChanged?.Invoke(this, null);
			}
		}

		private void UpdateCurrentGearboxObject()
		{
		}

		/// <summary>
		/// CurrentGearbox is replaced before CalculateTotalFeedConstant and WriteTotalFeedConstant
		/// run, so any read of CurrentGearbox inside them sees the new unit rather than the
		/// previous one.
		/// </summary>
		private void WriteGearboxUnit(GearboxUnitData data)
		{
			CurrentGearbox = data.Clone();

			WriteComObject(ComObjectType.PRODNOGEARBOX, data.ProductNumber);

			CalculateTotalFeedConstant();
			WriteTotalFeedConstant();

			UpdateMotionObjects();

			GearboxChanged?.Invoke(this, CurrentGearbox.Clone());
		}

		/// <summary>
		/// Local counterpart of WriteGearboxUnit: the product number is not written and the feed
		/// constant is only calculated, not written.
		/// </summary>
		private void CalculateGearboxUnitData(GearboxUnitData data)
		{
			CurrentGearbox = data.Clone();

			CalculateTotalFeedConstant();

			UpdateMotionObjects();

			GearboxChanged?.Invoke(this, CurrentGearbox.Clone());
		}

		/// <summary>
		/// Same order as LoadGearboxData, with the LMU object refreshed before the motor object; a
		/// miss raises LMUChanged with null and leaves CurrentLMU untouched.
		/// </summary>
		private void LoadLinearMotionUnitData(int LinearUnitProductNumber)
		{
			var data = GetLinearUnitData(LinearUnitProductNumber);

			if(data != null)
			{
				CalculateLinearMotionUnitData(data);

				SetDrehzahlGrenze(true);
				SetMotorMaxCurrent();

				UpdateCurrentLMUObject();
				UpdateCurrentMotorObject();
			}
			else
			{
				LMUChanged?.Invoke(this, null);
			}
		}

		private void UpdateCurrentLMUObject()
		{
		}

		/// <summary>
		/// Writes the whole linear unit parameter set to the controller, then derives the security
		/// distance and motion objects from it, so those two calls depend on the writes above
		/// having been made first.
		/// </summary>
		private void WriteLinearMotionUnit(LinearUnitData data)
		{
			CurrentLMU = data.Clone();

			WriteComObject(ComObjectType.PRODNOLINEARUNIT, data.ProductNumber);

			CalculateTotalFeedConstant();
			WriteTotalFeedConstant();

			WriteComObject(ComObjectType.REFSPEED, data.LinearIdentSpeed);
			WriteComObject(ComObjectType.SPEEDCONTROLGAIN, data.SpeedControlGain);
			WriteComObject(ComObjectType.SPEEDCONTROLTIME, data.SpeedControlTime);
			WriteComObject(ComObjectType.POSCONTROLGAIN, data.PositionControlGain);
			WriteComObject(ComObjectType.POSCONTROLDEADRANGEPOSH, data.PositionControlDeadRange);
			// The negative dead range mirrors the positive one; a dead range of 0.5 gives +0.5 and
			// -0.5.
			WriteComObject(ComObjectType.POSCONTROLDEADRANGENEGH, -data.PositionControlDeadRange);
			// Both positioning speed limits are fixed at ±10 and do not come from the catalogue
			// data.
			WriteComObject(ComObjectType.POSCONTROLPOSSPEED, +10.0);
			WriteComObject(ComObjectType.POSCONTROLNEGSPEED, -10.0);
			WriteComObject(ComObjectType.SCHLEPPFEHLERGRENZEH, data.MaximumFollowingError);
			WriteComObject(ComObjectType.SWENDSWITCHMINIMUMH, data.MinimumPosition);
			WriteComObject(ComObjectType.SWENDSWITCHMAXIMUMH, data.MaximumPosition);
			// One MaximumAcceleration value is used for all four ramps, acceleration and
			// deceleration in both directions.
			WriteComObject(ComObjectType.DREHZAHLACCELPOS, data.MaximumAcceleration);
			WriteComObject(ComObjectType.DREHZAHLDECELPOS, data.MaximumAcceleration);
			WriteComObject(ComObjectType.DREHZAHLACCELNEG, data.MaximumAcceleration);
			WriteComObject(ComObjectType.DREHZAHLDECELNEG, data.MaximumAcceleration);

			UpdateCurrentLMUObject();

			CalculateAndSetSecurityDistance();

			UpdateMotionObjects();

			LMUChanged?.Invoke(this, CurrentLMU.Clone());
		}

		/// <summary>
		/// Uses Set64 for the objects whose names end in H and Set for the others, matching the
		/// write order of WriteLinearMotionUnit without sending the product number.
		/// </summary>
		private void CalculateLinearMotionUnitData(LinearUnitData data)
		{
			CurrentLMU = data.Clone();

			CalculateTotalFeedConstant();

			Set(ComObjectType.REFSPEED, data.LinearIdentSpeed);
			Set(ComObjectType.SPEEDCONTROLGAIN, data.SpeedControlGain);
			Set(ComObjectType.SPEEDCONTROLTIME, data.SpeedControlTime);
			Set(ComObjectType.POSCONTROLGAIN, data.PositionControlGain);
			Set64(ComObjectType.POSCONTROLDEADRANGEPOSH, data.PositionControlDeadRange);
			Set64(ComObjectType.POSCONTROLDEADRANGENEGH, -data.PositionControlDeadRange);
			Set64(ComObjectType.SCHLEPPFEHLERGRENZEH, data.MaximumFollowingError);
			Set64(ComObjectType.SWENDSWITCHMINIMUMH, data.MinimumPosition);
			Set64(ComObjectType.SWENDSWITCHMAXIMUMH, data.MaximumPosition);
			Set(ComObjectType.DREHZAHLACCELPOS, data.MaximumAcceleration);
			Set(ComObjectType.DREHZAHLDECELPOS, data.MaximumAcceleration);
			Set(ComObjectType.DREHZAHLACCELNEG, data.MaximumAcceleration);
			Set(ComObjectType.DREHZAHLDECELNEG, data.MaximumAcceleration);

			// Nur überschreiben wenn Taster aktiv
			if (Get(ComObjectType.PRODNOLIMITSWITCH).GetValue<int>(-1) != 0)
			{
				Set(ComObjectType.SECURITYDISTANCE, SECURITYDISTANCE_LIMITSWITCH);
			}
			else
			{
				if (data != null)
				{
					Set(ComObjectType.SECURITYDISTANCE, data.SecurityDistance);
				}
				else
				{
					Set(ComObjectType.SECURITYDISTANCE, SECURITYDISTANCE_LIMITSWITCH);
				}
			}

			UpdateMotionObjects();

			LMUChanged?.Invoke(this, CurrentLMU.Clone());
		}

		/// <summary>
		/// Unlike the gearbox and linear unit paths, no speed limit or current recalculation
		/// follows here, only the sensor object refresh.
		/// </summary>
		private void LoadTempSensorData(int TempSensorProductNumber)
		{
			var data = GetTempSensorData(TempSensorProductNumber);

			if (data != null)
			{
				CalculateTempSensorData(data);

				UpdateCurrentTempSensorObject();
			}
			else
			{
				TempSensorChanged?.Invoke(this, null);
			}
		}

		private void UpdateCurrentTempSensorObject()
		{
		}

		private void WriteTempSensor(TempSensorData data)
		{
			CurrentTempSensor = data.Clone();

			WriteComObject(ComObjectType.PRODNOTEMPSENSOR, data.ProductNumber);

			// The two branches clear different masks; the nonlinear one clears fewer bits and then
			// sets TempcurveType, while the linear one does not set it.
			uint Flags = GetComObjectValue<uint>(ComObjectType.IOHCONTROLBITS);

			if (data.IsLinear)
			{
				Flags &= ~0x000F0000u;
			}
			else
			{
				Flags &= ~0x000E0000u;
				Flags |= (uint)IOHControlBitsFlag.TempcurveType;
			}

			WriteComObject(ComObjectType.IOHCONTROLBITS, Flags);
			WriteComObject(ComObjectType.TEMPRES25, data.Resistance25);
			WriteComObject(ComObjectType.TEMPRES100, data.Resistance100);
			WriteComObject(ComObjectType.TEMPRESBREAK, data.WireBreak);
			WriteComObject(ComObjectType.TEMPRESSHORT, data.ShortCircuit);

			// Each curve point takes a pointer write plus an entry write; holding
			// PointerAccessLocker across both keeps another caller that locks on it from moving
			// TEMPCURVEPOINTER between them. The loop expects TempCurve to hold at least
			// MAXTEMPPOINTS entries.
			for (int i = 0; i < TempSensorData.MAXTEMPPOINTS; i++)
			{
				lock (PointerAccessLocker)
				{
					WriteComObject(ComObjectType.TEMPCURVEPOINTER, i, ComObjectType.TEMPCURVEENTRY_R,
						data.TempCurve[i].CurveResistance);
					WriteComObject(ComObjectType.TEMPCURVEPOINTER, i, ComObjectType.TEMPCURVEENTRY_T,
						data.TempCurve[i].CurveTemperature);
				}
			}

			TempSensorChanged?.Invoke(this, CurrentTempSensor.Clone());
		}

		/// <summary>
		/// Only curve point 0 is placed into the local objects, with TEMPCURVEPOINTER set to 0 to
		/// match; the remaining points are written only by WriteTempSensor.
		/// </summary>
		private void CalculateTempSensorData(TempSensorData data)
		{
			CurrentTempSensor = data.Clone();

			uint Flags = GetComObjectValue<uint>(ComObjectType.IOHCONTROLBITS);

			// Sets or clears only TempcurveType; unlike WriteTempSensor it leaves the other bits
			// of IOHCONTROLBITS as they are.
			if (!data.IsLinear)
			{
				Flags |= (uint)IOHControlBitsFlag.TempcurveType;
			}
			else
			{
				Flags &= ~(uint)IOHControlBitsFlag.TempcurveType;
			}

			Set(ComObjectType.IOHCONTROLBITS, Flags);
			Set(ComObjectType.TEMPRES25, data.Resistance25);
			Set(ComObjectType.TEMPRES100, data.Resistance100);
			Set(ComObjectType.TEMPRESBREAK, data.WireBreak);
			Set(ComObjectType.TEMPRESSHORT, data.ShortCircuit);

			Set(ComObjectType.TEMPCURVEPOINTER, 0);
			Set(ComObjectType.TEMPCURVEENTRY_R, data.TempCurve[0].CurveResistance);
			Set(ComObjectType.TEMPCURVEENTRY_T, data.TempCurve[0].CurveTemperature);

			TempSensorChanged?.Invoke(this, CurrentTempSensor.Clone());
		}

		/// <summary>
		/// Unlike the other Load methods, no Update call follows the Calculate step.
		/// </summary>
		private void LoadLimitSwitchData(int LimitSwitchProductNumber)
		{
			var data = GetLimitSwitchData(LimitSwitchProductNumber);

			if (data != null)
			{
				CalculateLimitSwitchData(data);
			}
			else
			{
				LimitSwitchChanged?.Invoke(this, null);
			}
		}

		private void UpdateCurrentLimitSwitchObject()
		{
		}

		/// <summary>
		/// Bit 2 of IOHCONTROLBITS follows IsOpener: set for an opener, cleared otherwise. The
		/// other bits are preserved through the read-modify-write.
		/// </summary>
		private void WriteLimitSwitch(LimitSwitchData data)
		{
			CurrentLimitSwitch = data.Clone();

			WriteComObject(ComObjectType.PRODNOLIMITSWITCH, data.ProductNumber);

			uint Flags = GetComObjectValue<uint>(ComObjectType.IOHCONTROLBITS);

			if (data.IsOpener)
			{
				Flags = Bit.Set(Flags, 2);
			}
			else
			{
				Flags = Bit.Unset(Flags, 2);
			}

			WriteComObject(ComObjectType.IOHCONTROLBITS, Flags);

			LimitSwitchChanged?.Invoke(this, CurrentLimitSwitch.Clone());
		}

		private void CalculateLimitSwitchData(LimitSwitchData data)
		{
			CurrentLimitSwitch = data.Clone();

			// Reads the cached object through Get(...).GetValue with -1 where WriteLimitSwitch
			// uses GetComObjectValue; the bit 2 logic is the same.
			uint Flags = Get(ComObjectType.IOHCONTROLBITS).GetValue<uint>(-1);

			if (data.IsOpener)
			{
				Flags = Bit.Set(Flags, 2);
			}
			else
			{
				Flags = Bit.Unset(Flags, 2);
			}

			Set(ComObjectType.IOHCONTROLBITS, Flags);

			LimitSwitchChanged?.Invoke(this, CurrentLimitSwitch.Clone());
		}

		#region Start-Routinen

		/// <summary>
		/// Returns true only when a write was made. The OR keeps all other bits, e.g. a ConfigWord
		/// of 0x00000001 is written back as 0x00080001, and a word that already has the bit is left
		/// unwritten.
		/// </summary>
		private bool ForceNoPositioningWithoutReference()
		{
			const uint BitMask = 0x00080000;

			uint ConfigWord = GetComObjectValue<uint>(ComObjectType.CONFIGWORD224);

			// Prüfen ob das gewünschte Bit bereits gesetzt ist.
			if ((ConfigWord & BitMask) == 0)
			{
				WriteComObject(ComObjectType.CONFIGWORD224, ConfigWord | BitMask);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Fügt zu den normalen Motordatenladeschaltern noch den absoluten Encoder dazu!
		/// </summary>
		private bool ForceAngleEncoderLoadAndSaveMasks()
		{
			var Result = false;

			// The masks must equal this value exactly, so a mask holding extra bits is also
			// overwritten with 9.
			const uint Required = 0x0000_0009;  // Bit 0 für Motor, Bit 3 für Geber

			if (GetComObjectValue<uint>(ComObjectType.MOTOR_PARAMETER_LOAD_MASK) != Required)
			{
				// Written as int although it is compared as uint; the value fits both types.
				WriteComObject(ComObjectType.MOTOR_PARAMETER_LOAD_MASK, (int)Required);
				Result = true;
			}

			if (GetComObjectValue<uint>(ComObjectType.MOTOR_PARAMETER_SAVE_MASK) != Required)
			{
				WriteComObject(ComObjectType.MOTOR_PARAMETER_SAVE_MASK, (int)Required);
				Result = true;
			}

			// Indikation ob eine Änderung vorgenommen wurde
			return Result;
		}

		/// <summary>
		/// Writes a fixed motion type plus a variable index and power-of-ten conversion index for
		/// position, speed and acceleration. The explicit uint and sbyte casts pick the value type
		/// passed to WriteComObject, so changing them changes what is sent.
		/// </summary>
		private void ForceTranslationalMode()
		{
			WriteComObject(ComObjectType.MOTIONTYPE, 1u);

			WriteComObject(ComObjectType.POSVARINDEX, (uint)PositionVariable.xximu);
			WriteComObject(ComObjectType.POSCONVINDEX, (sbyte)-6);

			WriteComObject(ComObjectType.SPEEDVARINDEX, (uint)SpeedVariable.mms);
			WriteComObject(ComObjectType.SPEEDCONVINDEX, (sbyte)-6);

			WriteComObject(ComObjectType.ACCELVARINDEX, (uint)AccelerationVariable.msms);
			WriteComObject(ComObjectType.ACCELCONVINDEX, (sbyte)-3);
		}

		private void ForceDefaultBluetoothMode()
		{
			if (CurrentController.Series == "BL")
			{
				// Nur im BL gibt's Bluetooth
				WriteComObject(ComObjectType.BLUETOOTHENABLE, 1);
			}
		}

		/// <summary>
		/// Requires CurrentGearbox and CurrentLMU to be set, since both are dereferenced; the gear
		/// reduction is cast to int before writing.
		/// </summary>
		private void SetDefaultProfiBusFactorGroup()
		{
			WriteComObject(ComObjectType.PROFIBUSGEARNUMERATOR, (int)CurrentGearbox.GearReduction);
			SetProfibusFeedConstant(CurrentLMU.FeedConstant);
		}

		/// <summary>
		/// Drive side gets the gear reduction and output side 1, so the CAN factor is the gearbox
		/// ratio; the decimal settings are fixed negative exponents.
		/// </summary>
		private void SetDefaultCANFactorGroup()
		{
			WriteComObject(ComObjectType.CANANTRIEB, (uint)CurrentGearbox.GearReduction);
			WriteComObject(ComObjectType.CANABTRIEB, 1u);
			WriteComObject(ComObjectType.CANPOSDECIMALS, -4);
			WriteComObject(ComObjectType.CANSPEEDDECIMALS, -3);
			WriteComObject(ComObjectType.CANACCELDECIMALS, -3);
			SetCANFeedConstant(CurrentLMU.FeedConstant);
		}

		private void SetDefaultErrorManagementValues()
		{
			// Each line selects an error slot through ERRORACTIONINDEX and then writes that slot's
			// action in the same call; only the listed slots are changed.
			WriteComObject(ComObjectType.ERRORACTIONINDEX, 2, ComObjectType.ERRORACTION, (int)ErrorAction.DisableController);
			WriteComObject(ComObjectType.ERRORACTIONINDEX, 3, ComObjectType.ERRORACTION, (int)ErrorAction.DisableController);
			WriteComObject(ComObjectType.ERRORACTIONINDEX, 4, ComObjectType.ERRORACTION, (int)ErrorAction.DisableController);
			WriteComObject(ComObjectType.ERRORACTIONINDEX, 8, ComObjectType.ERRORACTION, (int)ErrorAction.StopMaximalCurrent);
			WriteComObject(ComObjectType.ERRORACTIONINDEX, 10, ComObjectType.ERRORACTION, (int)ErrorAction.StopMaximalCurrent);
			WriteComObject(ComObjectType.ERRORACTIONINDEX, 11, ComObjectType.ERRORACTION, (int)ErrorAction.DisableController);
			WriteComObject(ComObjectType.ERRORACTIONINDEX, 12, ComObjectType.ERRORACTION, (int)ErrorAction.DisableController);
			WriteComObject(ComObjectType.ERRORACTIONINDEX, 17, ComObjectType.ERRORACTION, (int)ErrorAction.StopMaximalCurrent);
			WriteComObject(ComObjectType.ERRORACTIONINDEX, 18, ComObjectType.ERRORACTION, (int)ErrorAction.Warning);
			WriteComObject(ComObjectType.ERRORACTIONINDEX, 31, ComObjectType.ERRORACTION, (int)ErrorAction.Warning);
			WriteComObject(ComObjectType.ERRORACTIONINDEX, 40, ComObjectType.ERRORACTION, (int)ErrorAction.StopMaximalCurrent);
			WriteComObject(ComObjectType.ERRORACTIONINDEX, 43, ComObjectType.ERRORACTION, (int)ErrorAction.StopMaximalCurrent);
		}

		private void SetDefaultSchleppfehlerValues()
		{
			// Falls eine Reduzierung des Schleppfehlers gewünscht wird hier die Filterzeit einfügen.
			// Dieser Wert sollte nur verwendet werden wenn die Positionierung sehr langsam ist.
			WriteComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT, 150);

			// The limit is taken as a magnitude so both compare limits come out symmetric: a
			// stored -2.5 gives -2.5 and +2.5. This depends on SCHLEPPFEHLERGRENZEH already
			// holding its value, e.g. from WriteLinearMotionUnit.
			double SchleppfehlerGrenze = Math.Abs(GetComObjectValue<double>(ComObjectType.SCHLEPPFEHLERGRENZEH));

			WriteComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERNEGH, -SchleppfehlerGrenze);
			WriteComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERPOSH, SchleppfehlerGrenze);
		}

		private void SetDefaultBrakeValues()
		{
			// All three stop decelerations use the same fixed value as a double.
			WriteComObject(ComObjectType.NOTHALTDECEL, 10000d);
			WriteComObject(ComObjectType.HWENDSWITCHDECEL, 10000d);
			WriteComObject(ComObjectType.SWENDSWITCHMINDECEL, 10000d);
		}

		/// <summary>
		/// Slots 0x100 to 0x104 and 0x108 each get speed, acceleration, deceleration and RUCKFREI
		/// through POSITIONPOINTER; slots 0x105 to 0x107 are not written here.
		/// </summary>
		private void SetDefaultTippSpeed()
		{
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x100, ComObjectType.POSITIONSPEED, 100); // Speed1 100 % wegen alter Anwendungssoftware
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x100, ComObjectType.POSITIONACCEL, 3000);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x100, ComObjectType.POSITIONDECEL, 3000);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x100, ComObjectType.POSITIONRUCKFREI, 5);

			WriteComObject(ComObjectType.POSITIONPOINTER, 0x101, ComObjectType.POSITIONSPEED, 5);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x101, ComObjectType.POSITIONACCEL, 3000);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x101, ComObjectType.POSITIONDECEL, 3000);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x101, ComObjectType.POSITIONRUCKFREI, 5);

			WriteComObject(ComObjectType.POSITIONPOINTER, 0x102, ComObjectType.POSITIONSPEED, 100); // Speed5 100% wegen alter Anwendungssoftware
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x102, ComObjectType.POSITIONACCEL, 3000);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x102, ComObjectType.POSITIONDECEL, 3000);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x102, ComObjectType.POSITIONRUCKFREI, 5);

			WriteComObject(ComObjectType.POSITIONPOINTER, 0x103, ComObjectType.POSITIONSPEED, 50);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x103, ComObjectType.POSITIONACCEL, 3000);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x103, ComObjectType.POSITIONDECEL, 3000);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x103, ComObjectType.POSITIONRUCKFREI, 5);

			WriteComObject(ComObjectType.POSITIONPOINTER, 0x104, ComObjectType.POSITIONSPEED, 50);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x104, ComObjectType.POSITIONACCEL, 3000);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x104, ComObjectType.POSITIONDECEL, 3000);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x104, ComObjectType.POSITIONRUCKFREI, 5);

			WriteComObject(ComObjectType.POSITIONPOINTER, 0x108, ComObjectType.POSITIONSPEED, 100);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x108, ComObjectType.POSITIONACCEL, 3000);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x108, ComObjectType.POSITIONDECEL, 3000);
			WriteComObject(ComObjectType.POSITIONPOINTER, 0x108, ComObjectType.POSITIONRUCKFREI, 5);
		}

		/// <summary>
		/// Prepares torque mode, zeroes the local torque fields, loads AnfahrmomentTimer with 5,
		/// and returns only the result of the ANFAHRMOMENT write.
		/// </summary>
		private LogErrorCodes Movement_AnfahrenStart(bool ForceMode)
		{
			DrehmomentPrepare(ForceMode);

			Drehmoment = 0.0;
			Anfahrmoment = 0.0;
			AnfahrmomentTimer = 5;

			return WriteComObject(ComObjectType.ANFAHRMOMENT, 0);
		}

		/// <summary>
		/// Sets MovementMode to NormalStop before the torque setpoint is zeroed; the returned code
		/// is that of the write.
		/// </summary>
		private LogErrorCodes Movement_AnfahrenStop()
		{
			MovementMode = MovementMode.NormalStop;

			return WriteComObject(ComObjectType.DREHMOMENTSOLLWERT, 0);
		}
		/// <summary>
		/// The changed event for DREHMOMENTSOLLWERT is raised whatever the write returned; the
		/// caller gets that write result.
		/// </summary>
		private LogErrorCodes Movement_DrehmomentStart(bool ForceMode)
		{
			DrehmomentPrepare(ForceMode);

			var Result = this.WriteComObject(ComObjectType.DREHMOMENTSOLLWERT, SollDrehmoment);

			this.RaiseComObjectChangedEvent(ComObjectType.DREHMOMENTSOLLWERT);

			return Result;
		}

		/// <summary>
		/// Copies DREHZAHLACCEL from the cache into all four ramp objects. These writes happen even
		/// when the method then returns MovementFailed_WrongMode.
		/// </summary>
		private LogErrorCodes Movement_DrehzahlStart(double SollDrehzahl, bool ForceMode)
		{
			WriteComObject(ComObjectType.DREHZAHLACCELPOS, ComObjects[ComObjectType.DREHZAHLACCEL].GetValue<double>(-1));
			WriteComObject(ComObjectType.DREHZAHLACCELNEG, ComObjects[ComObjectType.DREHZAHLACCEL].GetValue<double>(-1));
			WriteComObject(ComObjectType.DREHZAHLDECELPOS, ComObjects[ComObjectType.DREHZAHLACCEL].GetValue<double>(-1));
			WriteComObject(ComObjectType.DREHZAHLDECELNEG, ComObjects[ComObjectType.DREHZAHLACCEL].GetValue<double>(-1));

			// Betriebsart prüfen
			if (Get(ComObjectType.BETRIEBSART).GetValue<uint>(-1) != (uint)BetriebsArt.ControlledByRPM)
			{
				// falsche Betriebsart, kann geändert werden ?
				if (ForceMode == true)
				{
					// ändern der Betriebsart auf Drehzahlregelung
					WriteComObject(ComObjectType.BETRIEBSART, (uint)BetriebsArt.ControlledByRPM);

					// Er ändert die Betriebsart. Solange warten...
					WaitForOperatingModeToggle(500, BetriebsArt.ControlledByRPM);
				}
				else
				{
					return LogErrorCodes.MovementFailed_WrongMode;
				}
			}

			// SpeedSelectorA einschalten
			var compSpeedSelector = Get(ComObjectType.SPEEDSELECTORA);
			// SetValue with false followed by an explicit send; the selector reaches the
			// controller through SendComObjectToController_Internal.
			compSpeedSelector.SetValue(1, false);
			this.SendComObjectToController_Internal(compSpeedSelector);

			// enweder Drehmoment oder Rampe nutzen ?
			if (ComObjects[ComObjectType.DREHMOMENTBEGRENZUNG].GetValue<double>(-1) != 0.0)
			{
				// Auswahlmatrix für Unipolar mit Rampe setzen

				if (Get(ComObjectType.SPEEDSELECTIONMATRIX).GetValue<int>(-1) != (int)SpeedSelectionMatrix.Acceleration)
				{
					// The matrix is written only when the cached value differs, whereas the else
					// branch below writes it every time.
					WriteComObject(ComObjectType.SPEEDSELECTIONMATRIX, (int)SpeedSelectionMatrix.Acceleration);
				}

				// und Rampe benutzen
				// SpeedSelectorB ausschalten
				compSpeedSelector = Get(ComObjectType.SPEEDSELECTORB);
				compSpeedSelector.SetValue(0, false);
				this.SendComObjectToController_Internal(compSpeedSelector);

				// Drehmoment auf Begrenzung setzen
				WriteComObject(ComObjectType.DREHMOMENTSOLLWERT, ComObjects[ComObjectType.DREHMOMENTBEGRENZUNG].GetValue<double>(-1));
			}
			else
			{
				// gerade Drehzahlregelung. NICHT Drehmoment
				WriteComObject(ComObjectType.SPEEDSELECTIONMATRIX, 0x0001);

				// Drehmoment nullen
				WriteComObject(ComObjectType.DREHMOMENTSOLLWERT, 0);
			}

			// Reglerfreigabe setzen falls noch nicht vorhanden
			if ((ComObjects[ComObjectType.STATUSWORD].GetValue<uint>(-1) & (uint)StatusWord.RegelbereitAktiv) == 0)
			{
				WriteComObject(ComObjectType.REGLERFREIGABE, (uint)ReglerFreigabeType.PC_Enable);
			}

			// Only this write's result is returned; the results of the earlier writes in this
			// method are discarded.
			return WriteComObject(ComObjectType.DREHZAHLSOLLWERT, SollDrehzahl);
		}

		/// <summary>
		/// Uses the cached status word for the enable check and sleeps 500 ms after enabling before
		/// the start command goes out.
		/// </summary>
		private LogErrorCodes Movement_PositionierenStart(int Waypoint, bool ForceMode)
		{
			// Betriebsart prüfen
			if (Get(ComObjectType.BETRIEBSART).GetValue<uint>(-1) != (uint)BetriebsArt.Positioning)
			{
				// falsche Betriebsart, kann geändert werden ?
				if (ForceMode == true)
				{
					// ändern der Betriebsart auf Positionierung
					WriteComObject(ComObjectType.BETRIEBSART, (uint)BetriebsArt.Positioning);

					// Er ändert die Betriebsart. Solange warten...
					WaitForOperatingModeToggle(500, BetriebsArt.Positioning);
				}
				else
				{
					return LogErrorCodes.MovementFailed_WrongMode;
				}
			}
			if ((Get(ComObjectType.STATUSWORD).GetValue<uint>(-1) & (uint)StatusWord.RegelbereitAktiv) == 0)
			{
				WriteComObject(ComObjectType.REGLERFREIGABE, (uint)ReglerFreigabeType.PC_Enable);
				// die RAP-Software wartet hier um sicher zu gehen das der Regler fertig ist
				Thread.Sleep(500);
			}

			// Reglerfreigabe setzen
			return WriteComObject(ComObjectType.REGLERFREIGABE, (uint)((Waypoint << 16) | 0x0021));
		}

		private LogErrorCodes Movement_JogForward(bool ForceMode)
		{
			// Betriebsart prüfen
			if (Get(ComObjectType.BETRIEBSART).GetValue<uint>(-1) != (uint)BetriebsArt.Positioning)
			{
				// falsche Betriebsart, kann geändert werden ?
				if (ForceMode == true)
				{
					// ändern der Betriebsart auf Positionierung
					WriteComObject(ComObjectType.BETRIEBSART, (uint)BetriebsArt.Positioning);

					// Er ändert die Betriebsart. Solange warten...
					WaitForOperatingModeToggle(500, BetriebsArt.Positioning);
				}
				else
				{
					return LogErrorCodes.MovementFailed_WrongMode;
				}
			}

			// MovementActive and the UTC timestamp are set before the command write, so they are
			// updated even if that write fails.
			MovementActive = true;
			LastMovementSwitch = DateTime.UtcNow;

			// Reglerfreigabe setzen
			return WriteComObject(ComObjectType.REGLERFREIGABE, (uint)0x0027);
		}

		private LogErrorCodes Movement_JogBackward(bool ForceMode)
		{
			// Betriebsart prüfen
			if (Get(ComObjectType.BETRIEBSART).GetValue<uint>(-1) != (uint)BetriebsArt.Positioning)
			{
				// falsche Betriebsart, kann geändert werden ?
				if (ForceMode == true)
				{
					// ändern der Betriebsart auf Positionierung
					WriteComObject(ComObjectType.BETRIEBSART, (uint)BetriebsArt.Positioning);

					// Er ändert die Betriebsart. Solange warten...
					WaitForOperatingModeToggle(500, BetriebsArt.Positioning);
				}
				else
				{
					return LogErrorCodes.MovementFailed_WrongMode;
				}
			}

			MovementActive = true;
			LastMovementSwitch = DateTime.UtcNow;

			// Reglerfreigabe setzen
			return WriteComObject(ComObjectType.REGLERFREIGABE, (uint)0x0028);
		}

		/// <summary>
		/// Reads STATUSWORD fresh from the controller, not from the cache. That one snapshot, taken
		/// before any enable, is used for both the power stage check and the reference run check.
		/// </summary>
		private LogErrorCodes Movement_ReferenzfahrtStart(bool ForceMode)
		{
			LogErrorCodes Result;

			// Betriebsart prüfen
			if (Get(ComObjectType.BETRIEBSART).GetValue<uint>(-1) != (uint)BetriebsArt.Positioning)
			{
				// falsche Betriebsart, kann geändert werden ?
				if (ForceMode == true)
				{
					// ändern der Betriebsart auf Positionierung
					WriteComObject(ComObjectType.BETRIEBSART, (uint)BetriebsArt.Positioning);

					// Er ändert die Betriebsart. Solange warten...
					WaitForOperatingModeToggle(500, BetriebsArt.Positioning);
				}
				else
				{
					return LogErrorCodes.MovementFailed_WrongMode;
				}
			}

			var CurrentStatus = (StatusWord)ReadComObjectFromController_Internal(ComObjectType.STATUSWORD).GetValue<uint>(-1);

			if (!CurrentStatus.HasFlag(StatusWord.EndstufeAktiv))
			{
				// Reglerfreigabe, wenn noch nicht vorhanden
				WriteComObject(ComObjectType.REGLERFREIGABE, (uint)ReglerFreigabeType.PC_Enable);
				// Waits up to the given time for the power stage after the enable write; the
				// status snapshot above is not re-read afterwards.
				WaitForPowerStageToggleOn(500);
			}

			// keine Referenzfahrt aktiv
			if (!CurrentStatus.HasFlag(StatusWord.ReferenceFahrtAktiv))
			{
				// Referenzfahrt starten
				Result = WriteComObject(ComObjectType.REGLERFREIGABE, (uint)0x0022);
			}
			else
			{
				// A reference run already in progress is reported as CommandFailed and no command
				// is sent.
				Result = LogErrorCodes.CommandFailed;
			}

			return Result;
		}

		private LogErrorCodes Movement_ReversierenStart()
		{
			// Requires the ReferenceMode bit in a status word read fresh from the controller.
			// Without it, nothing is written, MovementStatus becomes NOREFERENCE and
			// NoReferencePosition is returned.
			if ((ReadComObjectFromController_Internal(ComObjectType.STATUSWORD).GetValue<uint>(-1) & (uint)StatusWord.ReferenceMode) != 0)
			{
				return WriteComObject(ComObjectType.REGLERFREIGABE, (uint)0x0023);
			}

			MovementStatus = MovementStatus.NOREFERENCE;

			return LogErrorCodes.NoReferencePosition;
		}

		private LogErrorCodes Movement_CalibrateMotorStart()
		{
			// Widens the software limits to at least ±100000, or to twice the current distance
			// from zero: a position of -70000 gives ±140000, while 20000 gives ±100000.
			double newSecurity = Math.Max(100000.0, Math.Abs(GetComObjectValue<double>(ComObjectType.POSACTUAL)) * 2.0);

			WriteComObject(ComObjectType.SWENDSWITCHMINIMUMH, -newSecurity);
			WriteComObject(ComObjectType.SWENDSWITCHMAXIMUMH, newSecurity);


			if (CurrentController.Series == "BL")
			{
				LogErrorCodes Result = LogErrorCodes.OK;

				// Both calibration commands are passed through ExecuteAndMergeError into one
				// Result, so the caller sees the merged outcome of the voltage and encoder steps.
				ExecuteAndMergeError(
					ref Result,
					SendMovementCommandToController(MovementMode.CalibrateMotorVoltage, 0, 0, 0, PositioningMode.NoChange, true)
				);

				// Und wenn der funktioniert hat, dann auch gleich noch den Geber einmessen
				ExecuteAndMergeError(
					ref Result,
					SendMovementCommandToController(MovementMode.CalibrateAngleEncoder, 0, 0, 0, PositioningMode.NoChange, true)
				);

				return Result;
			}
			else
			{
				// Other series start identification by writing 16 to IDENTCONTROL in place of the
				// two commands.
				return WriteComObject(ComObjectType.IDENTCONTROL, 16);
			}
		}

		private async Task<LogErrorCodes> Movement_DoMessfahrtAsync(bool ForceMode)
		{
			// Runs the synchronous Movement_DoMessfahrt through TaskConverter.
			// ConfigureAwait(false) means the continuation does not need to return to the captured
			// context, such as the WPF dispatcher.
			return await TaskConverter.ToTaskAsync(() => { return Movement_DoMessfahrt(ForceMode); }).ConfigureAwait(false);
		}

		#endregion

		#endregion
	}
}

using Item.Ralvitia.ComService;

namespace Item.Ralvitia.ObjectService
{
	public sealed partial class ObjectService : IObjectService, System.IDisposable
	{
		/// <summary>
		/// Before setting a COM object's value take steps to ensure it's value is what
		/// we want it to be.  This is one of the choke points for all values that
		/// are set in the ObjectService.  If we get it right here, then things
		/// will work everywhere.
		/// </summary>
		private void BeforeSettingComObjectValue(
			ComObject Object,
			ref object Value)
		{
			// Only Controller registers are adjusted. Value is passed by ref, so the caller writes
			// whatever value this method leaves behind.
			switch (Object.RegisterType)
			{
				case RegisterType.Controller:
					switch (Object.ID)
					{
						case ComObjectType.TORQUECONSTANT:
							// A torque constant of zero is replaced by 1. The cast assumes Value
							// is a boxed double; a boxed int or float here throws
							// InvalidCastException.
							if ((double)Value == 0)
							{
								Value = 1;
							}

							break;

						// Selecting an index clears VALID on the objects that depend on it, so
						// their next access reads them again.
						case ComObjectType.ERRORACTIONINDEX:
							// clearing valid here simplifies spotting drift in Error flags when we do GetFullState
							this.ClearFlag(ComObjectType.ERRORACTION, ComStatusFlags.VALID);
							break;

						case ComObjectType.ERRORMINACTIONINDEX:
							// clearing valid here simplifies spotting drift in ErrorMin flags when we do GetFullState
							this.ClearFlag(ComObjectType.ERRORMINACTION, ComStatusFlags.VALID);
							break;

						case ComObjectType.POSTRIGGERINDEX:
							{
								this.ClearFlag(ComObjectType.POSTRIGGERLEFT, ComStatusFlags.VALID);
								this.ClearFlag(ComObjectType.POSTRIGGERRIGHT, ComStatusFlags.VALID);
							}
							break;

						case ComObjectType.ROTORTRIGGERINDEX:
							this.ClearFlag(ComObjectType.ROTORTRIGGERLEFT, ComStatusFlags.VALID);
							this.ClearFlag(ComObjectType.ROTORTRIGGERRIGHT, ComStatusFlags.VALID);
							break;

						case ComObjectType.REFERENZFLAGS:
							// The matching REFERENZMETHODE is written first, derived from the
							// flags value.
							this.WriteComObject(
								ComObjectType.REFERENZMETHODE,
								this.GetReferenzMethode((int)Value)
							);
							break;

						case ComObjectType.REGLERFREIGABESELECTOR:
							// IL 1030 L/S, IL 2030 L/S, BL 3030, IL 1031 S_MP, IL 1030 PLC
							// these are all 17 right away
							// IL 2031 UMP 18 needs to write 2 into both this objects and AXES_transmitted_controll_word
							// IL 2031 DP 19 needs to write 1 into both this objects and AXES_transmitted_controll_word
							if ("BL" != this.CurrentController.Series)
							{
								// For non-BL series, values from 17 up are moved down by 16, and
								// anything still above 6 becomes 1. For example, 18 becomes 2, 19
								// becomes 3, and 23 becomes 7 and then 1.
								if ((int)(dynamic)Value >= 17)
								{
									Value = (int)(dynamic)Value - 16;
								}

								if ((int)(dynamic)Value > 6)
								{
									Value = 1;
								}
							}
							else
							{
								// On BL, 5 and 6 are mapped to 17. Every other value passes
								// through unchanged.
								if ((5 == (int)(dynamic)Value) || (6 == (int)(dynamic)Value))
								{
									Value = 17;
								}
							}

							break;
					}

					break;
			}
		}

		/// <summary>
		/// After setting a COM object's value take steps to ensure it's value is what
		/// is registered with the ObjectService.  This is one of the choke points for
		/// all values that are set in the ObjectService.  If we get it right here,
		/// then things will work everywhere.
		/// </summary>
		private void AfterSettingComObjectValue(
			ComObject Object)
		{
			switch (Object.RegisterType)
			{
				case RegisterType.Controller:
					switch (Object.ID)
					{
						case ComObjectType.MOTIONTYPE:
							{
								this.CalculateTotalFeedConstant();

								this.UpdateMotionObjects();
							}
							break;

						case ComObjectType.FUNCTIONAOUT0:
						case ComObjectType.FUNCTIONAOUT1:
							{
								ComObjectType child =
									Object.ID == ComObjectType.FUNCTIONAOUT0
										? ComObjectType.SCALEAOUT0
										: ComObjectType.SCALEAOUT1;

								// The analog output function sets the unit type of the same
								// output's scale object, as on connect.
								this.Get(child).SetAnalogUnitType(Object.GetValue<uint>());
							}
							break;

						case ComObjectType.POSITIONACCEL:
							{
								// when POSITIONACCEL changed POSITIONDECEL needs to change too.
								// NEW: But the actual value in the controller has not been updated yet

								ComObject PositionDecel = this.ComObjects[ComObjectType.POSITIONDECEL];

								// POSITIONDECEL takes the new acceleration value and is sent
								// straight away, then its own change event is raised.
								PositionDecel.SetValue(Object.GetValue<double>());

								this.SendComObjectToController_Internal(
									PositionDecel
								);

								this.RaiseComObjectChangedEvent(
									ComObjectType.POSITIONDECEL
								);
							}
							break;

						case ComObjectType.MOTORMAXCURRENT:
						case ComObjectType.DREHZAHLGRENZEPOSITIV:
						case ComObjectType.DREHZAHLGRENZENEGATIV:
						case ComObjectType.DURCHDREHSCHUTZ:
							{
								this.UpdateCurrentMotorObject();
							}
							break;
						case ComObjectType.TORQUECONSTANT:
							this.UpdateTorqueObjects();
							break;

						case ComObjectType.POSCONTROLPOSSPEED:
							{
								// when POSCONTROLPOSSPEED changed POSCONTROLNEGSPEED needs
								// to change too.  NEW: But the actual value in the controller
								// has not been updated yet

								ComObject PosControlNegSpeed =
									this.ComObjects[ComObjectType.POSCONTROLNEGSPEED];

								// The negative speed is always kept as the negated magnitude of
								// the positive speed. For example, 120 or -120 gives -120.
								PosControlNegSpeed.SetValue(
									-System.Math.Abs(Object.GetValue<double>())
								);

								this.SendComObjectToController_Internal(
									PosControlNegSpeed
								);

								this.RaiseComObjectChangedEvent(
									ComObjectType.POSCONTROLNEGSPEED
								);
							}
							break;
					}

					break;
			}
		}

		private void BeforeWritingComObjectValueToController(
			ComObject Object)
		{
			// At the moment, this doesn't do anything, but we leave it in as our
			// "choke point" for before writes, and so it's easy for us to add something
			// if we discover we need something.
		}

		/// <summary>
		/// After writing a COM object's value to the controller take steps to ensure
		/// dependent values are kept consistent and raise the changed events.
		/// </summary>
		private void AfterWritingComObjectValueToController(ComObject Object)
		{
			if (Object.RegisterType == RegisterType.Controller)
			{
				switch (Object.ID)
				{
					case ComObjectType.FUNCTIONAOUT0:
					case ComObjectType.FUNCTIONAOUT1:
						{
							ComObject Target =
								this.Get(
									Object.ID == ComObjectType.FUNCTIONAOUT0
										? ComObjectType.SCALEAOUT0
										: ComObjectType.SCALEAOUT1
								);

							// After the function is written, the scale object is marked invalid
							// so it is read again in its new units.
							Target.ClearFlag(ComStatusFlags.VALID);
							this.RaiseComObjectChangedEvent(Target.ID);
						}
						break;

					case ComObjectType.SPEEDSELECTORA:
					case ComObjectType.SPEEDSELECTORB:
						// This is still retained because I'm convinced there are some cases
						// where we're still not doing it right outside the parametrier.
						// It doesn't hurt to retain it because the condition is
						// checked first.
						if (this.Get(ComObjectType.SPEEDSELECTIONMATRIX).GetValue<int>() != (int)SpeedSelectionMatrix.Acceleration)
						{
							this.WriteComObject(ComObjectType.SPEEDSELECTIONMATRIX, (int)SpeedSelectionMatrix.Acceleration);
						}

						break;

					case ComObjectType.TORQUESELECTORB:
					case ComObjectType.TORQUESELECTORA:
						// This is still retained because I'm convinced there are some cases
						// where we're still not doing it right outside the parametrier.
						// It doesn't hurt to retain it because the condition is
						// checked first.
						if (this.Get(ComObjectType.TORQUESELECTIONMATRIX).GetValue<int>() != (int)TorqueSelectionMatrix.TorqueNoRamp)
						{
							this.WriteComObject(ComObjectType.TORQUESELECTIONMATRIX, (int)TorqueSelectionMatrix.TorqueNoRamp);
						}

						break;
				}

				// Every successful Controller, CAN or Profibus write ends with a change event.
				// Other register types raise none.
				this.RaiseComObjectChangedEvent(Object.ID);
			}
			else if (Object.RegisterType == RegisterType.CAN)
			{
				this.RaiseComObjectChangedEvent(Object.ID);
			}
			else if (Object.RegisterType == RegisterType.Profibus)
			{
				this.RaiseComObjectChangedEvent(Object.ID);
			}
		}

		private void AfterReadingComObjectFromController(ComObject Object)
		{
			if (Object.RegisterType == RegisterType.Controller)
			{
				switch (Object.ID)
				{
					case ComObjectType.REFERENZFLAGS:
						{
							// we need to read REFERENZMETHODE first.
							// so the client is not able to read ref flags
							// without A_REFERENZMETHODE

							// we need to see if it's valid, but accessing directly
							// will loop infinate
							ComObject ReferenzMethode = this.ComObjects[ComObjectType.REFERENZMETHODE];
							if (!ReferenzMethode.HasFlag(ComStatusFlags.VALID))
							{
								// This nested read can itself end in
								// AfterReadingComObjectFromController for REFERENZMETHODE, which
								// raises that object's changed event first.
								this.ReadComObjectFromController_Internal(ReferenzMethode.ID);
							}

							this.ComObjects[ComObjectType.REFERENZFLAGS].SetValue(
								this.GetReferenzFlags(ReferenzMethode.GetValue<int>())
							);
						}

						break;

					case ComObjectType.MOTORMAXCURRENT:
					case ComObjectType.DREHZAHLGRENZEPOSITIV:
					case ComObjectType.DREHZAHLGRENZENEGATIV:
					case ComObjectType.DURCHDREHSCHUTZ:
						{
							// These COM objects are fetched from two different COM objects
							// in the Controller.

							this.UpdateCurrentMotorObject();
						}

						break;

					case ComObjectType.TORQUECONSTANT:
					{
						// The read torque constant is also cached in the TorqueConstant field.
						TorqueConstant = Object.GetValue<double>();
					}
						break;
				}

				this.RaiseComObjectChangedEvent(Object.ID);
			}
			else if (Object.RegisterType == RegisterType.CAN)
			{
				this.RaiseComObjectChangedEvent(Object.ID);
			}
			else if (Object.RegisterType == RegisterType.Profibus)
			{
				this.RaiseComObjectChangedEvent(Object.ID);
			}
		}

		private LogErrorCodes SendComObjectToController_Internal(ComObject Object)
		{
			if (Object == null)
			{
				return LogErrorCodes.NoWrite_ObjectNotFound;
			}

			LogErrorCodes LogError = LogErrorCodes.NoWrite_UnknownError;

			// An object with Index 0 or less is never sent, and the call returns
			// NoWrite_UnknownError.
			if (Object.Index > 0)
			{
				if (Object.OutUnitType == ComUnitType.POSH)
				{
					// A POSH (position) value is written together with its POSL part.
					// Stop deadband in imp may be negative even if stop deadband in mm is zero

					ComObjectType PosType = (ComObjectType)((int)Object.ID + 1);

					if (this.ComObjects.ContainsKey(PosType))
					{
						// When both halves of the negative deadrange are zero, both are forced to
						// -1 before the write, so the controller receives -1 in place of a zero
						// pair.
						if (((Object.ID == ComObjectType.POSCONTROLDEADRANGENEGH)
							&& (Object.GetValue<double>() == 0))
							&& (this.ComObjects[PosType].GetValue<double>() == 0))
						{
							Object.SetValueFromController(-1);
							this.ComObjects[PosType].SetValueFromController(-1);
						}

						// The high word is written first, and the low word is written only if the
						// high word succeeded. A failure never leaves a new low word next to an
						// old high word.
						LogError = this.WriteSingleRegisterInController_Internal(Object);
						if (LogError == LogErrorCodes.OK)
						{
							LogError = this.WriteSingleRegisterInController_Internal(this.ComObjects[PosType]);
						}
					}
					else
					{
						return LogErrorCodes.NoWrite_ObjectNotFound;
					}
				}
				else
				{
					LogError = this.WriteSingleRegisterInController_Internal(Object);
				}
			}

			return LogError;
		}

		private ComObject ReadComObjectFromController_Internal(
			ComObjectType ObjectType)
		{
			// This method reads a single register, or a split register, and does nothing
			// but put the value on the wire.

			if (!this.ComObjects.ContainsKey(ObjectType))
			{
				return null;
			}

			ComObject Object = this.ComObjects[ObjectType];

			LogErrorCodes LogError = LogErrorCodes.NoRead_UnknownError;
			// IDs outside the range 1 to 0x00FEFFFF are not plain registers. Of those, only
			// PROFINETDEVICENAME is read, through its pointer and data objects.
			if (((int)Object.ID > 0) && ((int)Object.ID < 0x00FF0000))
			{
				if (this.IsConnected)
				{
					LogError = this.ReadSingleRegisterFromController_Internal(Object);
					if (LogError == LogErrorCodes.OK)
					{
						// A split position is read in two parts. After a high word, the low word
						// at ID+1 is read; after a low word, the high word at ID-1 is read. The
						// result of the second read replaces LogError.
						if (Object.OutUnitType == ComUnitType.POSH)
						{
							ComObjectType PosType = (ComObjectType)((int)ObjectType + 1);
							if (this.ComObjects.ContainsKey(PosType))
							{
								LogError = this.ReadSingleRegisterFromController_Internal(
									this.ComObjects[PosType]
								);
							}
						}
						else if (Object.OutUnitType == ComUnitType.POSL)
						{
							ComObjectType PosType = (ComObjectType)((int)ObjectType - 1);
							if (this.ComObjects.ContainsKey(PosType))
							{
								LogError = this.ReadSingleRegisterFromController_Internal(
									this.ComObjects[PosType]
								);
							}
						}
					}
				}
			}
			else if (Object.ID == ComObjectType.PROFINETDEVICENAME)
			{
				if (this.IsConnected)
				{
					Object.SetValue(
						this.ReadProfinetDevicename(
							ComObjectType.PROFINETNAMEPOINTER,
							ComObjectType.PROFINETNAMEDATA
						)
					);
					Object.SetFlag(ComStatusFlags.VALID);
				}
			}

			// After-read handling runs only when the read succeeded. On failure, the change event
			// is still raised so clients see the object's flags, for example NOTREADABLE.
			if (LogError == LogErrorCodes.OK)
			{
				this.AfterReadingComObjectFromController(Object);
			}
			else
			{
				this.RaiseComObjectChangedEvent(Object.ID);
			}

			return Object;
		}

		/// <summary>
		/// Gets the error code (always the last error) from the Controller .  If no error
		/// exists, which is not unusual, because we get errors back for queries
		/// like checking if something is supported, then -1 is returned.
		/// </summary>
		/// <returns></returns>
		private int GetConnectionErrorValue()
		{
			return this.Connection.GetErrorValue();
		}

		private bool CheckComObjectDoesNotExistOnController(
			ComObjectType id)
		{
			// If no controller or series is known, every object counts as existing.
			if (null != this.CurrentController)
			{
				if (!string.IsNullOrWhiteSpace(this.CurrentController.Series))
				{
					// BL controller has no IDENT objects
					if ("BL" == this.CurrentController.Series)
					{
						switch (id)
						{
							case ComObjectType.CUSTOMERID:
							case ComObjectType.SERCOSCOMM:
							case ComObjectType.SERCOSBAUDRATE:
							case ComObjectType.SERCOSADDRESSBASE:
							case ComObjectType.SERCOSLIGHTPOWER:
							case ComObjectType.SERCOSADDRESS:
							case ComObjectType.SERCOSOPTIONS:

							case ComObjectType.IDENTSTATUS:
							case ComObjectType.IDENTMOKSTATUS:
							case ComObjectType.IDENTTRAVELDISTH:
							case ComObjectType.IDENTTRAVELDISTL:
							case ComObjectType.IDENTTRAVELSPEED:
							case ComObjectType.IDENTBLOCKDETECTTIME:
							case ComObjectType.IDENTMOVINGTIMEOUT:
							case ComObjectType.IDENTDIRACNREF:
							case ComObjectType.IDENTDIRACDURATION:
							case ComObjectType.IDENTZDETECTMIN:
							case ComObjectType.IDENTZDETECTMAX:
								return true;
							default:
								return false;
						}
					}

					switch( id )
					{
						case ComObjectType.BLUETOOTHENABLE:
						case ComObjectType.BLUETOOTHPARAM:
							return true;
						default:return false;
					}
				}
			}

			return false;
		}

		private LogErrorCodes WriteSingleRegisterInController_Internal(
			ComObject Object)
		{
			if( this.CheckComObjectDoesNotExistOnController(Object.ID))
			{
				// Objects that do not exist on the controller count as written, and are reported
				// as OK without any traffic.
				return LogErrorCodes.OK;
			}

			// if the service mode doesn't give us permission, then no need to go any further, because
			// we're not going to write it.
			if ((ObjectServiceMode.JustWatching_ReadOnly == this.ServiceMode)
				&& !Object.HasFlag(ComStatusFlags.OBSERVERALLOWED))
			{
				return LogErrorCodes.NoWrite_NoPermission;
			}

			if ((ObjectServiceMode.OnlyMovement_ReadWrite == this.ServiceMode)
				&& !Object.HasFlag(ComStatusFlags.CONTROLLERALLOWED))
			{
				return LogErrorCodes.NoWrite_NoPermission;
			}

			if (this.IsConnected && Object.Index != 0 && !Object.HasFlag(ComStatusFlags.READONLY))
			{
				// The data size defaults to 4 bytes. If both flags are set, WORD takes precedence
				// over BYTE, because it is checked last.
				byte valueSize = 4;
				if (Object.HasFlag(ComStatusFlags.DATASIZEBYTE))
				{
					valueSize = 1;
				}

				if (Object.HasFlag(ComStatusFlags.DATASIZEWORD))
				{
					valueSize = 2;
				}

				int writeValue = Object.GetValueForController();
				int ret = this.Connection.WriteComObjectToController(
					Object.RegisterType,
					Object.Index,
					Object.SubIndex,
					writeValue,
					valueSize
				);

				// Connection return codes: 1 is success, 0 is a connection failure, 2 is an error
				// reported by the controller, and 3 is an unknown error. Anything else is also
				// logged as unknown.
				if (ret == 1)
				{
					Object.ClearFlag(ComStatusFlags.PARAMCHANGED);
					return LogErrorCodes.OK;
				}
				else if (ret == 0)
				{
					if (((this.IsConnected)
						&& (Object.RegisterType == RegisterType.Controller)))
					{
						// A failed write to a Controller register moves the status to
						// TRYCONNECTION after a single failure. Reads do this only after
						// MaxReadErrors failures in a row.
						this.ComStatus = ComStatus.TRYCONNECTION;
						this.LogEvent(
							"ComObject: "+Object.ID+" = "+writeValue.ToString()+" - Unable to write - Connection failed", 
							(int)LogErrorCodes.NoWrite_ConnectionFailed,
							true,
							Logger.LogType.Error
						);
					}

					return LogErrorCodes.NoWrite_ConnectionFailed;
				}
				else if (ret == 2)
				{
					ComError ErrorValue = (ComError)this.GetConnectionErrorValue();
					// The controller reporting that the object does not exist is treated as
					// success.
					if( ComError.ComObjectDoesNotExist == ErrorValue)
					{
						return LogErrorCodes.OK;
					}

					this.LogEvent(
						"ComObject: "
						+ Object.ID
						+ " = "
						+ writeValue.ToString()
						+ " - Unable to write - Error: "
						+ ErrorValue.ToString(),
						(int)LogErrorCodes.NoWrite_ErrorReturned,
						true,
						Logger.LogType.Warn
					);

					return LogErrorCodes.NoWrite_ErrorReturned;
				}
				else if (ret == 3)
				{
					ComError ErrorValue = (ComError)this.GetConnectionErrorValue();
					this.LogEvent(
						"ComObject: "
						+ Object.ID
						+ " = "
						+ writeValue.ToString()
						+ " - Unable to write - Unknown error: "
						+ ErrorValue.ToString(),
						(int)LogErrorCodes.NoWrite_UnknownError,
						true,
						Logger.LogType.Error
					);

					return LogErrorCodes.NoWrite_UnknownError;
				}

				this.LogEvent(
					"ComObject: "
					+ Object.ID
					+ " = "
					+ writeValue.ToString()
					+ " - Unable to write - Unknown error.",
					(int)LogErrorCodes.NoWrite_UnknownError,
					true,
					Logger.LogType.Error
				);

				return LogErrorCodes.NoWrite_UnknownError;
			}
			else
			{
				return LogErrorCodes.NoWrite_ObjectNotWritable;
			}
		}

		private LogErrorCodes ReadSingleRegisterFromController_Internal(
			ComObject Object)
		{
			if( this.CheckComObjectDoesNotExistOnController(Object.ID))
			{
				return LogErrorCodes.OK;
			}

			if (!this.IsConnected)
			{
				return LogErrorCodes.NoRead_ConnectionFailed;
			}
			else if (Object == null)
			{
				return LogErrorCodes.NoRead_ObjectNotFound;
			}
			else if ((Object.Index == 0) || Object.HasFlag(ComStatusFlags.WRITEONLY))
			{
				return LogErrorCodes.NoRead_ObjectNotReadable;
			}

			// Min and max limits are read once, before the first value read of a Controller
			// register. MINMAXVALID is set even when they cannot be read.
			if ((Object.RegisterType == RegisterType.Controller)
				&& !Object.HasFlag(ComStatusFlags.MINMAXVALID))
			{
				this.ReadMinMaxFromController_Internal(Object);
			}

			int ReadValue = 0;
			int ret = this.Connection.ReadComObjectFromController(
				Object.RegisterType,
				'R',
				Object.Index,
				Object.SubIndex,
				ref ReadValue
			);

			// For types like SByte and Short we need to cast down the way we do here,
			// because the automagically casted values that we get from the types
			// that the wrapper DLL API's outputs are in larger types than the 
			// service's COM objects uses.
			if (Object.InVariableType == typeof(System.SByte))
			{
				ReadValue = (System.SByte)ReadValue;
			}
			else if (Object.InVariableType == typeof(System.Byte))
			{
				ReadValue = (System.Byte)ReadValue;
			}
			else if (Object.InVariableType == typeof(System.UInt32))
			{
				ReadValue = (System.Int32)ReadValue;
			}
			else if (Object.InVariableType == typeof(System.Int16))
			{
				ReadValue = (System.Int16)ReadValue;
			}
			else if (Object.InVariableType == typeof(System.UInt16))
			{
				ReadValue = (System.UInt16)ReadValue;
			}

			if (ret == 1)
			{
				Object.SetValueFromController(ReadValue);
				Object.ClearFlag(ComStatusFlags.PARAMCHANGED);
				Object.ClearFlag(ComStatusFlags.NOTREADABLE);

				// The change event fires only for subscribed objects, the status word, objects
				// flagged CHANGED or objects that were not yet valid. This keeps unchanged polls
				// from flooding clients.
				if (this.SubscribedComObjectQueue.Contains(Object.ID)
					|| (Object.ID == ComObjectType.STATUSWORD)
					|| Object.HasFlag(ComStatusFlags.CHANGED)
					|| !Object.HasFlag(ComStatusFlags.VALID))
				{
					Object.ClearFlag(ComStatusFlags.CHANGED);
					Object.SetFlag(ComStatusFlags.VALID);
					this.RaiseComObjectChangedEvent(Object.ID);
				}

				Object.SetFlag(ComStatusFlags.VALID);

				// Any successful read resets the run of consecutive read failures.
				this.ReadErrors = 0;
				return LogErrorCodes.OK;
			}
			else if (ret == 0)
			{
				Object.SetFlag(ComStatusFlags.NOTREADABLE);
				if (this.IsConnected && Object.RegisterType == RegisterType.Controller)
				{
					++this.ReadErrors;
					if (this.ReadErrors >= MaxReadErrors)
					{
						this.ComStatus = ComStatus.TRYCONNECTION;
					}

					this.LogEvent(
						"ComObject: " + Object.ID + " = " + Object.GetValueForController().ToString() + " - Unable to read - Connection failed",
						(int)LogErrorCodes.NoRead_ConnectionFailed,
						true,
						Logger.LogType.Error
					);
				}

				return LogErrorCodes.NoRead_ConnectionFailed;
			}
			else if (ret == 2)
			{
				ComError ErrorValue =
					(ComError)this.GetConnectionErrorValue();
				if (ComError.ComObjectDoesNotExist == ErrorValue)
				{
						return LogErrorCodes.OK;
				}

				this.LogEvent(
					"ComObject: " + Object.ID + " = " + Object.GetValueForController().ToString() + " - Unable to read - Connection error: " + ErrorValue.ToString(),
					(int)LogErrorCodes.NoRead_ErrorReturned,
					true,
					Logger.LogType.Warn
				);

				return LogErrorCodes.NoRead_ErrorReturned;
			}
			else if (ret == 3)
			{
				ComError ErrorValue =
					(ComError)this.GetConnectionErrorValue();

				this.LogEvent(
					"ComObject: " + Object.ID + " = " + Object.GetValueForController().ToString() + " - Unable to read - Unknown error: " + ErrorValue.ToString(),
					(int)LogErrorCodes.NoRead_UnknownError,
					true,
					Logger.LogType.Error
				);

				return LogErrorCodes.NoRead_UnknownError;
			}

			this.LogEvent(
				"ComObject: " + Object.ID + " = " + Object.GetValueForController().ToString() + " - Unable to read - Unknown error.",
				(int)LogErrorCodes.NoRead_UnknownError,
				true,
				Logger.LogType.Error
			);

			return LogErrorCodes.NoRead_UnknownError;
		}

		/// <summary>
		/// Reads the minimum and maximum values from the controller.
		/// </summary>
		/// <returns></returns>
		private bool ReadMinMaxFromController_Internal(
			ComObject Object)
		{
			bool ret = false;

			Object.SetFlag(ComStatusFlags.MINNOTREADABLE);
			Object.SetFlag(ComStatusFlags.MAXNOTREADABLE);

			int Min = int.MinValue;
			int Max = int.MaxValue;

			int TransactionReturnValue = this.Connection.ReadComObjectFromController(
				Object.RegisterType,
				'N',
				Object.Index,
				Object.SubIndex,
				ref Min
			);

			if (TransactionReturnValue == 1)
			{
				Object.ClearFlag(ComStatusFlags.MINNOTREADABLE);
				ret = true;
			}
			else if (TransactionReturnValue == 0)
			{
				if (this.IsConnected)
				{
					this.LogEvent(
						"ReadMinFromController: " + Object.ID + " - Unable to read - Connection failed",
						(int)LogErrorCodes.NoRead_ConnectionFailed,
						false,
						Logger.LogType.Error
					);
				}
			}
			else if (TransactionReturnValue == 2)
			{
				ComError ErrorValue =
					(ComError)this.GetConnectionErrorValue();

				if (ComError.ComObjectHasNoMinValue != ErrorValue)
				{
					this.LogEvent(
						"Min: " + Object.ID + " = " + Object.ToString() + " - Unable to read - Connection error: " + ErrorValue.ToString(),
						(int)LogErrorCodes.NoRead_ErrorReturned,
						false,
						Logger.LogType.Error
					);
				}
			}

			TransactionReturnValue = this.Connection.ReadComObjectFromController(
				Object.RegisterType,
				'X',
				Object.Index,
				Object.SubIndex,
				ref Max
			);

			if (TransactionReturnValue == 1)
			{
				Object.ClearFlag(ComStatusFlags.MAXNOTREADABLE);
				// ret is true only when the min read succeeded. A failed max read leaves it as it
				// was, so limits are applied whenever the min is readable, with int.MaxValue as
				// the max if the max read failed.
				ret &= true;
			}
			else if (TransactionReturnValue == 0)
			{
				if (this.IsConnected)
				{
					this.LogEvent(
						"ReadMaxFromController: " + Object.ID + " - Unable to read - Connection failed",
						(int)LogErrorCodes.NoRead_ConnectionFailed,
						false,
						Logger.LogType.Error
					);
				}
			}
			else if (TransactionReturnValue == 2)
			{
				ComError ErrorValue =
					(ComError)this.GetConnectionErrorValue();
				if (ComError.ComObjectHasNoMaxValue != ErrorValue)
				{
					this.LogEvent(
						"Max: " + Object.ID + " = " + Object.ToString() + " - Unable to read - Connection error: " + ErrorValue.ToString(),
						(int)LogErrorCodes.NoRead_ErrorReturned,
						false,
						Logger.LogType.Error
					);
				}
			}

			if (ret)
			{
				if (Object.ID == ComObjectType.POSITIONCONTROLWORD)
				{
					// Unsigned 32: 0xFFFFFFFF is stored as -1
					Max = -1;
				}

				Object.SetMinMax(Min, Max);
			}

			Object.SetFlag(ComStatusFlags.MINMAXVALID);

			// The method always returns true, whatever the outcome of the reads.
			return true;
		}

		/// <summary>
		/// Read all the ComObject values from the controller.
		/// </summary>
		/// <returns></returns>
		private bool ReadAllComObjectsFromController_Internal()
		{
			// Compares the controller values with the stored ones and only marks differences with
			// PARAMCHANGED; the stored values are left unchanged. A connection failure stops the
			// whole pass, while other errors are logged and the pass goes on.
			foreach (ComObject o in this.ComObjects.Values)
			{
				o.ClearFlag(ComStatusFlags.PARAMCHANGED);

				// This removes all of the weirdness that used to come back from the check on the
				// wrappers when you called it in this way, because the ComObjects collection
				// accurately reflects what's really in the controller.  The C++ code didn't
				// do any of this, but ran requests for items that it didn't need to.
				if (o.HasFlag(ComStatusFlags.NOREAD)
					|| (0 == o.Index)
					|| (0 == (int)o.Category)
					|| o.HasFlag(ComStatusFlags.WRITEONLY))
				{
					continue;
				}

				int readValue = 0;
				int ret = this.Connection.ReadComObjectFromController(
					o.RegisterType,
					'R',
					o.Index,
					o.SubIndex,
					ref readValue
				);

				if (ret == 1)
				{
					if (readValue != o.GetValue<int>())
					{
						o.SetFlag(ComStatusFlags.PARAMCHANGED);
					}

					continue;
				}
				else if (ret == 0)
				{
					if (this.IsConnected)
					{
						this.ComStatus = ComStatus.TRYCONNECTION;
						this.LogEvent(
							"ComObject: " + o.ID + " - Unable to read - Connection failed",
							(int)LogErrorCodes.NoRead_ConnectionFailed,
							true,
							Logger.LogType.Error
						);
					}

					return false;
				}
				else if (ret == 2)
				{
					ComError ErrorValue = (ComError)this.GetConnectionErrorValue();
					this.LogEvent(
						"ComObject: " + o.ID + " = " + o.GetValue<int>().ToString() + " - Unable to read - Connection error: " + ErrorValue.ToString(),
						(int)LogErrorCodes.NoRead_ErrorReturned,
						true,
						Logger.LogType.Error
					);
				}
				else if (ret == 3)
				{
					ComError ErrorValue = (ComError)this.GetConnectionErrorValue();
					this.LogEvent(
						"ComObject: " + o.ID + " = " + o.GetValue<int>().ToString() + " - Unable to read - Unknown error: " + ErrorValue.ToString(),
						(int)LogErrorCodes.NoRead_UnknownError,
						true,
						Logger.LogType.Error
					);
				}
				else
				{
					this.LogEvent(
						"ComObject: " + o.ID + " = " + o.GetValue<int>().ToString() + " - Unable to read - Unknown error.",
						(int)LogErrorCodes.NoRead_UnknownError,
						true,
						Logger.LogType.Error
					);
				}
			}

			return true;
		}

		// *
		// * Public methods
		// *

		internal ComObject Get(ComObjectType ObjectType)
		{
			if (this.ComObjects.ContainsKey(ObjectType))
			{
				return this.ComObjects[ObjectType];
			}

			return null;
		}

		internal void Set(ComObjectType ObjectType, object Value)
		{
			if (this.ComObjects.ContainsKey(ObjectType))
			{
				this.ComObjects[ObjectType].SetValue(Value);
			}
		}

		internal void Set64(ComObjectType ObjectType, double Value)
		{
			if (this.ComObjects.ContainsKey(ObjectType))
			{
				this.ComObjects[ObjectType].SetValue64(Value);
			}
		}

		internal bool SetFlag(ComObject Object, ComStatusFlags Flag)
		{
			if (Object != null)
			{
				Object.SetFlag(Flag);

				return true;
			}

			return false;
		}

		internal bool ClearFlag(ComObject Object, ComStatusFlags Flag)
		{
			if (Object != null)
			{
				Object.ClearFlag(Flag);
				return true;
			}

			return false;
		}

		internal bool SetFlag(ComObjectType ObjectType, ComStatusFlags Flag)
		{
			return this.ComObjects.ContainsKey(ObjectType) && this.SetFlag(this.ComObjects[ObjectType], Flag);
		}

		internal bool ClearFlag(ComObjectType ObjectType, ComStatusFlags Flag)
		{
			return this.ComObjects.ContainsKey(ObjectType) && this.ClearFlag(this.ComObjects[ObjectType], Flag);
		}

		internal bool SetMinMax(ComObject Object, double min, double max)
		{
			if (Object != null)
			{
				Object.SetMinMax(min, max);

				return true;
			}

			return false;
		}

		internal bool SetMinMax(ComObjectType ObjectType, double min, double max)
		{
			return this.ComObjects.ContainsKey(ObjectType) && this.SetMinMax(this.ComObjects[ObjectType], min, max);
		}

		internal bool SetMinMax(ComObject Object, int min, int max)
		{
			if (Object != null)
			{
				Object.SetMinMax(min, max);

				return true;
			}

			return false;
		}

		internal bool SetMinMax(ComObjectType ObjectType, int min, int max)
		{
			return this.ComObjects.ContainsKey(ObjectType) && this.SetMinMax(this.ComObjects[ObjectType], min, max);
		}

		private void RaiseEventForAllComObjects()
		{
			foreach (ComObject obj in this.ComObjects.Values)
			{
				// Objects between the two process-data telegram IDs, inclusive, are left out of
				// the bulk event.
				if (obj.ID < ComObjectType.PROCESSDATA_TELEGRAMOUT1 || obj.ID > ComObjectType.PROCESSDATA_TELEGRAMOUT7)
				{
					this.RaiseComObjectChangedEvent(obj);
				}
			}
		}

		/// <summary>
		/// Raises RegisterChanged, or ArrayRegisterChanged for array objects, with a clone of the
		/// object. While updating is inhibited, only the ID is queued in UpdateBacklog, once per
		/// ID, and the CHANGED and UNITCHANGED flags stay set until the event is really raised.
		/// </summary>
		private void RaiseComObjectChangedEvent(ComObject ObjectOriginal)
		{
			if (this.IsUpdatingInhibited)
			{
				// keep a reference to changed COM object for later use.

				lock (this.UpdateBacklog)
				{
					if (!this.UpdateBacklog.Contains(ObjectOriginal.ID))
					{
						this.UpdateBacklog.Add(ObjectOriginal.ID);
					}
				}

				return;
			}

			ObjectOriginal.ClearFlag(ComStatusFlags.CHANGED);
			ObjectOriginal.ClearFlag(ComStatusFlags.UNITCHANGED);

			// Subscribers get a clone because the handler runs on a thread-pool
			// thread, so later changes to the live object do not reach a handler that is still
			// running.
			ComObjectValue o = ObjectOriginal.Clone();

			if (ObjectOriginal.HasFlag(ComStatusFlags.ISARRAY))
			{
				// array pointer may be changed, get it directly from collection

				uint Index = this.Get(ObjectOriginal.PointerID).GetValue<uint>();

				ComObjectType PointerID = ObjectOriginal.PointerID;
				// BeginInvoke would throw on these multicast events, so each raise runs on the pool.
				System.Threading.Tasks.Task.Run(() => this.ArrayRegisterChanged?.Invoke(this, o, Index, PointerID));
			}
			else
			{
				System.Threading.Tasks.Task.Run(() => this.RegisterChanged?.Invoke(this, o));

				if (this.UpdateCurrentStateFromComObject(o))
				{
					this.SendStatusChangedEvent();
				}
			}
		}

		private void SendStatusChangedEvent()
		{
			// The status event copies the operating mode, the end-switch limits and the MOK status
			// from the current objects, so CurrentState is current even when only one of them
			// changed.
			this.CurrentState.RalvitiaErrorCount = this.CurrentErrorCodes.Count;
			this.CurrentState.BetriebsArt = (BetriebsArt)this.Get(ComObjectType.BETRIEBSART).GetValue<uint>();
			this.CurrentState.MinPosition = this.Get(ComObjectType.SWENDSWITCHMINIMUMH).GetValue<double>();
			this.CurrentState.MaxPosition = this.Get(ComObjectType.SWENDSWITCHMAXIMUMH).GetValue<double>();

			int mokStatus = this.Get(ComObjectType.IDENTMOKSTATUS).GetValue<int>();
			// The low byte holds the MOK status, and the next byte holds the error bits, which are
			// kept in place without shifting. For example, 0x0312 gives status 0x12 and error
			// 0x0300.
			this.CurrentState.IdentMOKStatus = (IdentMOKStatus)(mokStatus & 0X000000FF);
			this.CurrentState.IdentMOKError = (IdentMOKError)(mokStatus & 0X0000FF00);

			this.StatusChanged?.Invoke(this, CurrentState);
		}

		private bool UpdateCurrentStateFromComObject(ComObjectValue o)
		{
			bool StateChanged = false;

			switch (o.ID)
			{
				case ComObjectType.STATUSWORD:
					StatusWord statusWord = (StatusWord)o.GetValue<uint>();
					if (this.CurrentState.StatusWord != statusWord)
					{
						// Only the status word and the actual position are stored here. The other
						// cases only report a change, and SendStatusChangedEvent then fills in
						// their values.
						this.CurrentState.StatusWord = statusWord;
						StateChanged = true;
					}
					break;
				case ComObjectType.BETRIEBSART:
					BetriebsArt betriebsArt = (BetriebsArt)o.GetValue<uint>();
					if (this.CurrentState.BetriebsArt != betriebsArt)
					{
						StateChanged = true;
					}
					break;
				case ComObjectType.SWENDSWITCHMINIMUMH:
					double minPosition = o.GetValue<double>();
					if (this.CurrentState.MinPosition != minPosition)
					{
						StateChanged = true;
					}
					break;
				case ComObjectType.SWENDSWITCHMAXIMUMH:
					double maxPosition = o.GetValue<double>();
					if (this.CurrentState.MaxPosition != maxPosition)
					{
						StateChanged = true;
					}
					break;

				case ComObjectType.POSACTUAL:
					double currentPosition = o.GetValue<double>();
					if (this.CurrentState.CurrentPosition != currentPosition)
					{
						this.CurrentState.CurrentPosition = currentPosition;
						StateChanged = true;
					}
					break;

				case ComObjectType.IDENTMOKSTATUS:
					IdentMOKStatus mokStatus = (IdentMOKStatus)(o.GetValue<int>() & 0X000000FF);
					IdentMOKError mokError = (IdentMOKError)(o.GetValue<int>() & 0X0000FF00);
					if (CurrentState.IdentMOKStatus != mokStatus)
					{
						StateChanged = true;
					}
					if (CurrentState.IdentMOKError != mokError)
					{
						StateChanged = true;
					}
					break;
			}

			return StateChanged;
		}

		private void RaiseComObjectChangedEvent(ComObjectType ID)
		{
			if (this.ComObjects.ContainsKey(ID))
			{
				this.RaiseComObjectChangedEvent(this.ComObjects[ID]);
			}
		}

		private void RaiseComObjectUnitChangedEvent(ComObject ObjectOriginal)
		{
			// just for remembering
			// this function is duplicated in the old NCI code,
			// but internally changes no attributes on the object
			ComObjectValue o = ObjectOriginal.Clone();

			// The clone is taken before the flags are cleared, so subscribers still see CHANGED
			// and UNITCHANGED. The regular change event clears them first.
			ObjectOriginal.ClearFlag(ComStatusFlags.CHANGED);
			ObjectOriginal.ClearFlag(ComStatusFlags.UNITCHANGED);

			System.Threading.Tasks.Task.Run(() => this.RegisterUnitChanged?.Invoke(this, o));
		}
	}
}

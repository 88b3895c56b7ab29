using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Item.Ralvitia.ObjectService {
	/// <summary>
	/// Implements ObjectService. This is the class which provides the isolation between your C#-Application and the COM-Interface so no IL-COM-ObjectService reference must be included in
	/// your application. This class must be disposed once your UI form gets closed to stop the periodical data polling thread.
	/// Do not use without finishing Connect()
	/// </summary>
	public sealed partial class ObjectService : IObjectService, IDisposable {
		#region Digital Output

		/// <summary>
		/// Configures the digital output with function "SETDO"
		/// </summary>
		/// <param name="Which">Digital Output Number</param>
		/// <param name="Value">Value to feed</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />            : If Writing was successful<para />
		///             <see cref="Logger.LogErrorCodes.NoWrite_Pointer" /> : If an invalid value or a protected value is submitted<para />
		///             <see cref="Logger.LogErrorCodes.NoWrite_SavingToROMFailed" />     : If writing is successful, but variables cannot be saved
		///             <see cref="Logger.LogErrorCodes.NoWrite_NoComObject" />     : If the given COM-Object is not available via RALVITIA2
		///             <see cref="Logger.LogErrorCodes.NoRead_Timeout" />          : If the timeout expired without receiving any data
		///             <see cref="Logger.LogErrorCodes.NoRead_NoReply" />          : If it took too long for the response to arrive
		///             <see cref="Logger.LogErrorCodes.NoRead_NoComObject" />      : If the given COM-Object is not available
		/// </returns>
		public LogErrorCodes SetDigitalOutput(DigitalOut Which, Boolean Value) {
			LogErrorCodes RetVal = LogErrorCodes.OK;
			// An output outside DOut0..DOut19 matches no case, so nothing is written and OK is
			// returned.
			switch (Which) {
				case DigitalOut.DOut0:
				case DigitalOut.Dout1:
				case DigitalOut.Dout2:
				case DigitalOut.Dout3:
					// Reading and writing back the whole word is not atomic; a change to another
					// output in the same word made between the read and the write is lost.
					Int32 C1 = (Int32)GetComObjectValue<uint>(ComObjectType.DIGITALOUTFUNCTIONS);
					// Each DIGITALOUTFUNCTIONS word packs four outputs, one byte each; the
					// output's byte is cleared first so other outputs in the same word keep their
					// function. Example: DOut2 clears bits 16..23 with mask ~(0xFF << 16).
					C1 &= ~(0xFF << ((Int32)Which * 8));
					if (Value) {
						// Function code 12 is written into the cleared byte only when the output
						// is switched on; switching off leaves the byte at zero. Addition acts
						// like OR here because the byte was just cleared. For DOut2 this adds 12
						// << 16 = 0xC0000.
						C1 += 12 << ((Int32)Which * 8);
					}
					RetVal = WriteComObject(ComObjectType.DIGITALOUTFUNCTIONS, (UInt32)C1);
					break;
				case DigitalOut.EA88_1_Dout0:
				case DigitalOut.EA88_1_Dout1:
				case DigitalOut.EA88_1_Dout2:
				case DigitalOut.EA88_1_Dout3:
					Int32 C2 = (Int32)GetComObjectValue<uint>(ComObjectType.DIGITALOUTFUNCTIONS2);
					// DOut4..DOut7 live in the second word, so the enum value is rebased by 4 to
					// get byte 0..3. Example: DOut6 uses byte 2, mask ~(0xFF << 16).
					C2 &= ~(0xFF << (((Int32)Which - 4) * 8));
					if (Value) {
						C2 += 12 << (((Int32)Which - 4) * 8);
					}
					RetVal = WriteComObject(ComObjectType.DIGITALOUTFUNCTIONS2, (UInt32)C2);
					break;
				case DigitalOut.EA88_1_Dout4:
				case DigitalOut.EA88_1_Dout5:
				case DigitalOut.EA88_1_Dout6:
				case DigitalOut.EA88_1_Dout7:
					Int32 C3 = (Int32)GetComObjectValue<uint>(ComObjectType.DIGITALOUTFUNCTIONS3);
					// DOut8..DOut11 are rebased by 8 into the third word, in the same
					// byte-per-output layout.
					C3 &= ~(0xFF << (((Int32)Which - 8) * 8));
					if (Value) {
						C3 += 12 << (((Int32)Which - 8) * 8);
					}
					RetVal = WriteComObject(ComObjectType.DIGITALOUTFUNCTIONS3, (UInt32)C3);
					break;
				case DigitalOut.EA88_2_Dout0:
				case DigitalOut.EA88_2_Dout1:
				case DigitalOut.EA88_2_Dout2:
				case DigitalOut.EA88_2_Dout3:
					Int32 C4 = (Int32)GetComObjectValue<uint>(ComObjectType.DIGITALOUTFUNCTIONS4);
					// DOut12..DOut15 are rebased by 12 into the fourth word.
					C4 &= ~(0xFF << (((Int32)Which - 12) * 8));
					if (Value) {
						C4 += 12 << (((Int32)Which - 12) * 8);
					}
					RetVal = WriteComObject(ComObjectType.DIGITALOUTFUNCTIONS4, (UInt32)C4);
					break;
				case DigitalOut.EA88_2_Dout4:
				case DigitalOut.EA88_2_Dout5:
				case DigitalOut.EA88_2_Dout6:
				case DigitalOut.EA88_2_Dout7:
					Int32 C5 = (Int32)GetComObjectValue<uint>(ComObjectType.DIGITALOUTFUNCTIONS5);
					// DOut16..DOut19 are rebased by 16 into the fifth word.
					C5 &= ~(0xFF << (((Int32)Which - 16) * 8));
					if (Value) {
						C5 += 12 << (((Int32)Which - 16) * 8);
					}
					RetVal = WriteComObject(ComObjectType.DIGITALOUTFUNCTIONS5, (UInt32)C5);
					break;
			}
			return RetVal;
		}

		#endregion

		#region AnalogOutput

		/// <summary>
		/// Sets the analog output to function "manually" and feeds the desired value
		/// </summary>
		/// <param name="Which">Analog Output Number</param>
		/// <param name="Voltage">Value in volts to give out, limited internally by plus/minus 10 volts</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />            : If Writing was successful<para />
		///             <see cref="Logger.LogErrorCodes.NoWrite_Pointer" /> : If an invalid value or a protected value is submitted<para />
		///             <see cref="Logger.LogErrorCodes.NoWrite_SavingToROMFailed" />     : If writing is successful, but variables cannot be saved
		///             <see cref="Logger.LogErrorCodes.NoWrite_NoComObject" />     : If the given COM-Object is not available via RALVITIA2
		///             <see cref="Logger.LogErrorCodes.NoRead_Timeout" />          : If the timeout expired without receiving any data
		///             <see cref="Logger.LogErrorCodes.NoRead_NoReply" />          : If it took too long for the response to arrive
		///             <see cref="Logger.LogErrorCodes.NoRead_NoComObject" />      : If the given COM-Object is not available
		/// </returns>
		public async Task<LogErrorCodes> SetAnalogOutputAsync(AnalogOut Which, Double Voltage) {
			return await TaskConverter.ToTaskAsync(() => SetAnalogOutput(Which, Voltage)).ConfigureAwait(false);
		}

		/// <summary>
		/// Sets the analog output to function "manually" and feeds the desired value
		/// </summary>
		/// <param name="Which">Analog Output Number</param>
		/// <param name="Voltage">Value in volts to give out, limited internally by plus/minus 10 volts</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />            : If Writing was successful<para />
		///             <see cref="Logger.LogErrorCodes.NoWrite_Pointer" /> : If an invalid value or a protected value is submitted<para />
		///             <see cref="Logger.LogErrorCodes.NoWrite_SavingToROMFailed" />     : If writing is successful, but variables cannot be saved
		///             <see cref="Logger.LogErrorCodes.NoWrite_NoComObject" />     : If the given COM-Object is not available via RALVITIA2
		///             <see cref="Logger.LogErrorCodes.NoRead_Timeout" />          : If the timeout expired without receiving any data
		///             <see cref="Logger.LogErrorCodes.NoRead_NoReply" />          : If it took too long for the response to arrive
		///             <see cref="Logger.LogErrorCodes.NoRead_NoComObject" />      : If the given COM-Object is not available
		/// </returns>
		public LogErrorCodes SetAnalogOutput(AnalogOut Which, Double Voltage) {
			LogErrorCodes RetVal = LogErrorCodes.OK;
			// Clamps to the ±10 V range before writing. Example: 12.5 becomes 10.0 and -11 becomes
			// -10.0.
			Voltage = Math.Min(10.0, Math.Max(-10.0, Voltage));
			// Any AnalogOut other than Amon0 or Amon1 writes nothing and returns OK.
			if (Which == AnalogOut.Amon0) {
				// The output function is switched to 9 first so the fixed voltage written next
				// takes effect. That write's result is not checked; only the voltage write decides
				// RetVal.
				WriteComObject(ComObjectType.FUNCTIONAOUT0, (UInt32)9);
				RetVal = WriteComObject(ComObjectType.FIXEDVOLTAGEAOUT0, Voltage);
			}
			else if (Which == AnalogOut.Amon1) {
				WriteComObject(ComObjectType.FUNCTIONAOUT1, (UInt32)9);
				RetVal = WriteComObject(ComObjectType.FIXEDVOLTAGEAOUT1, Voltage);
			}
			return RetVal;
		}

		#endregion

		#region Telegram

		/// <summary>
		/// Reads the current receive and send telegram strings and raises TelegramDataSend when at
		/// least one of them is non-blank. Returns true only when the connection call returns 1.
		/// </summary>
		private Boolean ReadTelegramData() {
			String Tel_SPS = "";
			String Tel_Ctrl = "";
			Int32 RetVal = Connection.GetTelegramData(ref Tel_SPS, ref Tel_Ctrl);
			if (!String.IsNullOrWhiteSpace(Tel_SPS) || !String.IsNullOrWhiteSpace(Tel_Ctrl)) {
				TelegramPackage Package = new TelegramPackage();
				if (!String.IsNullOrWhiteSpace(Tel_SPS)) {
					ProfiBusTelegramType Type = ProfiBusTelegramType.Receive0;
					// The first two characters hold the message type: "E1".."E3" select
					// Receive1..Receive3, and any other prefix falls back to Receive0.
					if (Tel_SPS.StartsWith("E1")) {
						Type = ProfiBusTelegramType.Receive1;
					}
					else if (Tel_SPS.StartsWith("E2")) {
						Type = ProfiBusTelegramType.Receive2;
					}
					else if (Tel_SPS.StartsWith("E3")) {
						Type = ProfiBusTelegramType.Receive3;
					}
					Package.TelegramFromSPS = ConvertToTelegramStructure(Type, Tel_SPS);
					LogEvent("TG Read: " + Tel_SPS, 0, false, Logger.LogType.Debug);
				}
				else {
					// A blank side still gets an empty structure, so subscribers never see a null
					// telegram on either side.
					Package.TelegramFromSPS = new TelegramStructure();
				}

				if (!String.IsNullOrWhiteSpace(Tel_Ctrl)) {
					ProfiBusTelegramType Type = ProfiBusTelegramType.Send0;
					// The send side uses "F1".."F3" for Send1..Send3 in the same way, and defaults
					// to Send0.
					if (Tel_Ctrl.StartsWith("F1")) {
						Type = ProfiBusTelegramType.Send1;
					}
					else if (Tel_Ctrl.StartsWith("F2")) {
						Type = ProfiBusTelegramType.Send2;
					}
					else if (Tel_Ctrl.StartsWith("F3")) {
						Type = ProfiBusTelegramType.Send3;
					}
					Package.TelegramFromController = ConvertToTelegramStructure(Type, Tel_Ctrl);
					LogEvent("TG Send: " + Tel_Ctrl, 0, false, Logger.LogType.Debug);
				}
				else {
					Package.TelegramFromController = new TelegramStructure();
				}
				TelegramDataSend?.Invoke(this, Package);
			}
			if (RetVal == 1) {
				return true;
			}
			// When the read fails over a connection that is neither RS232 nor USB, the telegram
			// subscription is dropped and a warning logged, so polling is not retried on an
			// unsupported link.
			if (ConnectInfo.ConnectMethod != ComDeviceType.RS232 && ConnectInfo.ConnectMethod != ComDeviceType.USB) {
				UnsubscribeFromTelegram();
				LogEvent("Telegram Data can only be read with a serial connection.", (int)LogErrorCodes.TelegramNoSerialDevice, true, Logger.LogType.Warn);
			}
			return false;
		}

		/// <summary>
		/// Decodes a hex telegram string into the slot values of its structure. The cached layout
		/// is used when one exists; otherwise the layout is read from the controller, which also
		/// fills the cache.
		/// </summary>
		private TelegramStructure ConvertToTelegramStructure(ProfiBusTelegramType type, String Data) {
			TelegramStructure RetVal = null;
			if (!CachedTelegramStructure.ContainsKey(type)) {
				RetVal = GetTelegramStructure(type);
			}
			else {
				RetVal = CachedTelegramStructure[type];
			}
			// When the layout cannot be read because the pointer write failed, the telegram is
			// passed on with its data string but without slots.
			if (RetVal == null) {
				return new TelegramStructure() { TelegramType = type, DataString = Data };
			}
			// The returned object is the cached instance itself, so its DataString and slot values
			// are overwritten on every call for that telegram type.
			RetVal.DataString = Data;
			// Data starts after the two-character message type. Each slot takes Length bytes,
			// which is Length*2 hex characters. Example: a UInt16 slot of length 2 after the
			// prefix reads characters 2..5, and the next slot starts at 6.
			int SubStr = 2; //Ignore Message-Type
			try {
				foreach (TelegramDataSlot TDS in RetVal.Structure.Values.OrderBy(x => x.Slot)) {
					// Slots are walked in slot order, and the first slot with PNU NULL marks the
					// end of the used layout, so later slots are not parsed.
					if (TDS.PNU == ProfiBusPNU.NULL) {
						break;
					}
					// Parse width follows Length, not the .NET type. A mismatch between the two,
					// such as a longer hex string for a Byte slot, throws.
					if (TDS.DataType == typeof(Byte)) {
						TDS.Value = Byte.Parse(Data.Substring(SubStr, (Int32)TDS.Length * 2), NumberStyles.HexNumber);
					}
					else if (TDS.DataType == typeof(UInt16)) {
						TDS.Value = UInt16.Parse(Data.Substring(SubStr, (Int32)TDS.Length * 2), NumberStyles.HexNumber);
					}
					else if (TDS.DataType == typeof(UInt32)) {
						TDS.Value = UInt32.Parse(Data.Substring(SubStr, (Int32)TDS.Length * 2), NumberStyles.HexNumber);
					}
					else if (TDS.DataType == typeof(UInt64)) {
						TDS.Value = UInt64.Parse(Data.Substring(SubStr, (Int32)TDS.Length * 2), NumberStyles.HexNumber);
					}
					else if (TDS.DataType == typeof(SByte)) {
						TDS.Value = SByte.Parse(Data.Substring(SubStr, (Int32)TDS.Length * 2), NumberStyles.HexNumber);
					}
					else if (TDS.DataType == typeof(Int16)) {
						TDS.Value = Int16.Parse(Data.Substring(SubStr, (Int32)TDS.Length * 2), NumberStyles.HexNumber);
					}
					else if (TDS.DataType == typeof(Int32)) {
						TDS.Value = Int32.Parse(Data.Substring(SubStr, (Int32)TDS.Length * 2), NumberStyles.HexNumber);
					}
					else if (TDS.DataType == typeof(Int64)) {
						TDS.Value = Int64.Parse(Data.Substring(SubStr, (Int32)TDS.Length * 2), NumberStyles.HexNumber);
					}
					SubStr += (Int32)TDS.Length * 2;
				}
			}
			catch (Exception) {
				// A telegram that does not fit its layout is passed on without slots, so no
				// half-filled structure with values of an earlier telegram goes out.
				return new TelegramStructure() { TelegramType = type, DataString = Data };
			}

			return RetVal;
		}

		/// <summary>
		/// Changes the Telegram Structure in a set index. Set PNU to NULL to delete the entry
		/// Name can be get via GetBussystemPNUName()
		/// </summary>
		/// <param name="TelegramIndex">Bussystem identifier</param>
		/// <param name="DataIndex">Telegram-Part index identifier</param>
		/// <param name="PNU">PNU to set</param>
		/// <param name="SubIndex">Sub-Index of the PNU</param>
		public async Task<LogErrorCodes> EditTelegramStructureAsync(ProfiBusTelegramType TelegramIndex, ProfiBusDataSlot DataIndex, ProfiBusPNU PNU, Int32 SubIndex) {
			return await TaskConverter.ToTaskAsync(() => EditTelegramStructure(TelegramIndex, DataIndex, PNU, SubIndex)).ConfigureAwait(false);
		}

		/// <summary>
		/// Changes the Telegram Structure in a set index. Set PNU to NULL to delete the entry
		/// Name can be get via GetBussystemPNUName()
		/// </summary>
		/// <param name="TelegramIndex">Bussystem identifier</param>
		/// <param name="DataIndex">Telegram-Part index identifier</param>
		/// <param name="PNU">PNU to set</param>
		/// <param name="SubIndex">Sub-Index of the PNU</param>
		public LogErrorCodes EditTelegramStructure(ProfiBusTelegramType TelegramIndex, ProfiBusDataSlot DataIndex, ProfiBusPNU PNU, Int32 SubIndex) {
			// The telegram pointer and the slot objects form a select-then-access pair on the
			// controller, so they are held under PointerAccessLocker to keep another thread from
			// moving the pointer in between.
			lock (PointerAccessLocker) {
				LogErrorCodes RetVal = LogErrorCodes.OK;
				// Packs a slot entry as PNU in bits 16..31 and sub-index in bits 8..15, with the
				// low byte zero. Example: PNU 0x1234 with sub-index 2 gives 0x12340200.
				Int32 PNUToSet = ((Int32)PNU << 16) + ((SubIndex) << 8);
				switch (TelegramIndex) {
					case ProfiBusTelegramType.Receive0:
					case ProfiBusTelegramType.Receive1:
					case ProfiBusTelegramType.Receive2:
					case ProfiBusTelegramType.Receive3:
						// Receive0..Receive3 pass their enum value straight through as the
						// pointer, so the enum values must be 0..3.
						RetVal = WriteComObject(ComObjectType.PROFINETRECEIVETELEGRAMPOINTER, (UInt32)TelegramIndex);
						// Receive slot objects are consecutive from 327697, so DataIndex adds
						// directly to that base. The slot is written even if the pointer write
						// failed; both errors are merged into RetVal.
						ExecuteAndMergeError(ref RetVal, WriteComObject((ComObjectType)(327697 + (Int32)DataIndex), PNUToSet));
						break;
					case ProfiBusTelegramType.Send0:
					case ProfiBusTelegramType.Send1:
					case ProfiBusTelegramType.Send2:
					case ProfiBusTelegramType.Send3:
						// Send0..Send3 are assumed to be enum values 4..7 and are rebased to
						// pointer 0..3. Send slots are consecutive from 327713.
						RetVal = WriteComObject(ComObjectType.PROFINETSENDTELEGRAMPOINTER, (UInt32)TelegramIndex - 4);
						ExecuteAndMergeError(ref RetVal, WriteComObject((ComObjectType)(327713 + (Int32)DataIndex), PNUToSet));
						break;
				}
				// Re-reads the layout after the edit, which refreshes the cache and gives
				// listeners what the controller actually holds rather than the value requested.
				TelegramStructureChanged?.Invoke(this, GetTelegramStructure(TelegramIndex));
				return RetVal;
			}
		}

		/// <summary>
		/// Gets the structure of a given Telegram
		/// Name can be get via GetBussystemPNUName()
		/// </summary>
		/// <param name="TelegramIndex">Bussystem identifier</param>
		/// <returns>The Telegram Item Structure</returns>
		public async Task<TelegramStructure> GetTelegramStructureAsync(ProfiBusTelegramType TelegramIndex) {
			return await TaskConverter.ToTaskAsync(() => GetTelegramStructure(TelegramIndex)).ConfigureAwait(false);
		}

		/// <summary>
		/// Gets the structure of a given Telegram
		/// Name can be get via GetBussystemPNUName()
		/// </summary>
		/// <param name="TelegramIndex">Bussystem identifier</param>
		/// <returns>The Telegram Item Structure</returns>
		public TelegramStructure GetTelegramStructure(ProfiBusTelegramType TelegramIndex) {
			// Locked with the same object as EditTelegramStructure because the telegram pointer
			// and the per-PNU pointer are both shared controller state.
			lock (PointerAccessLocker) {
				TelegramStructure RetVal = new TelegramStructure();
				RetVal.TelegramType = TelegramIndex;
				switch (TelegramIndex) {
					case ProfiBusTelegramType.Receive0:
					case ProfiBusTelegramType.Receive1:
					case ProfiBusTelegramType.Receive2:
					case ProfiBusTelegramType.Receive3:
						// Returns null, without touching the cache, when the telegram cannot be
						// selected.
						if (WriteComObject(ComObjectType.PROFINETRECEIVETELEGRAMPOINTER, (UInt32)TelegramIndex) != LogErrorCodes.OK) {
							return null;
						}
						UInt32 Offset = 0;
						// All 10 slots are read, including NULL entries.
						for (Int32 Slot = 0; Slot < 10; Slot++) {
							Int32 PNUID = GetComObjectValue<Int32>((ComObjectType)(327697 + Slot));
							// Unpacks the layout written by EditTelegramStructure: the upper 16
							// bits are the PNU and bits 8..15 the sub-index. Example: 0x12340200
							// gives PNU 0x1234 and sub-index 2.
							Int32 PNU = (Int32)(PNUID & 0xFFFF0000) >> 16;
							Int32 SubIndex = (PNUID & 0x00FF00) >> 8;
							// The PNU pointer must be set before the length read, because the
							// length object reports the length for whichever PNU is currently
							// selected.
							WriteComObject(ComObjectType.PROFINETRECEIVEPNUPOINTER, (UInt32)PNUID);
							UInt32 Length = GetComObjectValue<UInt32>(ComObjectType.PROFINETRECEIVEPNULENGTH);
							// GetTelegramPNUDescription uses First, so a PNU and sub-index pair
							// missing from PNUList throws InvalidOperationException and the whole
							// read fails.
							Type Type = GetTelegramPNUDescription((ProfiBusPNU)PNU, SubIndex).Type;
							RetVal.Structure.Add((ProfiBusDataSlot)Slot, new TelegramDataSlot() { Slot = (ProfiBusDataSlot)Slot, PNU = (ProfiBusPNU)PNU, SubIndex = SubIndex, DataType = Type, Name = GetTelegramPNUName((ProfiBusPNU)PNU, SubIndex), Length = Length, Offset = Offset });
							// Offset is the running byte position: each slot starts where the
							// previous one ended. Example: lengths 2, 4 and 1 give offsets 0, 2
							// and 6.
							Offset += Length;
						}
						break;
					case ProfiBusTelegramType.Send0:
					case ProfiBusTelegramType.Send1:
					case ProfiBusTelegramType.Send2:
					case ProfiBusTelegramType.Send3:
						if (WriteComObject(ComObjectType.PROFINETSENDTELEGRAMPOINTER, (UInt32)TelegramIndex - 4) != LogErrorCodes.OK) {
							return null;
						}
						UInt32 OffsetW = 0;
						for (Int32 Slot = 0; Slot < 10; Slot++) {
							Int32 PNUID = GetComObjectValue<Int32>((ComObjectType)(327713 + Slot));
							// Uses the same bit layout as the receive branch, applied to the send
							// slot objects.
							Int32 PNU = (Int32)(PNUID & 0xFFFF0000) >> 16;
							Int32 SubIndex = (PNUID & 0x00FF00) >> 8;
							// The send side has its own PNU pointer and length objects, so the
							// pointer is set here before that length is read.
							WriteComObject(ComObjectType.PROFINETSENDPNUPOINTER, (UInt32)PNUID);
							UInt32 Length = GetComObjectValue<UInt32>(ComObjectType.PROFINETSENDPNULENGTH);
							Type Type = GetTelegramPNUDescription((ProfiBusPNU)PNU, SubIndex).Type;
							RetVal.Structure.Add((ProfiBusDataSlot)Slot, new TelegramDataSlot() { Slot = (ProfiBusDataSlot)Slot, PNU = (ProfiBusPNU)PNU, SubIndex = SubIndex, DataType = Type, Name = GetTelegramPNUName((ProfiBusPNU)PNU, SubIndex), Length = Length, Offset = OffsetW });
							OffsetW += Length;
						}
						break;
				}
				///Cache it
				CachedTelegramStructure[TelegramIndex] = RetVal;
				return RetVal;
			}
		}

		/// <summary>
		/// Gets the Name of the given PNU
		/// </summary>
		/// <param name="PNU">PNU to look for</param>
		/// <returns></returns>
		public String GetTelegramPNUName(ProfiBusPNU PNU, Int32 SubIndex) {
			PNUDescription Descriptor = PNUList.Values.FirstOrDefault(x => x.PNU == PNU && x.SubIndex == SubIndex);
			if (Descriptor == null) {
				return "";
			}
			return Descriptor.DisplayName;
		}

		/// <summary>
		/// Gets the whole PNU Description
		/// </summary>
		/// <param name="PNU"></param>
		/// <returns></returns>
		public PNUDescription GetTelegramPNUDescription(ProfiBusPNU PNU, Int32 SubIndex) {
			// Throws InvalidOperationException when no descriptor matches the PNU and sub-index
			// pair.
			return PNUList.Values.First(x => x.PNU == PNU && x.SubIndex == SubIndex);
		}

		/// <summary>
		/// Gets all available PNUs
		/// </summary>
		/// <returns></returns>
		public List<PNUDescription> GetPossiblePNUs() {
			return PNUList.Values.ToList();
		}

		#endregion

		#region Set Components

		/// <summary>
		/// This Method sets the entire component setup at once
		/// </summary>
		/// <param name="GearboxProductNumber">The ProductNumber of the requested gearbox</param>
		/// <param name="LinearUnitProductNumber">The ProductNumber of the requested linear motion unit</param>
		/// <param name="MotorProductNumber">The ProductNumber of the requested motor</param>
		/// <param name="TempSensorProductNumber">The ProductNumber of the requested temp sensor</param>
		/// <param name="LimitSwitchProductNumber">The ProductNumber of the requested limit switch</param>
		/// <param name="OverWriteBusSettings">[Optional, Default: false] Set this to true if the Bus system factors (CAN, Profinet) should also be updated.</param>
		/// <param name="SuppressReset">[Optional, Default: false] Set this to true if InventRalvitia shouldn't reset the Controller after the action took place.</param>
		/// <param name="ConvertPositions">[Optional, Default: true] Set this to true if InventRalvitia should update the positions with the current system settings. [Read remarks on Gearbox changes]</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />                                          : If Writing was successful.<para />
		///             <see cref="Logger.LogErrorCodes.MaxRetriesExceeded" />                          : If the Internal Reading Mechanism is in conflict with another process.<para />
		///             <see cref="Logger.LogErrorCodes.TotalFeedConstantInvalidatedPositions" />       : Product number changed AND ConvertPositions is false<para />
		///             <see cref="Logger.LogErrorCodes.TotalFeedConstantInvalidatedPositionsNoBackup" />: Product number changed AND ConvertPositions is false AND No Position backup Exists</returns>
		///             <see cref="Logger.LogErrorCodes.NoWrite_SavingToROMFailed" />                   : If the setting was successful, but couldn't be saved afterwards</returns>
		public async Task<LogErrorCodes> SetBasicComponentSetupAsync(Int32 GearboxProductNumber, Int32 LinearUnitProductNumber, Int32 MotorProductNumber, Int32 TempSensorProductNumber, Int32 LimitSwitchProductNumber, Boolean OverWriteBusSettings = false, Boolean SuppressReset = false, Boolean ConvertPositions = true) {
			return await TaskConverter.ToTaskAsync(() => SetBasicComponentSetup(GearboxProductNumber, LinearUnitProductNumber, MotorProductNumber, TempSensorProductNumber, LimitSwitchProductNumber, OverWriteBusSettings, SuppressReset, ConvertPositions)).ConfigureAwait(false);
		}

		/// <summary>
		/// This Method sets the entire component setup at once
		/// </summary>
		/// <param name="GearboxProductNumber">The ProductNumber of the requested gearbox</param>
		/// <param name="LinearUnitProductNumber">The ProductNumber of the requested linear motion unit</param>
		/// <param name="MotorProductNumber">The ProductNumber of the requested motor</param>
		/// <param name="TempSensorProductNumber">The ProductNumber of the requested temp sensor</param>
		/// <param name="LimitSwitchProductNumber">The ProductNumber of the requested limit switch</param>
		/// <param name="OverWriteBusSettings">[Optional, Default: false] Set this to true if the Bus system factors (CAN, Profinet) should also be updated.</param>
		/// <param name="SuppressReset">[Optional, Default: false] Set this to true if InventRalvitia shouldn't reset the Controller after the action took place.</param>
		/// <param name="ConvertPositions">[Optional, Default: true] Set this to true if InventRalvitia should update the positions with the current system settings. [Read remarks on Gearbox changes]</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />                                          : If Writing was successful.<para />
		///             <see cref="Logger.LogErrorCodes.MaxRetriesExceeded" />                          : If the Internal Reading Mechanism is in conflict with another process.<para />
		///             <see cref="Logger.LogErrorCodes.TotalFeedConstantInvalidatedPositions" />       : Product number changed AND ConvertPositions is false<para />
		///             <see cref="Logger.LogErrorCodes.TotalFeedConstantInvalidatedPositionsNoBackup" />: Product number changed AND ConvertPositions is false AND No Position backup Exists</returns>
		///             <see cref="Logger.LogErrorCodes.NoWrite_SavingToROMFailed" />                   : If the setting was successful, but couldn't be saved afterwards</returns>
		public LogErrorCodes SetBasicComponentSetup(Int32 GearboxProductNumber, Int32 LinearUnitProductNumber, Int32 MotorProductNumber, Int32 TempSensorProductNumber, Int32 LimitSwitchProductNumber, Boolean OverWriteBusSettings = false, Boolean SuppressReset = false, Boolean ConvertPositions = true) {
			try {
				LogErrorCodes RetVal = LogErrorCodes.OK;
				// A change of gearbox or linear unit alters the total feed constant, so positions
				// are backed up before anything is written; the backup is restored at the end only
				// when ConvertPositions is true.
				if (GearboxProductNumber != CurrentGearbox.ProductNumber || LinearUnitProductNumber != CurrentLMU.ProductNumber) {
					BackupPositionsBeforeTotalFeedConstantChanges();
					if (!ConvertPositions) {
						RetVal = LogErrorCodes.TotalFeedConstantInvalidatedPositions;
					}
				}
				// The sub-setters are called with OverWriteBusSettings and ConvertPositions both
				// false, so bus factors and position conversion are handled once below rather than
				// in each step. Their return codes are discarded.
				SetNewGearbox(GearboxProductNumber, false, false);
				SetNewLinearMotionUnit(LinearUnitProductNumber, false, false);
				// The motor step is called with SuppressReset true, so it does not save and reset
				// mid-sequence; ApplySafetyModule near the end performs the save and reset.
				SetNewMotor(MotorProductNumber, true);
				// No temperature sensor is set from TempSensorProductNumber here; the sensor comes
				// from the motor's own SensorName inside SetNewMotor.
				SetNewLimitSwitch(LimitSwitchProductNumber);
				WriteProfinetDevicename(ComObjectType.PROFINETNAMEPOINTER, ComObjectType.PROFINETNAMEDATA, "unit-device");
				SetDefaultBrakeValues();
				SetDefaultSchleppfehlerValues();
				SetDefaultErrorManagementValues();
				SetDefaultTippSpeed();

				if (OverWriteBusSettings) {
					SetDefaultCANFactorGroup();
					SetDefaultProfiBusFactorGroup();
				}

				// The bus-disable flag and the forced modes are set before ApplySafetyModule so
				// they are in place when that step saves and resets the controller.
				DisableBusSystemsAfterReset = true;
				ForceAngleEncoderLoadAndSaveMasks();
				ForceNoPositioningWithoutReference();
				ForceTranslationalMode();
				ApplySafetyModule(SuppressReset);
				ClearWarningsAndErrors();

				// Positions are written back last, after the reset, so they are converted with the
				// final gearbox and linear unit settings.
				if (ConvertPositions) {
					WritePositionBackupIntoController();
				}
				return RetVal;
			}
			catch {
				return LogErrorCodes.NoWrite_UnknownError;
			}
		}

		/// <summary>
		/// Sets the Linear-Motion-Unit and adjusts the Velocity-Limit, Current-Limit and feed constant accordingly
		/// </summary>
		/// <param name="LinearUnitProductNumber">The ProductNumber of the requested linear motion unit</param>
		/// <param name="OverWriteBusSettings">[Optional, Default: false] Set this to true if the Bus system factors (CAN, Profinet) should also be updated.</param>
		/// <param name="ConvertPositions">[Optional, Default: true] Set this to true if InventRalvitia should update the positions with the current system settings. [Read remarks on Gearbox changes]</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />                                           : If Writing was successful<para />
		///             <see cref="Logger.LogErrorCodes.MaxRetriesExceeded" />                           : If the Internal Reading Mechanism is in conflict with another process.<para />
		///             <see cref="Logger.LogErrorCodes.TotalFeedConstantInvalidatedPositions" />        : Product number changed AND ConvertPositions is false <para />
		///             <see cref="Logger.LogErrorCodes.TotalFeedConstantInvalidatedPositionsNoBackup" /> : Product number changed AND ConvertPositions is false AND No Position backup Exists</returns>
		public async Task<LogErrorCodes> SetNewLinearMotionUnitAsync(Int32 LinearUnitProductNumber, Boolean OverWriteBusSettings = false, Boolean ConvertPositions = true) {
			return await TaskConverter.ToTaskAsync(() => SetNewLinearMotionUnit(LinearUnitProductNumber, OverWriteBusSettings, ConvertPositions)).ConfigureAwait(false);
		}

		/// <summary>
		/// Sets the Linear-Motion-Unit and adjusts the Velocity-Limit, Current-Limit and feed constant accordingly
		/// </summary>
		/// <param name="LinearUnitProductNumber">The ProductNumber of the requested linear motion unit</param>
		/// <param name="OverWriteBusSettings">[Optional, Default: false] Set this to true if the Bus system factors (CAN, Profinet) should also be updated.</param>
		/// <param name="ConvertPositions">[Optional, Default: true] Set this to true if InventRalvitia should update the positions with the current system settings. [Read remarks on Gearbox changes]</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />                                           : If Writing was successful<para />
		///             <see cref="Logger.LogErrorCodes.MaxRetriesExceeded" />                           : If the Internal Reading Mechanism is in conflict with another process.<para />
		///             <see cref="Logger.LogErrorCodes.TotalFeedConstantInvalidatedPositions" />        : Product number changed AND ConvertPositions is false <para />
		///             <see cref="Logger.LogErrorCodes.TotalFeedConstantInvalidatedPositionsNoBackup" /> : Product number changed AND ConvertPositions is false AND No Position backup Exists</returns>
		public LogErrorCodes SetNewLinearMotionUnit(Int32 LinearUnitProductNumber, Boolean OverWriteBusSettings = false, Boolean ConvertPositions = true) {
			try {
				LogErrorCodes RetVal = LogErrorCodes.OK;
				// The product number is compared with the current unit before any write, so the
				// backup holds positions under the old feed constant.
				if (LinearUnitProductNumber != CurrentLMU.ProductNumber) {
					BackupPositionsBeforeTotalFeedConstantChanges();
					if (!ConvertPositions) {
						RetVal = LogErrorCodes.TotalFeedConstantInvalidatedPositions;
					}
				}
				LinearUnitData LMU = GetLinearUnitData(LinearUnitProductNumber);
				if (LMU != null) {
					WriteLinearMotionUnit(LMU);
					WriteDrehzahlGrenze(true);
					WriteMotorMaxCurrent();
					UpdateCurrentLMUObject();
					if (OverWriteBusSettings) {
						SetDefaultCANFactorGroup();
						SetDefaultProfiBusFactorGroup();
					}
				}
				else {
					LMUChanged?.Invoke(this, null);
				}

				if (ConvertPositions) {
					WritePositionBackupIntoController();
				}
				SetDefaultBrakeValues();
				return RetVal;
			}
			catch {
				return LogErrorCodes.NoWrite_UnknownError;
			}
		}

		/// <summary>
		/// Sets the Motor and Temperature-Sensor and adjusts the Motor Max Voltage and Limits accordingly
		/// </summary>
		/// <param name="MotorProductNumber">The ProductNumber of the requested motor</param>
		/// <param name="SuppressReset">[Optional, Default: false] Set this to true if InventRalvitia shouldn't reset the Controller after the action took place.</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />  : If Writing was successful</returns> 
		public async Task<LogErrorCodes> SetNewMotorAsync(Int32 MotorProductNumber, Boolean SuppressReset = false) {
			return await TaskConverter.ToTaskAsync(() => SetNewMotor(MotorProductNumber, SuppressReset)).ConfigureAwait(false);
		}

		/// <summary>
		/// Sets the Motor and Temperature-Sensor and adjusts the Motor Max Voltage and Limits accordingly
		/// </summary>
		/// <param name="MotorProductNumber">The ProductNumber of the requested motor</param>
		/// <param name="SuppressReset">[Optional, Default: false] Set this to true if InventRalvitia shouldn't reset the Controller after the action took place.</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />  : If Writing was successful</returns>
		public LogErrorCodes SetNewMotor(Int32 MotorProductNumber, Boolean SuppressReset = false) {
			try {
				MotorData Motor = GetMotorData(MotorProductNumber);
				if (Motor != null) {
					// The temperature sensor is derived from the motor data. An unknown sensor
					// name raises TempSensorChanged with null but the motor is still written.
					TempSensorData Sensor = GetTempSensorData(Motor.SensorName);
					if (Sensor != null) {
						WriteTempSensor(Sensor);
						UpdateCurrentTempSensorObject();
					}
					else {
						TempSensorChanged?.Invoke(this, null);
					}
					// WriteMotorData reports whether the controller needs a restart. The motor
					// limits are written next so they match the new motor.
					Boolean NeedsReset = WriteMotorData(Motor);
					WriteDrehzahlGrenze(true);
					WriteMotorMaxCurrent();
					UpdateCurrentMotorObject();
					// The save has to come before the reset, or the changes made above would not
					// survive the restart. SuppressReset lets a caller batch several changes under
					// one reset.
					if (NeedsReset && !SuppressReset) {
						//Save Changes to ROM
						SendDeviceCommandToController(RalvitiaCmd.SaveData);
						SendDeviceCommandToController(RalvitiaCmd.DeviceReset);
					}
				}
				else {
					MotorChanged?.Invoke(this, null);
				}

				// Returns OK whether or not the motor number was known; an unknown number only
				// raises MotorChanged with null.
				return LogErrorCodes.OK;
			}
			catch {
				return LogErrorCodes.NoWrite_UnknownError;
			}
		}

		/// <summary>
		/// Sets the Gearbox and adjusts the Velocity-Limit, Current-Limit and feed constant accordingly
		/// </summary>
		/// <param name="GearboxProductNumber">The ProductNumber of the requested gearbox</param>
		/// <param name="OverWriteBusSettings">[Optional, Default: false] Set this to true if the Bus system factors (CAN, Profinet) should also be updated.</param>
		/// <param name="ConvertPositions">[Optional, Default: true] Set this to true if InventRalvitia should update the positions with the current system settings. [Read remarks on Gearbox changes]</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />                                           : If Writing was successful<para />
		///             <see cref="Logger.LogErrorCodes.MaxRetriesExceeded" />                           :If the Internal Reading Mechanism is in conflict with another process.<para />
		///             <see cref="Logger.LogErrorCodes.TotalFeedConstantInvalidatedPositions" />        : Product number changed AND ConvertPositions is false <para />
		///             <see cref="Logger.LogErrorCodes.TotalFeedConstantInvalidatedPositionsNoBackup" /> : Product number changed AND ConvertPositions is false AND No Position backup Exists</returns>
		public async Task<LogErrorCodes> SetNewGearboxAsync(Int32 GearboxProductNumber, Boolean OverWriteBusSettings = false, Boolean ConvertPositions = true) {
			return await TaskConverter.ToTaskAsync(() => SetNewGearbox(GearboxProductNumber, OverWriteBusSettings, ConvertPositions)).ConfigureAwait(false);
		}

		/// <summary>
		/// Sets the Gearbox and adjusts the Velocity-Limit, Current-Limit and feed constant accordingly
		/// </summary>
		/// <param name="GearboxProductNumber">The ProductNumber of the requested gearbox</param>
		/// <param name="OverWriteBusSettings">[Optional, Default: false] Set this to true if the Bus system factors (CAN, Profinet) should also be updated.</param>
		/// <param name="ConvertPositions">[Optional, Default: true] Set this to true if InventRalvitia should update the positions with the current system settings. [Read remarks on Gearbox changes]</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />                                           : If Writing was successful<para />
		///             <see cref="Logger.LogErrorCodes.MaxRetriesExceeded" />                           :If the Internal Reading Mechanism is in conflict with another process.<para />
		///             <see cref="Logger.LogErrorCodes.TotalFeedConstantInvalidatedPositions" />        : Product number changed AND ConvertPositions is false<para />
		///             <see cref="Logger.LogErrorCodes.TotalFeedConstantInvalidatedPositionsNoBackup" /> : Product number changed AND ConvertPositions is false AND no Position backup exists</returns>
		public LogErrorCodes SetNewGearbox(Int32 GearboxProductNumber, Boolean OverWriteBusSettings = false, Boolean ConvertPositions = true) {
			try {
				LogErrorCodes RetVal = LogErrorCodes.OK;
				// A gearbox change alters the total feed constant, so positions are backed up
				// first, as in SetNewLinearMotionUnit.
				if (GearboxProductNumber != CurrentGearbox.ProductNumber) {
					BackupPositionsBeforeTotalFeedConstantChanges();
					if (!ConvertPositions) {
						RetVal = LogErrorCodes.TotalFeedConstantInvalidatedPositions;
					}
				}
				GearboxUnitData Gearbox = GetGearboxUnitData(GearboxProductNumber);
				if (Gearbox != null) {
					WriteGearboxUnit(Gearbox);
					WriteDrehzahlGrenze(true);
					WriteMotorMaxCurrent();
					UpdateCurrentGearboxObject();
					if (OverWriteBusSettings) {
						SetDefaultCANFactorGroup();
						SetDefaultProfiBusFactorGroup();
					}
				}
				else {
					GearboxChanged?.Invoke(this, null);
				}
				// Brake defaults are applied even when the gearbox number was unknown and nothing
				// else was written.
				SetDefaultBrakeValues();
				if (ConvertPositions) {
					WritePositionBackupIntoController();
				}
				return RetVal;
			}
			catch {
				return LogErrorCodes.NoWrite_UnknownError;
			}
		}

		/// <summary>
		/// Sets the Limit Switches
		/// </summary>
		/// <param name="LimitSwitchProductNumber">The ProductNumber of the requested limit switch</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />  : If Writing was successful</returns>
		public async Task<LogErrorCodes> SetNewLimitSwitchAsync(Int32 LimitSwitchProductNumber) {
			return await TaskConverter.ToTaskAsync(() => SetNewLimitSwitch(LimitSwitchProductNumber)).ConfigureAwait(false);
		}

		/// <summary>
		/// Sets the Limit Switches
		/// </summary>
		/// <param name="LimitSwitchProductNumber">The ProductNumber of the requested limit switch</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />  : If Writing was successful</returns>
		public LogErrorCodes SetNewLimitSwitch(Int32 LimitSwitchProductNumber) {
			try {
				LimitSwitchData LimitSwitch = GetLimitSwitchData(LimitSwitchProductNumber);
				// An unknown number raises LimitSwitchChanged with null and still returns OK.
				if (LimitSwitch != null) {
					WriteLimitSwitch(LimitSwitch);
					UpdateCurrentLimitSwitchObject();
				}
				else {
					LimitSwitchChanged?.Invoke(this, null);
				}
				return LogErrorCodes.OK;
			}
			catch {
				return LogErrorCodes.NoWrite_UnknownError;
			}
		}

		/// <summary>
		/// Enables and Applies the Safety Module
		/// </summary>
		/// <param name="SuppressReset">[Optional, Default: false] Set this to true if InventRalvitia shouldn't reset the Controller after the action took place.</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />  : If Writing was successful</returns>
		public async Task<LogErrorCodes> ApplySafetyModuleAsync(Boolean SuppressReset = false) {
			return await TaskConverter.ToTaskAsync(() => ApplySafetyModule(SuppressReset)).ConfigureAwait(false);
		}

		/// <summary>
		/// Enables and Applies the Safety Module
		/// </summary>
		/// <param name="SuppressReset">[Optional, Default: false] Set this to true if InventRalvitia shouldn't reset the Controller after the action took place.</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />  : If Writing was successful</returns>
		public LogErrorCodes ApplySafetyModule(Boolean SuppressReset = false) {
			try {
				// Sets FSMCONTROL to 1. This takes effect in the controller only after the save
				// and reset below, so with SuppressReset the caller has to trigger them later.
				WriteComObject(ComObjectType.FSMCONTROL, 1);
				if (!SuppressReset) {
					// The save comes before the reset so the safety setting is kept in ROM after
					// the restart.
					SendDeviceCommandToController(RalvitiaCmd.SaveData);
					SendDeviceCommandToController(RalvitiaCmd.DeviceReset);
				}
				return LogErrorCodes.OK;
			}
			catch {
				return LogErrorCodes.NoWrite_UnknownError;
			}
		}

		/// <summary>
		/// Prepares the Motor parameters to the X2B interface
		/// MAKE SURE THERE IS NO LOAD ON THE MOTOR WHEN CALLING
		/// MAKE SURE THERE ARE NO ERRORS PENDING
		/// </summary>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />                      : If preparing was successful<para /> 
		///             <see cref="Logger.LogErrorCodes.CriticalMaxRetriesExceeded" />      : If Reading Process Failed<para />
		///             <see cref="Logger.LogErrorCodes.SerialConnectionFailed" />          : If Connecting failed<para />
		///             <see cref="Logger.LogErrorCodes.EthernetConnectionFailed" />        : If Connecting failed<para />
		///             <see cref="Logger.LogErrorCodes.InternalClosedException" />         : If the Connection was closed internally<para />
		///             <see cref="Logger.LogErrorCodes.MaxRetriesExceeded" />              : If the Internal Reading Mechanism is in conflict<para />
		///             <see cref="Logger.LogErrorCodes.ConnectionLost" />                  : If the Connection closed unexpectedly<para />
		///             <see cref="Logger.LogErrorCodes.NoWrite_Pointer" />                 : If an invalid address or a protected address is submitted<para />
		///             <see cref="Logger.LogErrorCodes.NoWrite_SavingToROMFailed" />       : If the setting was successful, but couldn't be saved afterwards
		///             <see cref="Logger.LogErrorCodes.NoWrite_NoComObject" />             : If the given COM-Object is not available via RALVITIA2
		///             <see cref="Logger.LogErrorCodes.NoRead_Timeout" />                  : If the timeout expired without receiving any data
		///             <see cref="Logger.LogErrorCodes.NoRead_NoReply" />                  : If it took too long for the response to arrive
		///             <see cref="Logger.LogErrorCodes.NoRead_NoComObject" />              : If the given COM-Object is not available
		///</returns>
		public async Task<LogErrorCodes> PrepareMotorParameterToAngleEncoderAsync() {
			return await TaskConverter.ToTaskAsync(() => PrepareMotorParameterToAngleEncoder()).ConfigureAwait(false);
		}

		/// <summary>
		/// Prepares the Motor parameters to the X2B interface
		/// MAKE SURE THERE IS NO LOAD ON THE MOTOR WHEN CALLING
		/// MAKE SURE THERE ARE NO ERRORS PENDING
		/// </summary>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />                      : If preparing was successful<para />
		///             <see cref="Logger.LogErrorCodes.CriticalMaxRetriesExceeded" />      : If Reading Process Failed<para />
		///             <see cref="Logger.LogErrorCodes.SerialConnectionFailed" />          : If Connecting failed<para />
		///             <see cref="Logger.LogErrorCodes.EthernetConnectionFailed" />        : If Connecting failed<para />
		///             <see cref="Logger.LogErrorCodes.InternalClosedException" />         : If the Connection was closed internally<para />
		///             <see cref="Logger.LogErrorCodes.MaxRetriesExceeded" />              : If the Internal Reading Mechanism is in conflict<para />
		///             <see cref="Logger.LogErrorCodes.ConnectionLost" />                  : If the Connection closed unexpectedly<para />
		///             <see cref="Logger.LogErrorCodes.NoWrite_Pointer" />                 : If an invalid address or a protected address is submitted<para />
		///             <see cref="Logger.LogErrorCodes.NoWrite_SavingToROMFailed" />       : If the setting was successful, but couldn't be saved afterwards
		///             <see cref="Logger.LogErrorCodes.NoWrite_NoComObject" />             : If the given COM-Object is not available via RALVITIA2
		///             <see cref="Logger.LogErrorCodes.NoRead_Timeout" />                  : If the timeout expired without receiving any data
		///             <see cref="Logger.LogErrorCodes.NoRead_NoReply" />                  : If it took too long for the response to arrive
		///             <see cref="Logger.LogErrorCodes.NoRead_NoComObject" />              : If the given COM-Object is not available
		///</returns>
		public LogErrorCodes PrepareMotorParameterToAngleEncoder() {
			LogErrorCodes RetVal = LogErrorCodes.OK;
			// All objects touched below are polled every 250 ms without history, so their values
			// stay visible while the interface is set up.
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.RESOLVER_ENCODERSTATUS, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.MOTOR_INFO_1, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.MOTOR_INFO_2, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.MOTOR_INFO_3, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.OFFSETMOTORPOSH, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.MOTORMAXCURRENT, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.MOTORNOMINALCURRENT, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.CURRENTGAIN, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.CURRENTTIME, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.RESOLVER_NUMERATOR_X2B, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.RESOLVER_DENOMINATOR_X2B, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.MOTOR_PHASEORDER, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.POLEPAIRS, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.RESOLVEROFFSET, IntervalInMS = 250, SendHistory = false });
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.CONFIGWORD225, IntervalInMS = 250, SendHistory = false });
			LogEvent("Activating X2B interface", 0, true, Logger.LogType.Success);

			// The total feed constant is forced to 1.0 so positions are read in raw encoder units
			// for this setup instead of being converted through a gearbox and linear unit.
			TotalFeedConstant = 1.0;

			// The resolver enable, setup, source selection and resolution values are written
			// together; ExecuteAndMergeError keeps going after a failure and merges the codes, so
			// one failed write does not stop the rest.
			ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.RESOLVER_ENABLING, 6));
			ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.RESOLVER_SETUP, 16777361));
			ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.RESOLVER_SELECTION_ACTUALPOSITION, 2));
			ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.RESOLVER_SELECTION_KOMMUTIER, 2));
			ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.RESOLVER_RESOLUTION, 16));
			// Numerator and denominator of 1 give a 1:1 encoder ratio.
			ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.RESOLVER_NUMERATOR_X2B, 1));
			ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.RESOLVER_DENOMINATOR_X2B, 1));
			// The limit switch and linear unit product numbers are zeroed so no component setup is
			// applied on top of this motor-only configuration.
			ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.PRODNOLIMITSWITCH, 0));
			ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.PRODNOLINEARUNIT, 0));
			ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.SECURITYDISTANCE, 0));
			UInt32 OldValue = GetComObjectValue<UInt32>(ComObjectType.CONFIGWORD225);
			// Clears only bit 8 (0x100) of config word 225 and keeps every other bit. Example:
			// 0x0000_0137 becomes 0x0000_0037.
			UInt32 NewValue = OldValue & (~(UInt32)0x100);
			ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.CONFIGWORD225, NewValue));

			LogEvent("Saving setup to controller and resetting", 0, true, Logger.LogType.Success);
			// Saves and resets here so the resolver settings are active before the parameter masks
			// are checked.
			ExecuteAndMergeError(ref RetVal, ApplySafetyModule());

			// The load mask is written only when it differs from all ones, which avoids a write
			// when it already has the required value.
			if (GetComObjectValue<UInt32>(ComObjectType.MOTOR_PARAMETER_LOAD_MASK) != 0xFFFFFFFF) {
				LogEvent("Setting parameter load mask", 0, true, Logger.LogType.Success);
				ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.MOTOR_PARAMETER_LOAD_MASK, 0xFFFFFFFF));
			}

			// The save mask is compared with 0x0F and set to 15, the same value. This write's
			// result is not merged into RetVal.
			if (GetComObjectValue<UInt32>(ComObjectType.MOTOR_PARAMETER_SAVE_MASK) != 0x000000000F) {
				LogEvent("Setting parameter save mask", 0, true, Logger.LogType.Success);
				WriteComObject(ComObjectType.MOTOR_PARAMETER_SAVE_MASK, 15);
			}

			// Enabling is limited to the PC before the wide software limits are set, so no other
			// source can enable the drive while the axis is unconstrained.
			ExecuteAndMergeError(ref RetVal, SetClearanceSelector(ReglerFreigabeSelector.OnlyPC));
			// Software end switches are widened to ±100000 so the limits of a previous linear unit
			// cannot block motion in raw units.
			ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.SWENDSWITCHMAXIMUMH, 100000.0));
			ExecuteAndMergeError(ref RetVal, WriteComObject(ComObjectType.SWENDSWITCHMINIMUMH, -100000.0));

			LogEvent("READY", 0, true, Logger.LogType.Success);
			// Warnings and errors are cleared last, so faults raised by the reset and the writes
			// above are removed before the method returns.
			ExecuteAndMergeError(ref RetVal, ClearWarningsAndErrors());

			return RetVal;
		}

		/// <summary>
		/// Writes the motor parameters for the given motor number into the angle encoder via the X2B interface.
		/// Needs to be executed every time the motor is changed, otherwise the angle encoder parameters doesn't match.
		/// </summary>
		/// <param name="ProductNumber">Motor Number to look for</param>
		/// <returns>   <see cref="Logger.LogErrorCodes.OK" />                          : If preparing was successful<para />
		///             <see cref="Logger.LogErrorCodes.InvalidParameter"/>             : If the submitted Product Number doesn't match any configurations or the motor configuration is missing the X2B configurations<para />
		///             <see cref="Logger.LogErrorCodes.CriticalMaxRetriesExceeded" />  : If Reading Process Failed<para />
		///             <see cref="Logger.LogErrorCodes.SerialConnectionFailed" />      : If Connecting failed<para />
		///             <see cref="Logger.LogErrorCodes.EthernetConnectionFailed" />    : If Connecting failed<para />
		///             <see cref="Logger.LogErrorCodes.InternalClosedException" />     : If the Connection was closed internally<para />
		///             <see cref="Logger.LogErrorCodes.MaxRetriesExceeded" />          : If the Internal Reading Mechanism is in conflict<para />
		///             <see cref="Logger.LogErrorCodes.ConnectionLost" />              : If the Connection closed unexpectedly<para />
		///             <see cref="Logger.LogErrorCodes.NoWrite_Pointer" />             : If an invalid address or a protected address is submitted<para />
		///             <see cref="Logger.LogErrorCodes.NoWrite_SavingToROMFailed" />   : If the setting was successful, but couldn't be saved afterwards
		///             <see cref="Logger.LogErrorCodes.NoWrite_NoComObject" />         : If the given COM-Object is not available via RALVITIA2
		///             <see cref="Logger.LogErrorCodes.NoRead_Timeout" />              : If the timeout expired without receiving any data
		///             <see cref="Logger.LogErrorCodes.NoRead_NoReply" />              : If it took too long for the response to arrive
		///             <see cref="Logger.LogErrorCodes.NoRead_NoComObject" />          : If the given COM-Object is not available
		///</returns>
		public async Task<LogErrorCodes> WriteMotorParametersToAngleEncoderAsync(Int32 ProductNumber) {
			return await TaskConverter.ToTaskAsync(() => WriteMotorParametersToAngleEncoder(ProductNumber)).ConfigureAwait(false);
		}
		#endregion
	}
}

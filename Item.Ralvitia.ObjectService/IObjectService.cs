using Item.Ralvitia.ObjectService.ScriptEngine;
using Item.Logger;
using item.Translation;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// defines what is exposed to the UserInterface.
    /// Anything to use from a UI should be added here.
    /// </summary>
    public interface IObjectService
    {
        //General

        string Name { get; set; }

        /// <summary>
        /// The serial number, not in the index table but in its own object with subindex 1
        /// </summary>
        uint SerialNumber { get; }

        /// <summary>
        /// The ControllerType, ControllerHardware and ControllerSoftwareVersion members are exposed
        /// as read-only strings.
        /// </summary>
        String ControllerType { get; }

        String ControllerHardware { get; }

        String ControllerSoftwareVersion { get; }

        BetriebsArt BetriebsArt { get; }

        ConnectionURL ConnectInfo { get; }

        /// <summary>
        /// Retrieve the status of the services connection quality to the controller. 
        /// This is the information of the last received telegram and not a proactive health check.
        /// </summary>
        ComStatus ComStatus { get; }

        /// <summary>
        /// Retrieve the "overall" connected state of the service, meaning if it has established a connection and is able to exchange messages.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// MovementMode and MovementStatus are read-only here. Movements are requested through
        /// SendMovementCommandToController, and MovementStatusChanged signals changes of the
        /// status.
        /// </summary>
        MovementMode MovementMode { get; }
        MovementStatus MovementStatus { get; }
        /// <summary>
        /// This member is a List of strings, which the caller can mutate.
        /// </summary>
        List<String> CurrentErrorCodes { get; }
        bool HasError { get; }
        List<LanguageModel> Languages { get; }
        IdentMOKStatus IdentMOKStatus { get; }
        IdentMOKError IdentMOKError { get; }
        StatusWord RALVITIAStatus { get; }
        //---------------------------------
        //Events
        //---------------------------------

        event Action<ObjectService> Connected;

        /// <summary>
        /// Every event passes the concrete ObjectService as the sender, not IObjectService, so
        /// handlers depend on the class type.
        /// </summary>
        event Action<ObjectService> Disconnected;

        event Action<ObjectService> ConnectStatusChanged;

        event Action<ObjectService, List<SubscriptionDataPoint>> DataHistoryChanged;

        event Action<ObjectService, List<string>> ErrorsReported;

        /// <summary>
        /// This event carries the array object, a uint element index and the element type. It
        /// parallels the (ObjectIndex, index, ObjectType) overloads of GetComObjectValue.
        /// </summary>
        event Action<ObjectService, ComObjectValue, uint, ComObjectType> ArrayRegisterChanged;

        event Action<ObjectService, ComObjectValue> RegisterChanged;

        event Action<ObjectService, ComObjectValue> RegisterUnitChanged;

        event Action<ObjectService> MovementStatusChanged;

        event Action<ObjectService, TelegramPackage> TelegramDataSend;

        event Action<ObjectService, TelegramStructure> TelegramStructureChanged;

        event Action<ObjectService, RALVITIAStatusEventArgs> StatusChanged;

        event Action<ObjectService, GearboxUnitData> GearboxChanged;

        event Action<ObjectService, LinearUnitData> LMUChanged;

        event Action<ObjectService, MotorData> MotorChanged;

        event Action<ObjectService, TempSensorData> TempSensorChanged;

        event Action<ObjectService, LimitSwitchData> LimitSwitchChanged;

        event Action<ObjectService, ControllerData> ControllerChanged;

        event Action<ObjectService, LogMessageEventArgs> LogMessage;

        event Action<ObjectService, ScriptSignal> ScriptSignal;

        event Action<ObjectService, LogMessageEventArgs> LogScriptOutput;

        /// <summary>
        /// This event reports a percentage value as an int. The same value can be polled through
        /// PositionCachePercentage.
        /// </summary>
        event Action<ObjectService, int> PositionCachePercentageChanged;
        
        int PositionCachePercentage { get; }

        /// <summary>
        /// This interval is settable at runtime. It is a double, and its unit is not stated in its
        /// type.
        /// </summary>
        double AlwaysReadInterval { get; set; }

        

        //Connection and general

        /// <summary>
        /// Detect Ilmus and return their device strings
        /// </summary>
        Task<Dictionary<String, ConnectionInfo>> DetectRALVITIAHardwareAsync(List<String> IP, List<int> Port);

        /// <summary>
        /// This is the synchronous counterpart of DetectRALVITIAHardwareAsync. It takes parallel lists
        /// of addresses and ports.
        /// </summary>
        Dictionary<String, ConnectionInfo> DetectRALVITIAHardware(List<String> IP, List<int> Port);

        /// <summary>
        /// Search for a certain serial in the listed addresses.
        /// </summary>
        Task<ConnectionInfo> FindRALVITIAHardwareAsync(List<String> IP, List<int> Port, uint Serial);

        /// <summary>
        /// This is the synchronous counterpart of FindRALVITIAHardwareAsync.
        /// </summary>
        ConnectionInfo FindRALVITIAHardware(List<String> IP, List<int> Port, uint Serial);

        /// <summary>
        /// Checks if a controller with the given serial number is present at the nodeID in the URL this service uses.
        /// Does a quick check first if the serial number is in there, and if not or if this serial number is an additional check (also writes a backup on success if present, after 2 seconds delay so user can see it pop up first), checks if the correct controller type is at this address, which can also save the serial number in the table if it was not there.
        /// </summary>
        /// <returns>true if successful, false if not found, times out or unsupported controller type or error</returns>
        Task<Boolean> ExistsSerialAtURLAsync(String URL, uint Serial);

        /// <summary>
        /// This is the synchronous counterpart of ExistsSerialAtURLAsync, with the same checks and
        /// the same delayed backup write.
        /// </summary>
        bool ExistsSerialAtURL(String URL, uint Serial);

        /// <summary>
        /// The defaults select AUTO detection. The UDP address, port, COM port and USB index serve
        /// only as fallback values for the parameters the chosen method uses. Default parameter
        /// values are compiled into the caller, so changing them here does not alter callers that
        /// are already built.
        /// </summary>
        Task<LogErrorCodes> ConnectAsync(ComDeviceType ConnectMethod = ComDeviceType.AUTO, String UDP_IPAddress = "192.168.0.82", int UDP_Port = 8802, String COMPort = "AUTO", int USBIndex = 0);

        /// <summary>
        /// This has the same defaults as ConnectAsync. Keep both signatures in step.
        /// </summary>
        LogErrorCodes Connect(ComDeviceType ConnectMethod = ComDeviceType.AUTO, String UDP_IPAddress = "192.168.0.82", int UDP_Port = 8802, String COMPort = "AUTO", int USBIndex = 0);

        /// <summary>
        /// This overload takes all connection settings as one URL string, which is the same form
        /// that ExistsSerialAtURL takes.
        /// </summary>
        Task<LogErrorCodes> ConnectAsync(String ConnectURL);

        LogErrorCodes Connect(String ConnectURL);

        /// <summary>
        /// This returns a LogErrorCodes result instead of throwing.
        /// </summary>
        Task<LogErrorCodes> DisconnectAsync();
        LogErrorCodes Disconnect();

        /// <summary>
        /// Dispose is declared directly on the interface, and IObjectService does not derive from
        /// IDisposable. A using statement over an IObjectService therefore does not compile.
        /// </summary>
        void Dispose();

        /// <summary>
        /// These methods are the start and stop pair for the DHCP server.
        /// </summary>
        void StartDHCPServer();

        void StopDHCPServer();

        String GetDeviceDriverInfo();

        //Controller behavior

        Task<LogErrorCodes> ClearWarningsAndErrorsAsync();

        /// <summary>
        /// Each controller operation comes as an async and a sync pair that share one result type.
        /// Keep the two signatures identical, apart from the Task wrapper.
        /// </summary>
        LogErrorCodes ClearWarningsAndErrors();

        Task<LogErrorCodes> DumpErrorsAsync();

        LogErrorCodes DumpErrors();



        /// <summary>
        /// Switch language
        /// </summary>
        /// <param name="LanguageID">Id of the target language</param>
        /// <returns>True if successful</returns>
        bool SetLanguage(String LanguageID);

        //Registers

        /// <summary>
        /// Returns all values of ComObjects currently pulled in and up to date.
        /// </summary>
        List<ComObjectValue> GetComObjectList();

        /// <summary>
        /// This returns the position table as PositionInfo objects. The write side is
        /// WritePositionData.
        /// </summary>
        List<PositionInfo> GetPositionDataList();

        /// <summary>
        /// This sets the unit in which the object's values are reported. Changes are announced
        /// through RegisterUnitChanged.
        /// </summary>
        void SetComObjectUnit(ComObjectType ObjectType,ComUnitType UnitType);

        Task<ComObjectValue> GetComObjectAsync(ComObjectType ObjectType);

        ComObjectValue GetComObject(ComObjectType ObjectType);

        Task<String> GetComObjectTextAsync(ComObjectType ObjectType);

        String GetComObjectText(ComObjectType ObjectType);

        String GetComObjectUnit(ComObjectType ObjectType);

        Task<Object> GetComObjectValueAsync(ComObjectType ObjectType);

        Object GetComObjectValue(ComObjectType ObjectType);

        Task<T> GetComObjectValueAsync<T>(ComObjectType ObjectType);

        /// <summary>
        /// The generic form returns the value converted to T. Pick T to match the object's data
        /// type.
        /// </summary>
        T GetComObjectValue<T>(ComObjectType ObjectType);

        /// <summary>
        /// Array overloads use ObjectIndex to select the array and index to select the element.
        /// ObjectType gives the element's type.
        /// </summary>
        Task<String> GetComObjectTextAsync(ComObjectType ObjectIndex, int index, ComObjectType ObjectType);

        String GetComObjectText(ComObjectType ObjectIndex, int index, ComObjectType ObjectType);

        Task<Object> GetComObjectValueAsync(ComObjectType ObjectIndex, int index, ComObjectType ObjectType);

        Object GetComObjectValue(ComObjectType ObjectIndex, int index, ComObjectType ObjectType);

        Task<T> GetComObjectValueAsync<T>(ComObjectType ObjectIndex, int index, ComObjectType ObjectType);

        T GetComObjectValue<T>(ComObjectType ObjectIndex, int index, ComObjectType ObjectType);

        /// <summary>
        /// This raw access by index and subindex always returns an int, whatever the object's size.
        /// </summary>
        Task<int> GetComObjectValueAsync(int index, int subindex);

        int GetComObjectValue(int index, int subindex);

        /// <summary>
        /// Check if the given DIN is enabled in the controller.
        /// </summary>
        /// <param name="din">0...3</param>
        bool IsDinEnabled(int din);

        /// <summary>
        /// The value is passed as Object. Failures come back as the NoWrite_* codes, not as
        /// exceptions.
        /// </summary>
        Task<LogErrorCodes> WriteComObjectAsync(ComObjectType ObjectType, Object Value);

        LogErrorCodes WriteComObject(ComObjectType ObjectType, Object Value);

        Task<LogErrorCodes> WriteComObjectAsync(ComObjectType ObjectIndex, int index, ComObjectType ObjectType, Object Value);

        LogErrorCodes WriteComObject(ComObjectType ObjectIndex, int index, ComObjectType ObjectType, Object Value);

        /// <summary>
        /// The raw write needs an explicit DataSize, because index and subindex alone do not define
        /// the width.
        /// </summary>
        Task<LogErrorCodes> WriteComObjectAsync(int index, int subindex, int DataSize, int Value);

        LogErrorCodes WriteComObject(int index, int subindex, int DataSize, int Value);

        ///<summary>Writes the data of a position in the controller</summary>
        ///<param name="Index">The index of the position to write to in the range of 0 to 49</param>
        ///<param name="PositionData">The data to write in the given format</param>
        ///<param name="sic">sets whether to save it in controller afterwards</param>
        Task<LogErrorCodes> WritePositionDataAsync(int Index, PositionInfo PositionData, bool sic = false);

        /// <summary>
        /// This is the synchronous form. The position index is limited to 0 to 49, and sic defaults
        /// to false, so nothing is saved to the controller unless asked for.
        /// </summary>
        LogErrorCodes WritePositionData(int Index, PositionInfo PositionData, bool sic = false);

        /// <summary>
        /// ReadPosition returns the entry whatever its state. ReadPositionIfValid is the variant
        /// that takes the valid flag into account.
        /// </summary>
        Task<PositionInfo> ReadPositionAsync(int Index);

        PositionInfo ReadPosition(int Index);

        Task<PositionInfo> ReadPositionIfValidAsync(int Index);

        PositionInfo ReadPositionIfValid(int Index);

        /// <summary>Deletes a position in the controller (resets it and sets unvalid flag)</summary>
        /// <param name="Index">The index of the position to delete</param>
        /// <returns>OK if successful or an errorcode if possible</returns>
        Task<LogErrorCodes> DeletePositionAsync(int Index);

        /// <summary>
        /// This is the synchronous form of DeletePositionAsync. It resets the entry and clears its
        /// valid flag, which differs from ResetPosition, which only zeroes the values.
        /// </summary>
        LogErrorCodes DeletePosition(int Index);

        /// <summary>
        /// This applies the delete operation to every position.
        /// </summary>
        Task<LogErrorCodes> DeleteAllPositionsAsync();

        LogErrorCodes DeleteAllPositions();

        /// <summary>Resets a position in the controller (sets most values to zero)</summary>
        /// <param name="Index">The index of the position to reset</param>
        /// <returns>OK if successful or an errorcode if possible</returns>
        Task<LogErrorCodes> ResetPositionAsync(int Index);

        /// <summary>
        /// This is the synchronous form of ResetPositionAsync. It zeroes most values but does not
        /// delete the position.
        /// </summary>
        LogErrorCodes ResetPosition(int Index);

        /// <summary>
        /// This reports the valid flag of a single position index.
        /// </summary>
        Task<Boolean> IsPositionValidAsync(int Index);

        Boolean IsPositionValid(int Index);

        /// <summary>
        /// Set a controller position to specified values. If you do not specify successors, they will be set to zero. Equal entries will be set to zero.
        /// </summary>
        Task<LogErrorCodes> SetPositionAsync(int PositionIndex, PositioningMode Modus, double Ziel, double Speed, double Accel, double Ruck = 5, int Successor1 = -1, int Successor2 = -1, double EndSpeed = 0.0);

        /// <summary>
        /// Ruck defaults to 5 and EndSpeed to 0. A successor of -1 means none. Successors that are
        /// equal to each other are set to zero.
        /// </summary>
        LogErrorCodes SetPosition(int PositionIndex, PositioningMode Modus, double Ziel, double Speed, double Accel, double Ruck = 5, int Successor1 = -1, int Successor2 = -1, double EndSpeed = 0.0);

        /// <summary>Returns a list of positions that use the positon with the given postion index as a successor.</summary>
        /// <param name="PositionIndex">The index of the position in question.</param>
        Task<List<int>> GetReferencingPositionsAsync(int PositionIndex, Boolean IncludeInvalidPositions = false);

        /// <summary>
        /// Invalid positions are skipped unless IncludeInvalidPositions is true.
        /// </summary>
        List<int> GetReferencingPositions(int PositionIndex, Boolean IncludeInvalidPositions = false);

        /// <summary>Returns a tuple containing successor 1 and 2 position indexes for the given position index </summary>
        /// <param name="PositionIndex">The index of the position to search in</param>
        Task<Tuple<uint, uint>> GetPositionSuccessorsAsync(int PositionIndex);

        /// <summary>
        /// This returns uint indexes, while SetPositionSuccessors takes int with -1 for none. A
        /// value read here cannot be passed back unchanged to express none.
        /// </summary>
        Tuple<uint, uint> GetPositionSuccessors(int PositionIndex);

        /// <summary>Alters the successors of a position</summary>
        /// <param name="PositionIndex">Index of position to alter</param>
        /// <param name="Successor1">The new index of Successor1 (set to -1 for "-...")</param>
        /// <param name="Successor2">The new index of Successor2 (set to -1 for "-...")</param>
        Task<LogErrorCodes> SetPositionSuccessorsAsync(int PositionIndex, int Successor1 = -1, int Successor2 = -1);

        /// <summary>
        /// -1 stands for no successor. This is the same convention that SetPosition uses.
        /// </summary>
        LogErrorCodes SetPositionSuccessors(int PositionIndex, int Successor1 = -1, int Successor2 = -1);

        /// <summary>
        /// This sets or clears one bit of the position's control word. The other bits are passed as
        /// separate calls.
        /// </summary>
        Task<LogErrorCodes> SetPositionControlwordBitAsync(int PositionIndex, PositionControlword Bit, Boolean IsSet);

        LogErrorCodes SetPositionControlwordBit(int PositionIndex, PositionControlword Bit, Boolean IsSet);

        /// <summary>
        /// This is the same operation as the method above, applied to the second control word, with
        /// its own enum of bits.
        /// </summary>
        Task<LogErrorCodes> SetPositionControlword2BitAsync(int PositionIndex, PositionControlword2 Bit, Boolean IsSet);

        LogErrorCodes SetPositionControlword2Bit(int PositionIndex, PositionControlword2 Bit, Boolean IsSet);

        /// <summary>
        /// This sets the successor mode, separately from the successor indexes themselves.
        /// </summary>
        Task<LogErrorCodes> SetPositionSuccessorModeAsync(int PositionIndex, SuccessorMode mode);

        LogErrorCodes SetPositionSuccessorMode(int PositionIndex, SuccessorMode mode);

        //Telegrams

        Task<LogErrorCodes> EditTelegramStructureAsync(ProfiBusTelegramType TelegramIndex, ProfiBusDataSlot DataIndex, ProfiBusPNU PNU, int SubIndex);

        /// <summary>
        /// This is the synchronous form. It places one PNU and subindex into one data slot of the
        /// chosen telegram, and TelegramStructureChanged reports the result.
        /// </summary>
        LogErrorCodes EditTelegramStructure(ProfiBusTelegramType TelegramIndex, ProfiBusDataSlot DataIndex, ProfiBusPNU PNU, int SubIndex);

        /// <summary>
        /// Retrieve the current telegram structure from the device.
        /// </summary>
        Task<TelegramStructure> GetTelegramStructureAsync(ProfiBusTelegramType TelegramIndex);

        /// <summary>
        /// This is the synchronous form of GetTelegramStructureAsync. It reads from the device and
        /// not from a cache.
        /// </summary>
        TelegramStructure GetTelegramStructure(ProfiBusTelegramType TelegramIndex);

        /// <summary>
        /// This looks up a name for a PNU and subindex pair, with no round trip to the device
        /// implied.
        /// </summary>
        String GetTelegramPNUName(ProfiBusPNU PNU, int SubIndex);

        /// <summary>
        /// Retrieve a list of all the PNUs with descriptions that are even supported by the ProfiBusPNU enum. Will contain only supported ones.
        /// </summary>
        List<PNUDescription> GetPossiblePNUs();

        /// <summary>
        /// This returns the description of one PNU and subindex pair. GetPossiblePNUs gives the
        /// whole supported list.
        /// </summary>
        PNUDescription GetTelegramPNUDescription(ProfiBusPNU PNU, int SubIndex);

        //Module data

        /// <summary>
        /// Retrieve GearboxUnitData for currently configured gearbox.
        /// </summary>
        GearboxUnitData GetCurrentGearboxData();

        /// <summary>
        /// Retrieve LinearUnitData for currently configured LMU.
        /// </summary>
        LinearUnitData GetCurrentLMUData();

        /// <summary>
        /// These Current getters return the data of the currently configured component. The
        /// matching Changed events report updates.
        /// </summary>
        MotorData GetCurrentMotorData();

        TempSensorData GetCurrentTempSensorData();

        LimitSwitchData GetCurrentLimitSwitchData();

        /// <summary>Returns module information asynchronously of Module1, Module2 in this order, and the FSM if it is inserted in Module1 or Module2.</summary>
        Task<List<ModuleData>> GetCurrentModuleDataAsync();

        /// <summary>Returns module information of Module1, Module2 in this order, and the FSM if it is inserted in Module1 or Module2.</summary>
        List<ModuleData> GetCurrentModuleData();

        /// <summary>
        /// Retrieve ControllerData for definitions contained directly in the controller.
        /// </summary>
        ControllerData GetCurrentControllerData();

        /// <summary>
        /// Retrieve Data structures for submodules by index.
        /// </summary>
        GearboxUnitData GetGearboxUnitData(int UnitNr);

        /// <summary>
        /// These getters take a record number, which is not the product number used by the SetNew
        /// methods.
        /// </summary>
        LinearUnitData GetLinearUnitData(int UnitNr);

        MotorData GetMotorData(int MotorNr);

        TempSensorData GetTempSensorData(int SensorNr);

        LimitSwitchData GetLimitSwitchData(int SwitchNr);

        ModuleData GetModuleData(int ModuleNr);

        ControllerData GetControllerData(int ControllerNr);

        /// <summary>
        /// These lists enumerate the known components of each type.
        /// </summary>
        List<MotorData> GetMotorList();

        List<TempSensorData> GetTempSensorList();

        List<LinearUnitData> GetLinearUnitList();

        List<GearboxUnitData> GetGearboxList();

        List<LimitSwitchData> GetLimitSwitchList();

        List<ModuleData> GetModuleList();

        List<ControllerData> GetControllerList();



        //IMD Handling

        /// <summary>
        /// Loads given Filename to the controller. Returns OK if successful or an errorcode.
        /// </summary>
        /// <param name="Filename">The file to load.</param>
        /// <param name="ProductInfo">Wether to load ONLY the data in the file tied to the ProductInformation group.</param>
        /// <param name="ControllerSettings">Wether to load ONLY the data in the file tied to the controller tab</param>
        /// <param name="Positions">Wether to load ONLY the data in the file tied to the controller positions</param>
        Task<LogErrorCodes> LoadiMSiMDFileAsync(String Filename, Boolean ProductInfo = true, Boolean ControllerSettings = true, Boolean Positions = true);

        /// <summary>
        /// Loads given Filename to the controller. Returns OK if successful or an errorcode.
        /// </summary>
        /// <param name="Filename">The file to load.</param>
        LogErrorCodes LoadiMSiMDFile(String Filename, Boolean ProductInfo = true, Boolean ControllerSettings = true, Boolean Positions = true);

        /// <summary>
        /// Saves the controller to a file of given Filename. Returns OK if successful or an errorcode.
        /// </summary>
        /// <param name="Version">The version of iMD or iMS to save to. Version 1: ICD/ISD, Version 2: ICF/ISF</param>
        Task<LogErrorCodes> SaveiMSiMDFileAsync(String Filename, int Version = 2);

        /// <summary>
        /// Saves the controller to a file of given Filename. Returns OK if successful or an errorcode.
        /// </summary>
        /// <param name="Version">The version of iMD or iMS to save to. Version 1: ICD/ISD, Version 2: ICF/ISF</param>
        LogErrorCodes SaveiMSiMDFile(String Filename, int Version = 2);

        /// <summary>
        /// Performs a Read from SD Card. Returns OK if successfull or an errorcode.
        /// </summary>
        Task<LogErrorCodes> ReadFromSDCardAsync();

        /// <summary>
        /// Performs a Read from SD Card. Returns OK if successfull or an errorcode.
        /// </summary>
        LogErrorCodes ReadFromSDCard();

        /// <summary>
        /// Performs a Write to SD Card. Returns OK if successfull or an errorcode.
        /// </summary>
        Task<LogErrorCodes> SaveToSDCardAsync();

        /// <summary>
        /// Performs a Write to SD Card. Returns OK if successfull or an errorcode.
        /// </summary>
        LogErrorCodes SaveToSDCard();

        ///<summary>Performs a device command like reset. Returns OK if successfull or an errorcode.</summary>
        ///<param name="Command">The device command to send. Available commands are described in the enum.</param>
        Task<LogErrorCodes> SendDeviceCommandToControllerAsync(RalvitiaCmd Command);

        ///<summary>Performs a device command like reset. Returns OK if successfull or an errorcode.</summary>
        ///<param name="Command">The device command to send. Available commands are described in the enum.</param>
        LogErrorCodes SendDeviceCommandToController(RalvitiaCmd Command);

        ///<summary>Performs a move command like "drive backwards". Returns OK if successfull or an errorcode.</summary>
        ///<param name="Movement">The move command to send. Available commands are described in the enum.</param>
        ///<param name="Position">The target position to move to, if applicable.</param>
        ///<param name="Speed">The target speed to apply, if applicable.</param>
        ///<param name="Acceleration">The acceleration to apply, if applicable.</param>
        ///<param name="Mode">The manner the MoveToPosition command shall apply.</param>
        ///<param name="ForceMode">Wether the status of the controller should be awaited until inactive before executing, if applicable.</param>
        Task<LogErrorCodes> SendMovementCommandToControllerAsync(MovementMode Movement, double Position = 0, double Speed = 0, double Acceleration = 0, PositioningMode Mode = PositioningMode.NoChange, Boolean ForceMode = true);

        ///<summary>Performs a move command like "drive backwards". Returns OK if successfull or an errorcode.</summary>
        ///<param name="Movement">The move command to send. Available commands are described in the enum.</param>
        ///<param name="Position">The target position to move to, if applicable.</param>
        ///<param name="Speed">The target speed to apply, if applicable.</param>
        ///<param name="Acceleration">The acceleration to apply, if applicable.</param>
        ///<param name="Mode">The manner the MoveToPosition command shall apply.</param>
        ///<param name="ForceMode">Wether the status of the controller should be awaited until inactive before executing, if applicable.</param>
        LogErrorCodes SendMovementCommandToController(MovementMode Movement, double Position = 0, double Speed = 0, double Acceleration = 0, PositioningMode Mode = PositioningMode.NoChange, Boolean ForceMode = true);

        /// <summary>
        /// Stop has its own pair of methods with no arguments, besides MovementMode.NormalStop in
        /// the general command.
        /// </summary>
        Task<LogErrorCodes> SendMovementStopToControllerAsync();
        LogErrorCodes SendMovementStopToController();

        ///<summary>Sends an AngleEncoder command. Use the enum for a description of available commands. Returns OK if successful.</summary>
        Task<LogErrorCodes> SendEncoderCommandAsync(EncoderCommand cmd);

        ///<summary>Sends an AngleEncoder command. Use the enum for a description of available commands. Returns OK if successful.</summary>
        LogErrorCodes SendEncoderCommand(EncoderCommand cmd);

        /// <summary>
        /// Set a new controller zero point based on the current physical position. All "virtual" ends will become negative in the process, adjust later.
        /// </summary>
        /// <param name="_ReferenceDirection">Automatically match given value to controller.</param>
        /// <param name="ForceMode">Disable fDrive checks and Messagebox warnings before executing command.</param>
        Task<LogErrorCodes> StartReferencingAsync(ReferenceDirection _ReferenceDirection = ReferenceDirection.CURRENTLY_SET, Boolean ForceMode = true);

        /// <summary>
        /// Set a new controller zero point based on the current physical position. All "virtual" ends will become negative in the process, adjust later.
        /// </summary>
        /// <param name="_ReferenceDirection">Automatically match given value to controller.</param>
        /// <param name="ForceMode">Disable fDrive checks and Messagebox warnings before executing command.</param>
        LogErrorCodes StartReferencing(ReferenceDirection _ReferenceDirection = ReferenceDirection.CURRENTLY_SET, Boolean ForceMode = true);

        /// <summary>
        /// Set controller analogue output to a certain voltage. Careful though, this will persist when the controller is shut down.
        /// </summary>
        /// <param name="Which">Which analogue output to modify, if more than one are available</param>
        /// <param name="Voltage">The voltage in Volt to apply.</param>
        Task<LogErrorCodes> SetAnalogOutputAsync(AnalogOut Which, double Voltage);

        /// <summary>
        /// Set controller analogue output to a certain voltage. Careful though, this will persist when the controller is shut down.
        /// </summary>
        /// <param name="Which">Which analogue output to modify, if more than one are available</param>
        /// <param name="Voltage">The voltage in Volt to apply.</param>
        LogErrorCodes SetAnalogOutput(AnalogOut Which, double Voltage);

        /// <summary>
        /// Set controller digital output. Some might be used in certain situations, others are user-programmable. Careful though, this will persist when the controller is shut down.
        /// </summary>
        /// <param name="Which">Which digital output to modify</param>
        /// <param name="Value">Wether to set or clear the output</param>
        Task<LogErrorCodes> SetDigitalOutputAsync(DigitalOut Which, Boolean Value);

        /// <summary>
        /// Set controller digital output. Some might be used in certain situations, others are user-programmable. Careful though, this will persist when the controller is shut down.
        /// </summary>
        /// <param name="Which">Which digital output to modify</param>
        /// <param name="Value">Wether to set or clear the output</param>
        LogErrorCodes SetDigitalOutput(DigitalOut Which, Boolean Value);

        /// <summary>
        /// This waits first for the movement to start and then for it to end, within TimeoutMS.
        /// Endpos is the expected final position.
        /// </summary>
        Task<LogErrorCodes> WaitForMovementStartAndEndAsync(int TimeoutMS, double Endpos);

        LogErrorCodes WaitForMovementStartAndEnd(int TimeoutMS, double Endpos);

        /// <summary>
        /// These waits watch for a state change of the power stage, within TimeoutMS.
        /// </summary>
        Task<LogErrorCodes> WaitForPowerStageToggleOffAsync(int TimeoutMS);

        LogErrorCodes WaitForPowerStageToggleOff(int TimeoutMS);

        Task<LogErrorCodes> WaitForPowerStageToggleOnAsync(int TimeoutMS);

        LogErrorCodes WaitForPowerStageToggleOn(int TimeoutMS);

        /// <summary>
        /// This requires the power stage to switch on and then off again within one timeout. An
        /// output that is already on does not satisfy it.
        /// </summary>
        Task<LogErrorCodes> WaitForPowerStageToggleOnAndThenOffAsync(int TimeoutMS);

        LogErrorCodes WaitForPowerStageToggleOnAndThenOff(int TimeoutMS);

        /// <summary>
        /// This requires referencing to switch on and then off again within TimeoutMS.
        /// </summary>
        Task<LogErrorCodes> WaitForReferencingOnAndThenOffAsync(int TimeoutMS);

        LogErrorCodes WaitForReferencingOnAndThenOff(int TimeoutMS);

        /// <summary>
        /// This waits until the operating mode switches to DesiredOperatingMode, within TimeoutMS.
        /// </summary>
        Task<LogErrorCodes> WaitForOperatingModeToggleAsync(int TimeoutMS, BetriebsArt DesiredOperatingMode);

        LogErrorCodes WaitForOperatingModeToggle(int TimeoutMS, BetriebsArt DesiredOperatingMode);

        /// <summary>
        /// Change the complete drivetrain setup of the hardware components in one function. This determines the dimensions and constants for subsequent calculations. After performing this function, the speed constant should be adjusted to properly translate rpm or mm/s into each other, since this is not modified by this function on purpose. The motion type (linear/rotary) should be adjusted accordingly.
        /// </summary>
        Task<LogErrorCodes> SetBasicComponentSetupAsync(int GearboxProductNumber, int LinearUnitProductNumber, int MotorProductNumber, int TempSensorProductNumber, int LimitSwitchProductNumber, Boolean OverWriteBusSettings = false, Boolean SuppressReset = false, Boolean ConvertPositions = true);

        /// <summary>
        /// Change the complete drivetrain setup of the hardware components in one function. This determines the dimensions and constants for subsequent calculations. After performing this function, the speed constant should be adjusted to properly translate rpm or mm/s into each other, since this is not modified by this function on purpose. The motion type (linear/rotary) should be adjusted accordingly.
        /// </summary>
        LogErrorCodes SetBasicComponentSetup(int GearboxProductNumber, int LinearUnitProductNumber, int MotorProductNumber, int TempSensorProductNumber, int LimitSwitchProductNumber, Boolean OverWriteBusSettings = false, Boolean SuppressReset = false, Boolean ConvertPositions = true);

        /// <summary>
        /// Change the gearbox module. This determines the feed per revolution or reduction ratio for subsequent calculations. After performing this function, the speed constant should be adjusted to properly translate rpm or mm/s into each other, since this is not modified by this function on purpose. The motion type (linear/rotary) should be adjusted accordingly.
        /// </summary>
        Task<LogErrorCodes> SetNewGearboxAsync(int GearboxProductNumber, Boolean OverWriteBusSettings = false, Boolean ConvertPositions = true);

        /// <summary>
        /// Change the gearbox module. This determines the feed per revolution or reduction ratio for subsequent calculations. After performing this function, the speed constant should be adjusted to properly translate rpm or mm/s into each other, since this is not modified by this function on purpose. The motion type (linear/rotary) should be adjusted accordingly.
        /// </summary>
        LogErrorCodes SetNewGearbox(int GearboxProductNumber, Boolean OverWriteBusSettings = false, Boolean ConvertPositions = true);

        /// <summary>
        /// Change the linear motion unit module. This determines the pitch of the linear unit. After performing this function, the speed constant should be adjusted to properly translate rpm or mm/s into each other, since this is not modified by this function on purpose. The motion type (linear/rotary) should be adjusted accordingly.
        /// </summary>
        Task<LogErrorCodes> SetNewLinearMotionUnitAsync(int LinearUnitProductNumber, Boolean OverWriteBusSettings = false, Boolean ConvertPositions = true);

        /// <summary>
        /// Change the linear motion unit module. This determines the pitch of the linear unit. After performing this function, the speed constant should be adjusted to properly translate rpm or mm/s into each other, since this is not modified by this function on purpose. The motion type (linear/rotary) should be adjusted accordingly.
        /// </summary>
        LogErrorCodes SetNewLinearMotionUnit(int LinearUnitProductNumber, Boolean OverWriteBusSettings = false, Boolean ConvertPositions = true);

        /// <summary>
        /// Change the motor. This determines the electrical data and enables/disables certain functionality based on connections.
        /// </summary>
        Task<LogErrorCodes> SetNewMotorAsync(int MotorProductNumber, Boolean SuppressReset = false);

        /// <summary>
        /// Change the motor. This determines the electrical data and enables/disables certain functionality based on connections.
        /// </summary>
        LogErrorCodes SetNewMotor(int MotorProductNumber, Boolean SuppressReset = false);

        /// <summary>
        /// Change the limit switch configuration resp. the type of switch connected. This determines whether the controller enables/disables the driver when a limit switch is engaged.
        /// </summary>
        Task<LogErrorCodes> SetNewLimitSwitchAsync(int LimitSwitchProductNumber);

        /// <summary>
        /// Change the limit switch configuration resp. the type of switch connected. This determines whether the controller enables/disables the driver when a limit switch is engaged.
        /// </summary>
        LogErrorCodes SetNewLimitSwitch(int LimitSwitchProductNumber);

        ///<summary>Inserts a safety module into the module and re-calculates bus data adress ranges.</summary>
        Task<LogErrorCodes> ApplySafetyModuleAsync(Boolean SuppressReset = false);

        ///<summary>Inserts a safety module into the module and re-calculates bus data adress ranges.</summary>
        LogErrorCodes ApplySafetyModule(Boolean SuppressReset = false);

        ///<summary>Deactivates all bus systems. All local configurations of such are deleted.</summary>
        Task<LogErrorCodes> DeactivateAllBusSystemsAsync();

        ///<summary>Deactivates all bus systems. All local configurations of such are deleted.</summary>
        LogErrorCodes DeactivateAllBusSystems();

        ///<summary>Sets the clearance selector to one of four modes.</summary>
        Task<LogErrorCodes> SetClearanceSelectorAsync(ReglerFreigabeSelector NewSelector);

        ///<summary>Sets the clearance selector to one of four modes.</summary>
        LogErrorCodes SetClearanceSelector(ReglerFreigabeSelector NewSelector);

        ///<summary>Sets zero point calculation.</summary>
        ///<param name="ZeroPointOffset">Offset after reference. Only relevant for ReferenceMethod.PARAMETER_ZP_SETZEN.</param>
        ///<param name="NewRefMethod">The method to use for resetting zero point when referencing.</param>
        ///<param name="ForceMode">Do not wait for the controller to be in inactive state before executing command.</param>
        Task<LogErrorCodes> SetZeroPointAsync(double ZeroPointOffset, ReferenceMethod NewRefMethod, Boolean ForceMode = true);

        ///<summary>Sets zero point calculation.</summary>
        ///<param name="ZeroPointOffset">Offset after reference. Only relevant for ReferenceMethod.PARAMETER_ZP_SETZEN.</param>
        ///<param name="NewRefMethod">The method to use for resetting zero point when referencing.</param>
        ///<param name="ForceMode">Do not wait for the controller to be in inactive state before executing command.</param>
        LogErrorCodes SetZeroPoint(double ZeroPointOffset, ReferenceMethod NewRefMethod, Boolean ForceMode = true);

        /// <summary>
        /// Sets the motor parameters depending on the product number of the motor to the AngleEncoder. Effectively clears its buffer.
        /// </summary>
        Task<LogErrorCodes> WriteMotorParametersToAngleEncoderAsync(int ProductNumber);

        /// <summary>
        /// Sets the motor parameters depending on the product number of the motor to the AngleEncoder. Effectively clears its buffer.
        /// </summary>
        LogErrorCodes WriteMotorParametersToAngleEncoder(int ProductNumber);

        /// <summary>
        /// The CAN and Profibus feed constants are set separately, each through its own pair of
        /// methods.
        /// </summary>
        Task<LogErrorCodes> SetCANFeedConstantAsync(double FeedConstant);

        LogErrorCodes SetCANFeedConstant(double FeedConstant);

        Task<LogErrorCodes> SetProfibusFeedConstantAsync(double FeedConstant);

        LogErrorCodes SetProfibusFeedConstant(double FeedConstant);

        /// <summary>
        /// Pull a data stream of a list of data points from the controller. Sample frequency is 25 Hz.
        /// </summary>
        void Subscribe(List<SubscriptionRequest> RequestedSubscriptions);

        /// <summary>
        /// Pull a data stream of a list of data points from the controller. Sample frequency is 25 Hz.
        /// </summary>
        void Unsubscribe(List<ComObjectType> ComObjectList);

        /// <summary>
        /// Pull a data stream of a single data point from the controller.
        /// </summary>
        void Subscribe(SubscriptionRequest RequestedSubscription);

        /// <summary>
        /// Pull a data stream of a single data point from the controller.
        /// </summary>
        void Unsubscribe(ComObjectType ComObject);

        /// <summary>
        /// Pull the entire telegram at once.
        /// </summary>
        void SubscribeToTelegram();

        /// <summary>
        /// This undoes SubscribeToTelegram. Subscriptions to single objects are removed through
        /// Unsubscribe.
        /// </summary>
        void UnsubscribeFromTelegram();

        ///<summary>Start a firmware update.</summary>
        ///<returns>Position the cursor is waiting for next  in file.</returns>
        int FirmwareDownload(String Filename);

        ///<summary>Continue a firmware update by performing supplementary actions.</summary>
        ///<returns>Position the cursor is waiting for next  in file, or if &lt;0 indicates a reloading procedure.</returns>
        int FirmwareDownloadControl(int Control);

        ///<summary>Returns the script loaded. </summary>
        String GetScript();

        ///<summary>Sends a Signal to the script engine, for example of user input or device activity.</summary>
        void SendScriptSignal(ScriptSignal signal);

        ///<summary>Loads a script for execution. Script is to be given newline-seperated. Returns dictionary of linenumber and line content.</summary>
        Dictionary<int,String> LoadScript(String rawScript);

        ///<summary>Stops a running script and removes the current service objects from all scheduled tasks.</summary>
        void StopScript();

        ///<summary>Starts a loaded script and schedules the service object for script update regularly.</summary>
        bool StartScript();
    }
}

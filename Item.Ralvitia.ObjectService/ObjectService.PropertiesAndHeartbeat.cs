/*
 * Declares the public events, state properties and private working fields of ObjectService, and
 * runs the background heartbeat loop that drives all communication with the controller. Property
 * getters read backing fields or cached ComObject values under DataLocker, while ComStatus is
 * guarded by its own ComStatusLocker so connection checks do not wait on data access. The
 * heartbeat first runs InitializeObjectService, then loops until StopThread. While connected, it
 * interleaves subscription reads, always-read objects, torque checks, error and movement polling,
 * and idle work, each on its own jittered timer. While ComStatus is TRYCONNECTION, it retries
 * Connection.Connect until that succeeds or MaxConnectionAttempts is reached.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using Item.Logger;
using Item.Ralvitia.ObjectService.ScriptEngine;
using log4net;
using item.Translation;

namespace Item.Ralvitia.ObjectService{
	/// <summary>
	/// Defines an Item-State-Machine-Controller object. Handles the connection to an ISM-Controller and provides methods and member to
	/// perform actions on the controller and to retrieve information about it's current sate.
	/// </summary>
	public sealed partial class ObjectService:IObjectService, IDisposable {
		/// <summary>
		/// Every event starts with an empty delegate, so raising one with no subscribers does
		/// nothing and never hits a null.
		/// </summary>
		public event Action<ObjectService, ComObjectValue> RegisterChanged = delegate { };
		public event Action<ObjectService, ComObjectValue, uint, ComObjectType> ArrayRegisterChanged = delegate { };
		public event Action<ObjectService, ComObjectValue> RegisterUnitChanged = delegate { };
		public event Action<ObjectService, List<SubscriptionDataPoint>> DataHistoryChanged = delegate { };
		public event Action<ObjectService, MotorData> MotorChanged = delegate { };
		public event Action<ObjectService, LinearUnitData> LMUChanged = delegate { };
		public event Action<ObjectService, GearboxUnitData> GearboxChanged = delegate { };
		public event Action<ObjectService, TempSensorData> TempSensorChanged = delegate { };
		public event Action<ObjectService, LimitSwitchData> LimitSwitchChanged = delegate { };
		public event Action<ObjectService, ControllerData> ControllerChanged = delegate { };
		/// <summary>
		/// Raised by the ComStatus setter on every assignment.
		/// </summary>
		public event Action<ObjectService> ConnectStatusChanged = delegate { };
		/// <summary>
		/// Raised by both the MovementStatus and the MovementMode setters; there is no separate
		/// event for mode changes.
		/// </summary>
		public event Action<ObjectService> MovementStatusChanged = delegate { };
		public event Action<ObjectService> Connected = delegate { };
		public event Action<ObjectService> Disconnected = delegate { };
		public event Action<ObjectService, List<string>> ErrorsReported = delegate { };
		public event Action<ObjectService, LogMessageEventArgs> LogMessage = delegate { };
		public event Action<ObjectService, TelegramPackage> TelegramDataSend = delegate { };
		public event Action<ObjectService, TelegramStructure> TelegramStructureChanged = delegate { };
		public event Action<ObjectService, RALVITIAStatusEventArgs> StatusChanged = delegate { };
		public event Action<ObjectService, ScriptSignal> ScriptSignal = delegate { };
		public event Action<ObjectService, LogMessageEventArgs> LogScriptOutput = delegate { };
		/// <summary>
		/// Raised only when PositionCachePercentage actually changes value.
		/// </summary>
		public event Action<ObjectService, int> PositionCachePercentageChanged = delegate { };
		public event Action<ObjectService, PositionInfo> PositionChanged = delegate { };
		#region Public API
		/// <summary>
		/// Filled in the constructor with six entries before InitializeSelectedLanguage runs.
		/// </summary>
		public List<LanguageModel> Languages { get; private set; }
		/// <summary>
		/// Gets the current connection status of the object service. Use <see cref="TryConnect"/> to try to connect to a controller or open the configuration menu. Use <see cref="Disconnect"/> to  a close connection.
		/// </summary>
		public ComStatus ComStatus
		{
			get
			{
				lock (ComStatusLocker)
				{
					return _ComStatus;
				}
			}
			// Stores the value under ComStatusLocker but raises ConnectStatusChanged after
			// releasing it, so a handler that reads ComStatus or IsConnected does not deadlock.
			private set
			{
				lock (ComStatusLocker)
				{
					if (_ComStatus != value)
					{
						_ComStatus = value;
					}
				}
				// Fires even when the new value equals the old one, so repeated assignments of the
				// same status each notify subscribers.
				ConnectStatusChanged?.Invoke(this);
			}
		}

		/// <summary>
		/// Gets the connection parameters of the current connection.
		/// </summary>
		public ConnectionURL ConnectInfo
		{
			get
			{
				lock (DataLocker)
				{
					// Returns the stored instance itself; Heartbeat writes the detected
					// ConnectMethod straight into this object rather than through the setter.
					return _ConnectInfo;
				}
			}
			private set
			{
				lock (DataLocker)
				{
					_ConnectInfo = value;
				}
			}
		}

		/// <summary>
		/// Identification and Motor OK Status Register [RALVITIA Manual 5.1.1]
		/// </summary>
		public IdentMOKStatus IdentMOKStatus
		{
			get
			{
				lock (DataLocker)
				{
					// Keeps only the low byte of the IDENTMOKSTATUS register; for a register value
					// of 0x1234 the status is 0x34.
					return (IdentMOKStatus)(GetComObjectValue<int>(ComObjectType.IDENTMOKSTATUS) & 0xFF);
				}
			}
			private set { }
		}

		/// <summary>
		/// Identification and Motor OK Error Register [RALVITIA Manual 5.1.2]
		/// </summary>
		public IdentMOKError IdentMOKError
		{
			get
			{
				lock (DataLocker)
				{
					// Masks bits 8 to 15 of the same register without shifting them, so a register
					// value of 0x1234 yields 0x1200, and the IdentMOKError flags are compared in
					// those upper-byte positions.
					return (IdentMOKError)(GetComObjectValue<int>(ComObjectType.IDENTMOKSTATUS) & 0xFF00);
				}
			}
			private set { }
		}
		/// <summary>
		/// Reads and writes the field without taking DataLocker, unlike most other state properties
		/// here.
		/// </summary>
		public int PositionCachePercentage
		{
			get
			{
				return _PositionCachePercentage;
			}
			private set
			{
				if (value != _PositionCachePercentage)
				{
					_PositionCachePercentage = value;
					PositionCachePercentageChanged?.Invoke(this, _PositionCachePercentage);
				}
			}
		}

		public MovementStatus MovementStatus
		{
			get
			{
				lock (DataLocker)
				{
					return _MovementStatus;
				}
			}
			private set
			{
				bool changed = false;
				lock (DataLocker)
				{
					// The backing field is always stored, but events fire only when CurrentState
					// differs. Both events are raised after DataLocker is released, so a handler
					// that waits for another thread reading these properties does not block it.
					_MovementStatus = value;
					if (CurrentState.MovementStatus != value)
					{
						CurrentState.MovementStatus = value;
						changed = true;
					}
				}
				if (changed)
				{
					MovementStatusChanged?.Invoke(this);
					SendStatusChangedEvent();
				}
			}
		}

		public MovementMode MovementMode
		{
			get
			{
				lock (DataLocker)
				{
					return _MovementMode;
				}
			}
			// Follows the same pattern as MovementStatus: the field is always stored, CurrentState
			// and the events change only on a real difference, and the events fire after
			// DataLocker is released.
			private set
			{
				bool changed = false;
				lock (DataLocker)
				{
					_MovementMode = value;
					if (CurrentState.MovementMode != value)
					{
						CurrentState.MovementMode = value;
						changed = true;
					}

				}
				if (changed)
				{
					MovementStatusChanged?.Invoke(this);
					SendStatusChangedEvent();
				}
			}
		}

		/// <summary>
		/// Current Status Word [RALVITIA Manual 6.3.1.2]
		/// </summary>
		public StatusWord RALVITIAStatus
		{
			get
			{
				lock (DataLocker)
				{
					// Reads through the STATUSWORD ComObject, which InitializeObjectService
					// subscribes at a 250 ms interval.
					return (StatusWord)Get(ComObjectType.STATUSWORD).GetValue<uint>(-1);
				}
			}
			private set { }
		}

		/// <summary>
		/// Current Serial Number
		/// </summary>
		public uint SerialNumber
		{
			get
			{
				lock (DataLocker)
				{
					return Get(ComObjectType.SERIALNUMBER).GetValue<uint>(-1);
				}
			}
			private set { }
		}

		/// <summary>
		/// ARS Type of the connected controller
		/// </summary>
		public string ControllerType
		{
			get
			{
				// Fetches the type from the controller only when the cached string is null, empty
				// or whitespace; if the query leaves it empty, the next read asks again.
				if (string.IsNullOrWhiteSpace(Connection.ARSType))
				{
					Connection.GetARSType();
				}
				return Connection.ARSType;
			}
			private set { }
		}
		/// <summary>
		/// Hardware Revision of the connected controller
		/// </summary>
		public string ControllerHardware
		{
			get
			{
				// Same lazy fetch as ControllerType, here for the hardware configuration.
				if (string.IsNullOrWhiteSpace(Connection.HWConfig))
				{
					Connection.GetHWConfig();
				}
				return Connection.HWConfig;
			}
			private set { }
		}
		/// <summary>
		/// Software Version of the connected controller
		/// </summary>
		public string ControllerSoftwareVersion
		{
			get
			{
				// Same lazy fetch as ControllerType, here for the software version.
				if (string.IsNullOrWhiteSpace(Connection.ARSVersion))
				{
					Connection.GetSWVersion();
				}
				return Connection.ARSVersion;
			}
			private set { }
		}
		/// <summary>
		/// User assigned label of the controller, maximal 10 characters
		/// </summary>
		public string Name
		{
			get
			{
				lock (DataLocker)
				{
					return _Name;
				}
			}
			// Stores the label and writes it to the controller while still holding DataLocker, so
			// other readers of locked properties wait until the write call returns.
			set
			{
				lock (DataLocker)
				{
					_Name = value;
					WriteRALVITIAIdentification(value);
				}
			}
		}
		public BetriebsArt BetriebsArt
		{
			get
			{
				lock (DataLocker)
				{
					// The same BETRIEBSART value is tested in Heartbeat for the CUSTOMUNIT flag to
					// decide whether CheckDrehmoment runs.
					return (BetriebsArt)GetComObjectValue<uint>(ComObjectType.BETRIEBSART);
				}
			}
			private set { }
		}
		public bool IsConnected
		{
			// Goes through ComStatus, so it takes ComStatusLocker, not DataLocker.
			get { return (ComStatus == ComStatus.CONNECTED); }
			private set { }
		}
		public bool HasError
		{
			get
			{
				lock (DataLocker)
				{
					// True as soon as the error list holds at least one entry; an empty list means
					// no error.
					return _CurrentErrorCodes.Count > 0;
				}
			}
			private set { }
		}
		public List<string> CurrentErrorCodes
		{
			get
			{
				lock (DataLocker)
				{
					// The lock covers only fetching the reference; callers receive the same list
					// instance the service keeps.
					return _CurrentErrorCodes;
				}
			}
			private set
			{
				lock (DataLocker)
				{
					_CurrentErrorCodes = value;
				}
			}
		}
		/// <summary>
		/// Interval in milliseconds between always-read updates in Heartbeat. A negative value
		/// would make the jitter call rand.Next throw, and values below 4 give no jitter at all.
		/// </summary>
		public double AlwaysReadInterval
		{
			get
			{
				lock (DataLocker)
				{
					return _AlwaysReadInterval;
				}

			}
			set
			{
				lock (DataLocker)
				{
					_AlwaysReadInterval = value;
				}
			}
		}
		#endregion
		#region Private members
		private LanguageModel SelectedLanguage { get; set; }
		private ConnectionURL _ConnectInfo = new ConnectionURL();
		private List<string> _CurrentErrorCodes = new List<string>();
		/// <summary>
		/// Always-read objects are refreshed about every 50 ms by default.
		/// </summary>
		private double _AlwaysReadInterval = 50;

		/// <summary>
		/// These defaults are replaced in the public constructor. Its Logging default also adds
		/// LoggingMode.Debug, which this initializer leaves out.
		/// </summary>
		private ObjectServiceMode ServiceMode = ObjectServiceMode.JustWatching_ReadOnly;
		private bool ServiceLoadAllComObjects = true;
		private LoggingMode ServiceLoggingMode = LoggingMode.Info | LoggingMode.Success | LoggingMode.Warn;

		/// <summary>
		/// Each of the four constants below starts at 100 until internal code assigns a value.
		/// </summary>
		private double totalFeedConstant = 100;
		internal double TotalFeedConstant { get => totalFeedConstant; set => totalFeedConstant = value; }
		private double torqueConstant = 100;
		internal double TorqueConstant { get => torqueConstant; set => torqueConstant = value; }
		private double canFeedConstant = 100;
		internal double CANFeedConstant { get => canFeedConstant; set => canFeedConstant = value; }
		private double profibusFeedConstant = 100;
		internal double ProfibusFeedConstant { get => profibusFeedConstant; set => profibusFeedConstant = value; }
        #endregion
        #region Threading
        /// <summary>
        /// Two separate locks, so that ComStatus and IsConnected can be read while another thread
        /// holds DataLocker.
        /// </summary>
        internal object DataLocker = new object();
		internal object ComStatusLocker = new object();
        /// <summary>
        /// Heartbeat timer periods in milliseconds; each period is lengthened by a random jitter
        /// when the task runs.
        /// </summary>
        int UpdateDrehmomentInterval = 500;
        double UpdateMovementInterval = 100;
        int UpdateConnectionInterval = 500;
        double SubscriptionInterval = 10;
		double CacheValidIntervalInMins = 5;
		int IdleWorkInterval = 5;
		/// <summary>
		/// Source of the random jitter that spreads the heartbeat tasks so they do not all fall due
		/// in the same pass.
		/// </summary>
		Random rand = new Random();

		List<ComObjectType> UpdateBacklog = new List<ComObjectType>();
		object PointerAccessLocker = new object();
		#endregion
		#region ComObjects, Telegram Data, Positiondata
		/// <summary>
		/// Snapshot compared against by the MovementStatus and MovementMode setters to decide
		/// whether a change event is due.
		/// </summary>
		RALVITIAStatusEventArgs CurrentState = new RALVITIAStatusEventArgs();
		MotorData CurrentMotor = new MotorData();
		LinearUnitData CurrentLMU = new LinearUnitData();
		TempSensorData CurrentTempSensor = new TempSensorData();
		GearboxUnitData CurrentGearbox = new GearboxUnitData();
		LimitSwitchData CurrentLimitSwitch = new LimitSwitchData();
		ControllerData CurrentController = new ControllerData();

		/// <summary>
		/// Every known ComObject keyed by its type; filled by AddComObjects in the constructor and
		/// looked up through Get.
		/// </summary>
		Dictionary<ComObjectType, ComObject> ComObjects = new Dictionary<ComObjectType, ComObject>();
		Dictionary<int, PositionInfo> PositionData = new Dictionary<int, PositionInfo>();
		Dictionary<int, PositionInfo> PositionDataBackup = new Dictionary<int, PositionInfo>();

        #endregion
        #region Subscription
        /// <summary>
        /// Active subscriptions by type, plus a queue that Heartbeat serves one entry per
        /// SubscriptionInterval; the queue is accessed under SubscriptionLocker.
        /// </summary>
        Dictionary<ComObjectType, SubscriptionRequest> SubscribedComObjects = new Dictionary<ComObjectType, SubscriptionRequest>();
		List<ComObjectType> SubscribedComObjectQueue = new List<ComObjectType>();
		private object SubscriptionLocker = new object();
        #endregion
        #region Anfahrmoment
		private double MaxAnfahrmoment = 1.0;
        private double AnfahrmomentAccel = 0.02;
        #endregion
        #region PNU Stuff
        List<PNUDescription> PossiblePNUs = new List<PNUDescription>();
		int LastCachedPositionIndex = -1;
		Dictionary<ProfiBusTelegramType, TelegramStructure> CachedTelegramStructure = new Dictionary<ProfiBusTelegramType, TelegramStructure>();
        /// <summary>
        /// Lookup of bus parameters. Each key is the number before the dot and the SubIndex after
        /// it, so "1001.3" selects POSITIONDATA SubIndex 3 with a uint value. Type gives the data
        /// width of each value, and IsReadOnly marks the entries that are only read.
        /// </summary>
        Dictionary<string, PNUDescription> PNUList = new Dictionary<string, PNUDescription>
		{
			//read/write
			{ "1000.0", new PNUDescription { PNU = ProfiBusPNU.POSITIONSET, SubIndex = 0, DisplayName = "PositionSet", Type = typeof(ushort), IsReadOnly = false}},
			{ "1001.0", new PNUDescription { PNU = ProfiBusPNU.POSITIONDATA, SubIndex = 0, DisplayName = "TargetPosition", Type = typeof(int), IsReadOnly = false}},
			{ "1001.1", new PNUDescription { PNU = ProfiBusPNU.POSITIONDATA, SubIndex = 1, DisplayName = "ProfileVelocity", Type = typeof(int), IsReadOnly = false}},
			{ "1001.2", new PNUDescription { PNU = ProfiBusPNU.POSITIONDATA, SubIndex = 2, DisplayName = "EndVelocity", Type = typeof(int), IsReadOnly = false}},
			{ "1001.3", new PNUDescription { PNU = ProfiBusPNU.POSITIONDATA, SubIndex = 3, DisplayName = "AccelerationPositioning", Type = typeof(uint), IsReadOnly = false}},
			{ "1001.4", new PNUDescription { PNU = ProfiBusPNU.POSITIONDATA, SubIndex = 4, DisplayName = "DecelerationPositioning", Type = typeof(uint), IsReadOnly = false}},
			{ "1001.5", new PNUDescription { PNU = ProfiBusPNU.POSITIONDATA, SubIndex = 5, DisplayName = "AllAccelerationPositioning", Type = typeof(uint), IsReadOnly = false}},

			{ "1002.0", new PNUDescription { PNU = ProfiBusPNU.STARTSET, SubIndex = 0, DisplayName = "StartSetNumber", Type = typeof(byte), IsReadOnly = false}},

			{ "1003.0", new PNUDescription { PNU = ProfiBusPNU.POSITIONINGPROFILE, SubIndex = 0, DisplayName = "PositionProfileType", Type = typeof(short), IsReadOnly = false}},

			{ "1004.0", new PNUDescription { PNU = ProfiBusPNU.OVERRIDEFACTOR, SubIndex = 0, DisplayName = "OverrideFactor", Type = typeof(ushort), IsReadOnly = false}},
			{ "1005.0", new PNUDescription { PNU = ProfiBusPNU.SWPOSITIONLIMITS, SubIndex = 0, DisplayName = "LowerSWLimitSwitch", Type = typeof(int), IsReadOnly = false}},
			{ "1005.1", new PNUDescription { PNU = ProfiBusPNU.SWPOSITIONLIMITS, SubIndex = 1, DisplayName = "UpperSWLimitSwitch", Type = typeof(int), IsReadOnly = false}},
			{ "1006.0", new PNUDescription { PNU = ProfiBusPNU.ROTARYAXIS, SubIndex = 0, DisplayName = "RotaryAxisModus", Type = typeof(byte), IsReadOnly = false}},
			{ "1006.1", new PNUDescription { PNU = ProfiBusPNU.ROTARYAXIS, SubIndex = 1, DisplayName = "LowerRotaryLimit", Type = typeof(int), IsReadOnly = false}},
			{ "1006.2", new PNUDescription { PNU = ProfiBusPNU.ROTARYAXIS, SubIndex = 2, DisplayName = "UpperRotaryLimit", Type = typeof(int), IsReadOnly = false}},

			{ "1050.0", new PNUDescription { PNU = ProfiBusPNU.HOMINGMETHOD, SubIndex = 0, DisplayName = "HomingMethod", Type = typeof(sbyte), IsReadOnly = false}},
			{ "1051.0", new PNUDescription { PNU = ProfiBusPNU.HOMEOFFSET, SubIndex = 0, DisplayName = "HomeOffset", Type = typeof(int), IsReadOnly = false}},

            {"1060.0", new PNUDescription{ PNU = ProfiBusPNU.THREADSPEED, SubIndex = 0, DisplayName = "ThreadSpeed", Type=typeof(int), IsReadOnly = false}},

            { "1270.2", new PNUDescription { PNU = ProfiBusPNU.POSITIONINGPARAMETERS, SubIndex = 2, DisplayName = "PositionErrorTolerance", Type = typeof(uint), IsReadOnly = false}},
			{ "1271.0", new PNUDescription { PNU = ProfiBusPNU.POSITIONWINDOW, SubIndex = 0, DisplayName = "TargetWindow", Type = typeof(uint), IsReadOnly = false}},
			{ "1272.0", new PNUDescription { PNU = ProfiBusPNU.FOLLOWINGERROR, SubIndex = 0, DisplayName = "FollowingErrorWindow", Type = typeof(uint), IsReadOnly = false}},
			{ "1273.0", new PNUDescription { PNU = ProfiBusPNU.POSITIONINGERROR, SubIndex = 0, DisplayName = "PositionErrorLimit", Type = typeof(uint), IsReadOnly = false}},

			{ "1010.0", new PNUDescription { PNU = ProfiBusPNU.TARGETVELOCITY, SubIndex = 0, DisplayName = "TargetVelocity", Type = typeof(int), IsReadOnly = false}},
			{ "1011.0", new PNUDescription { PNU = ProfiBusPNU.VELOCITYCONTROLACCEL, SubIndex = 0, DisplayName = "AccelerationVelocityControl", Type = typeof(uint), IsReadOnly = false}},
			{ "1011.1", new PNUDescription { PNU = ProfiBusPNU.VELOCITYCONTROLACCEL, SubIndex = 1, DisplayName = "DecelerationVelocityControl", Type = typeof(uint), IsReadOnly = false}},
			{ "1011.2", new PNUDescription { PNU = ProfiBusPNU.VELOCITYCONTROLACCEL, SubIndex = 2, DisplayName = "AllAccelerationsVelocityControl", Type = typeof(uint), IsReadOnly = false}},

			{ "1040.0", new PNUDescription { PNU = ProfiBusPNU.JOGGING, SubIndex = 0, DisplayName = "SymmetricalJoggingVelocity", Type = typeof(int), IsReadOnly = false}},
			{ "1040.1", new PNUDescription { PNU = ProfiBusPNU.JOGGING, SubIndex = 1, DisplayName = "SymmetricalJoggingAccelerations", Type = typeof(uint), IsReadOnly = false}},

			{ "1041.0", new PNUDescription { PNU = ProfiBusPNU.JOGGINGPOSITIVE, SubIndex = 0, DisplayName = "JoggingVelocityPositive", Type = typeof(int), IsReadOnly = false}},
			{ "1041.1", new PNUDescription { PNU = ProfiBusPNU.JOGGINGPOSITIVE, SubIndex = 1, DisplayName = "JoggingAccelerationPositive", Type = typeof(uint), IsReadOnly = false}},
			{ "1041.2", new PNUDescription { PNU = ProfiBusPNU.JOGGINGPOSITIVE, SubIndex = 2, DisplayName = "JoggingDecelerationPositive", Type = typeof(uint), IsReadOnly = false}},
			{ "1041.3", new PNUDescription { PNU = ProfiBusPNU.JOGGINGPOSITIVE, SubIndex = 3, DisplayName = "SymmetricalJoggingAccelerationsPositive", Type = typeof(uint), IsReadOnly = false}},

			{ "1042.0", new PNUDescription { PNU = ProfiBusPNU.JOGGINGNEGATIVE, SubIndex = 0, DisplayName = "JoggingVelocityNegative", Type = typeof(int), IsReadOnly = false}},
			{ "1042.1", new PNUDescription { PNU = ProfiBusPNU.JOGGINGNEGATIVE, SubIndex = 1, DisplayName = "JoggingAccelerationNegative", Type = typeof(uint), IsReadOnly = false}},
			{ "1042.2", new PNUDescription { PNU = ProfiBusPNU.JOGGINGNEGATIVE, SubIndex = 2, DisplayName = "JoggingDecelerationNegative", Type = typeof(uint), IsReadOnly = false}},
			{ "1042.3", new PNUDescription { PNU = ProfiBusPNU.JOGGINGNEGATIVE, SubIndex = 3, DisplayName = "SymmetricalJoggingAccelerationsNegative", Type = typeof(uint), IsReadOnly = false}},

			//read
			{ "1100.0", new PNUDescription { PNU = ProfiBusPNU.ACTUALPOSITION, SubIndex = 0, DisplayName = "PositionActualValue", Type = typeof(int), IsReadOnly = true}},
			{ "1101.0", new PNUDescription { PNU = ProfiBusPNU.ACTUALVELOCITY, SubIndex = 0, DisplayName = "VelocityActualValue", Type = typeof(int), IsReadOnly = true}},
			{ "1102.0", new PNUDescription { PNU = ProfiBusPNU.ACTUALCURRENT, SubIndex = 0, DisplayName = "CurrentActualValue", Type = typeof(int), IsReadOnly = true}},

			{ "1110.0", new PNUDescription { PNU = ProfiBusPNU.SAMPLEPOSITIONS, SubIndex = 0, DisplayName = "SamplingPositionRisingEdge", Type = typeof(int), IsReadOnly = true}},
			{ "1110.1", new PNUDescription { PNU = ProfiBusPNU.SAMPLEPOSITIONS, SubIndex = 1, DisplayName = "SamplingPositionFallingEdge", Type = typeof(int), IsReadOnly = true}},

			{ "1141.0", new PNUDescription { PNU = ProfiBusPNU.DIGITALINPUT, SubIndex = 0, DisplayName = "DigitalInputs", Type = typeof(uint), IsReadOnly = true}},

			//read/write
			{ "2000.0", new PNUDescription { PNU = ProfiBusPNU.PKWACCESS, SubIndex = 0, DisplayName = "PKWAccess", Type = typeof(ulong), IsReadOnly = false}},

			{ "2010.0", new PNUDescription { PNU = ProfiBusPNU.PLACEHOLDER, SubIndex = 0, DisplayName = "Placeholder8bit", Type = typeof(sbyte), IsReadOnly = false}},
			{ "2010.1", new PNUDescription { PNU = ProfiBusPNU.PLACEHOLDER, SubIndex = 1, DisplayName = "Placeholder16bit", Type = typeof(ushort), IsReadOnly = false}},
			{ "2010.2", new PNUDescription { PNU = ProfiBusPNU.PLACEHOLDER, SubIndex = 2, DisplayName = "Placeholder32bit", Type = typeof(uint), IsReadOnly = false}},

			{ "2011.0", new PNUDescription { PNU = ProfiBusPNU.NULL, SubIndex = 0, DisplayName = "Empty", Type = typeof(uint), IsReadOnly = false}},

			{ "1600.0", new PNUDescription { PNU = ProfiBusPNU.LASTERROR, SubIndex = 0, DisplayName = "LastErrorCode", Type = typeof(ushort), IsReadOnly = true}},

			{ "1510.0", new PNUDescription { PNU = ProfiBusPNU.CAMCONTROL, SubIndex = 0, DisplayName = "ControlCAMDisks", Type = typeof(uint), IsReadOnly = false}},
			{ "1510.1", new PNUDescription { PNU = ProfiBusPNU.CAMCONTROL, SubIndex = 1, DisplayName = "ControlAxisErrorCompensation", Type = typeof(uint), IsReadOnly = false}},

			{ "1500.0", new PNUDescription { PNU = ProfiBusPNU.OPERATINGMODE, SubIndex = 0, DisplayName = "OperatingMode", Type = typeof(byte), IsReadOnly = true}},
			{ "918.0", new PNUDescription { PNU = ProfiBusPNU.NODEADDRESS, SubIndex = 0, DisplayName = "NodeAdress", Type = typeof(ushort), IsReadOnly = true}},
			{ "963.0", new PNUDescription { PNU = ProfiBusPNU.BAUDRATE, SubIndex = 0, DisplayName = "ActualBaudRate", Type = typeof(ushort), IsReadOnly = true}},

			{ "964.0", new PNUDescription { PNU = ProfiBusPNU.DEVICEID, SubIndex = 0, DisplayName = "Manufacturer", Type = typeof(ushort), IsReadOnly = true}},
			{ "964.1", new PNUDescription { PNU = ProfiBusPNU.DEVICEID, SubIndex = 1, DisplayName = "DeviceType", Type = typeof(ushort), IsReadOnly = true}},
			{ "964.2", new PNUDescription { PNU = ProfiBusPNU.DEVICEID, SubIndex = 2, DisplayName = "DeviceVersion", Type = typeof(ushort), IsReadOnly = true}},
			{ "964.3", new PNUDescription { PNU = ProfiBusPNU.DEVICEID, SubIndex = 3, DisplayName = "FirmwareYear", Type = typeof(ushort), IsReadOnly = true}},
			{ "964.4", new PNUDescription { PNU = ProfiBusPNU.DEVICEID, SubIndex = 4, DisplayName = "FirmwareDayMonth", Type = typeof(ushort), IsReadOnly = true}},

			{ "971.0", new PNUDescription { PNU = ProfiBusPNU.SAVEDATA, SubIndex = 0, DisplayName = "SaveData", Type = typeof(ushort), IsReadOnly = false}},

			{ "967.0", new PNUDescription { PNU = ProfiBusPNU.CONTROLWORD1, SubIndex = 0, DisplayName = "ControlWord1", Type = typeof(ushort), IsReadOnly = false}},
			{ "968.0", new PNUDescription { PNU = ProfiBusPNU.STATUSWORD1, SubIndex = 0, DisplayName = "StatusWord1", Type = typeof(ushort), IsReadOnly = true}},
		};
		#endregion
		#region Device Detection

		/// <summary>
		/// Starts at AUTO; DetectionLocker and RespondingUDPEndpoints hold device detection state.
		/// </summary>
		ComDeviceType LastTriedDevice = ComDeviceType.AUTO;
		object DetectionLocker = new object();
		List<ConnectionURL> RespondingUDPEndpoints = new List<ConnectionURL>();
		#endregion
		#region Ctor, Dtor, Heartbeat
		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectService"/> class.
		/// </summary>
		/// <param name="Mode">Defines if the ObjectService allows making changes to the device (only interact with reset</param>
		/// <param name="Logging">Defines the level of log messages written to debug output</param>
		/// <param name="LoadAll">Load all ComObjects to monitor in this class, not just the most commonly used ones</param>
		public ObjectService(ObjectServiceMode Mode = ObjectServiceMode.JustWatching_ReadOnly, LoggingMode Logging = LoggingMode.Debug | LoggingMode.Info | LoggingMode.Success | LoggingMode.Warn, bool LoadAll = false)
		{
			// Modes are stored first so that later setup steps in the constructor already see the
			// requested behaviour.
			ServiceMode = Mode;
			ServiceLoggingMode = Logging;
			ServiceLoadAllComObjects = LoadAll;
            Log.Initialize();
            TranslationEngine.Initialize();
            Languages = new List<LanguageModel>
            {
                new LanguageModel("de", "flagGerman"),
                new LanguageModel("en", "flagEnglish"),
                new LanguageModel("fr", "flagFrench"),
                new LanguageModel("es", "flagSpanish"),
                new LanguageModel("it", "flagItalian"),
                new LanguageModel("pl", "flagPolish")
            };
            // Runs after Languages is filled, so the selection has a list to choose from.
            InitializeSelectedLanguage();

            // The connection needs this instance, and it is created before any ComObject work that
            // may use it.
            Connection = new ParametrierConnection(this);

			LoadProductDataFile("itemProductList.xml");
			ReadCustomHardwareFiles();
			// AddComObjects runs after the product and custom hardware files are loaded, and
			// before any Get call below.
			AddComObjects();

			// The overrides that follow run after LoadDefaultMinMaxValue, so their limits replace
			// the loaded defaults. Each ?. skips an object that Get returns null for, for example
			// one that was never added.
			LoadDefaultMinMaxValue();

			//supress false min max
			Get(ComObjectType.CANANTRIEB)?.SetMinMax(1, 1000);
			Get(ComObjectType.CANABTRIEB)?.SetMinMax(1, 1000);
			Get(ComObjectType.CANPOSDECIMALS)?.SetMinMax(-6, 0);
			Get(ComObjectType.CANSPEEDDECIMALS)?.SetMinMax(-6, 0);
			Get(ComObjectType.CANACCELDECIMALS)?.SetMinMax(-6, 0);
			// Start values are assigned with false as the second argument to SetValue, giving
			// speed, acceleration, torque, speed limit and motion type a defined value before the
			// first controller read.
			Get(ComObjectType.DREHZAHL)?.SetValue(100.0, false);
			Get(ComObjectType.DREHZAHLACCEL)?.SetValue(1000.0, false);
			Get(ComObjectType.DREHMOMENT)?.SetValue(0.5, false);
			Get(ComObjectType.DREHZAHLGRENZE)?.SetValue(100.0, false);
			Get(ComObjectType.MOTIONTYPE)?.SetValue(1u, false);

			// The script engine is created last, so it sees a fully prepared service, and its log
			// and signal events are then forwarded through this instance.
			ScriptEngine = new ScriptEngine.ScriptEngine(this);
			ScriptEngine.LogMessage += ScriptEngine_LogMessage;
			ScriptEngine.ScriptSignal += ScriptEngine_ScriptSignal;

			// Called only after all ComObjects, defaults and the script engine exist.
			ReStartThread();
		}

		private ObjectService() { }

		/// <summary>
		/// Cleans up through Dispose if the object is collected without Dispose having been called.
		/// </summary>
		~ObjectService()
		{
			Dispose();
		}

        /// <summary>
        /// Main loop of the background work. It handles connected polling and connection attempts,
        /// and nothing else while offline apart from the 1 ms sleep each pass.
        /// </summary>
        private void Heartbeat()
		{
			// Initialization happens here on the heartbeat thread, before the loop starts and
			// before any connection handling.
			if (!InitCompleted)
			{
				InitializeObjectService();
			}
			while (!StopThread)
			{
				// Keeps the loop from spinning at full speed; every pass waits at least about 1
				// ms.
				Thread.Sleep(1);
				// While updates are inhibited, each pass sleeps about 10 ms in total and skips all
				// work, including connection attempts.
				if (IsUpdatingInhibited)
				{
					Thread.Sleep(9);
					continue;
				}
				//Stuff we want to do while connected
				if (IsConnected)
				{
					// Stays true only if no timed task ran in this pass; idle work is done only
					// then.
					bool didNothing = true;

					//Any subscriptions enabled?
					if ((DateTime.UtcNow - LastSubscriptionUpdate).TotalMilliseconds >= SubscriptionInterval)
					{
						// The next run is scheduled slightly in the future. With
						// SubscriptionInterval at 10, rand.Next(2) adds 0 or 1 ms, so the next
						// read falls due 10 to 11 ms later. The timestamp is advanced even when
						// the queue is empty.
						LastSubscriptionUpdate = DateTime.UtcNow + TimeSpan.FromMilliseconds(rand.Next((int)(0.25 * SubscriptionInterval)));

						lock (SubscriptionLocker)
						{
							//Just one at a time, every SubscriptionInterval
							if (SubscribedComObjectQueue.Count > 0)
							{
								// Reads one queued subscription per interval while holding
								// SubscriptionLocker, so the queue cannot change during the read.
								UpdateNextVolatileComObjectFromController();
								didNothing = false;
							}
						}
					}
					//Time to update ALWAYS objects?
					if ((DateTime.UtcNow - LastAlwaysReadUpdate).TotalMilliseconds >= AlwaysReadInterval)
					{
						didNothing = false;
						// With the default interval of 50 ms, rand.Next(12) adds 0 to 11 ms, so
						// always-read objects refresh every 50 to 61 ms.
						LastAlwaysReadUpdate = DateTime.UtcNow + TimeSpan.FromMilliseconds(rand.Next((int)(0.25 * AlwaysReadInterval)));
						UpdateAlwaysReadObjects();
						// Telegram data rides on the always-read timer and is read right after the
						// always-read objects, only while subscribed.
						if (SubscribedToTelegram)
						{
							ReadTelegramData();
						}

					}
					//Time to update drehmoment?
					if ((DateTime.UtcNow - LastDrehmomentCheck).TotalMilliseconds >= UpdateDrehmomentInterval)
					{
						didNothing = false;
						// At 500 ms, rand.Next(125) adds up to 124 ms of jitter.
						LastDrehmomentCheck = DateTime.UtcNow + TimeSpan.FromMilliseconds(rand.Next((int)(0.25 * UpdateDrehmomentInterval)));
						// The torque check runs only when the operating mode has the CUSTOMUNIT
						// flag set; otherwise the timer just advances.
						if ((GetComObjectValue<uint>(ComObjectType.BETRIEBSART) & (uint)BetriebsArtFlags.CUSTOMUNIT) != 0) CheckDrehmoment();
					}
					//Time to update movement status?
					if ((DateTime.UtcNow - LastUpdateMovement).TotalMilliseconds >= UpdateMovementInterval)
					{
						didNothing = false;
						// Uses a fixed jitter of 0 to 5 ms instead of a quarter of the interval,
						// so errors are polled about every 100 to 105 ms.
						LastUpdateMovement = DateTime.UtcNow + TimeSpan.FromMilliseconds(rand.Next(6));
						GetAllErrors();
						// The start torque calculation runs only during an active movement in
						// forward or backward mode, and only once more than 50 ms have passed
						// since LastMovementSwitch.
						if (MovementActive)
						{
							if ((DateTime.UtcNow - LastMovementSwitch).TotalMilliseconds > 50)
							{
								switch (MovementMode)
								{
									case MovementMode.MoveBackwards:
									case MovementMode.MoveForward:
										DoAnfahrmomentCalculation();
										break;
								}
							}
						}
					}
					// Idle work fills passes in which no timed task was due. With IdleWorkInterval
					// at 5, rand.Next(1) always returns 0, so it runs at most every 5 ms.
					if (didNothing)
					{
						if ((DateTime.UtcNow - LastIdleWork).TotalMilliseconds >= IdleWorkInterval)
						{
							LastIdleWork = DateTime.UtcNow + TimeSpan.FromMilliseconds(rand.Next((int)(0.25 * IdleWorkInterval)));
							DoIdleWork();
						}
					}

				}
				else if (ComStatus == ComStatus.TRYCONNECTION)
				{
					// Stuff what we want to for connection
					var millisecondsSinceLastUpdateConnection = (DateTime.UtcNow - LastUpdateConnection).TotalMilliseconds;
					// A period of zero or less disables connection attempts. Otherwise the next
					// attempt waits at least one full period, measured without jitter.
					if ((UpdateConnectionInterval > 0) && (millisecondsSinceLastUpdateConnection >= UpdateConnectionInterval))
					{
						LastUpdateConnection = DateTime.UtcNow;
						ConnectionAttempts++;
						try
						{
							ComDeviceType foundDevice;

							// Connect returns the detected device type, or NONE on failure.
							if ((foundDevice = Connection.Connect(ConnectInfo.ConnectMethod)) != ComDeviceType.NONE)
							{
								// The detected type replaces the requested method, for example
								// AUTO, so later reconnects use the device that actually answered.
								ConnectInfo.ConnectMethod = foundDevice;
								LogEvent("Connection established", 0, false, LogType.Info, null);

								// ComStatus becomes CONNECTED before OnStartConnection runs, so
								// code called from there already sees IsConnected as true.
								ComStatus = ComStatus.CONNECTED;
								OnStartConnection(true);

							}
							else
							{
								LogEvent("Connection attempt #" + ConnectionAttempts + " failed", (int)LogErrorCodes.ConnectionAttemptFailed, false, LogType.Warn, null);

								// With MaxConnectionAttempts at 3, attempts 1 and 2 only log a
								// warning, and the third failure switches to OFFLINE and stops the
								// connection.
								if (ConnectionAttempts >= MaxConnectionAttempts)
								{
									ComStatus = ComStatus.OFFLINE;
									OnStopConnection(true);

									LogEvent("Maximum attempts reached, going offline", (int)LogErrorCodes.ConnectionLastTryFailed, false, LogType.Error, null);

								}
							}
						}
						catch (Exception e)
						{
							// An exception counts as a failed attempt, and it goes offline under
							// the same attempt limit as a NONE result. Catching it keeps the
							// heartbeat thread alive.
							LogEvent("Connection attempt #" + ConnectionAttempts + " failed", (int)LogErrorCodes.ConnectionAttemptFailed, true, LogType.Warn, e);
							if (ConnectionAttempts >= MaxConnectionAttempts)
							{
								ComStatus = ComStatus.OFFLINE;
								OnStopConnection(true);
								LogEvent("Maximum attempts reached, going offline", (int)LogErrorCodes.ConnectionLastTryFailed, false, LogType.Error, e);

							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs once on the heartbeat thread; InitCompleted is set only after the checks and the
		/// status word subscription are in place.
		/// </summary>
		private void InitializeObjectService()
		{
			CheckObjects();
			// The status word is polled every 250 ms without history; it is the source
			// RALVITIAStatus reads from.
			Subscribe(new SubscriptionRequest() { ComObject = ComObjectType.STATUSWORD, IntervalInMS = 250, SendHistory = false });
			InitCompleted = true;
		}
		#endregion
	}
}

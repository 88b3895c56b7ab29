/*
 * Holds the state of one ObjectService instance: status values, timestamps for periodic work,
 * counters with constant limits, and the connection, thread, UDP client, DHCP server and script
 * engine objects it keeps; volatile fields make writes visible across threads without locks.
 */
using System;
using Item.Ralvitia.ObjectService.ScriptEngine;

namespace Item.Ralvitia.ObjectService
{
    public sealed partial class ObjectService : IObjectService, IDisposable
    {
        /// <summary>
        /// Volatile makes each read see the latest write from any thread, but it does not make a
        /// read-modify-write atomic; this holds for every volatile field here.
        /// </summary>
        private volatile ComStatus _ComStatus;
        private MovementStatus _MovementStatus;
        private MovementMode _MovementMode;
        private string _Name;
        private int _PositionCachePercentage;

        internal const int MAXPOSITIONS = 268;
        private volatile MessfahrtStep MessfahrtState;
        private volatile bool AbortMessfahrt;

        internal string ProjectName;
        internal string ProjectComment;

        private System.Threading.Thread ParametrierThread;
        private volatile bool StopThread;
        private bool InitCompleted;
        /// <summary>
        /// Each of these timestamps is DateTime.MinValue until it is first assigned, so an
        /// elapsed-time check before then sees a very large interval.
        /// </summary>
        private DateTime LastDrehmomentCheck;
        private DateTime LastUpdateConnection;
        private DateTime LastUpdateMovement;
        private DateTime LastSubscriptionUpdate;
        private DateTime LastAlwaysReadUpdate;
        private DateTime LastIdleWork;

        private int ConnectionAttempts;
        private const int MaxConnectionAttempts = 3;

        private int ReadErrors;
        private const int MaxReadErrors = 10;

        private volatile bool IsUpdatingInhibited;

        ParametrierConnection Connection;
        private uint BackupControllerSerial;
        private uint LastConnectedControllerSerial;

        private int NextUpdatedSubscribedComObject;
        private bool SubscribedToTelegram;

        private int DownloadLineCnt;
        private bool VerticalDirection;
        private bool DownloadCancelled;

        private bool MovementActive;

        private double Drehmoment;
        private double Anfahrmoment;
        private double MessfahrtSpeed;
        private int AnfahrmomentTimer;
        private DateTime LastMovementSwitch;
        private double LastActualSpeed;
        private uint LastInputs;
        private double SollDrehmoment;

        private bool DisableBusSystemsAfterReset;

        private int CacheReads;

        private System.Net.Sockets.UdpClient PortChecker;
        private volatile bool UDPServerRunning;

        DHCPServer DHCPServer;

        private ScriptEngine.ScriptEngine ScriptEngine;

        /// <summary>
        /// A bool defaults to false, so a new instance starts out as not disposed.
        /// </summary>
        bool IsDisposed;
    }
}

using System;
using System.IO.Ports;
using System.Text;


namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// Talks to the controller over RS232. Requests are written as they are given; replies end in
    /// CR and are read synchronously with a timeout, because SerialPort.DataReceived never fires
    /// on Mono. ParametrierConnection changes _serialPort.BaudRate directly while probing.
    /// </summary>
    public class SerialCom
    {
        const int DEFAULT_BAUDRATE = 115200;
        const int WRITE_TIMEOUT = 500;

        public SerialPort _serialPort;

        /// <summary>
        /// Characters received after the last CR handed out; the start of the next reply.
        /// </summary>
        private StringBuilder pending = new StringBuilder();
        private byte[] readBuf = new byte[256];

        public SerialCom()
        {
        }

        /// <summary>
        /// Creates the port object with 8 data bits, no parity, one stop bit and no handshake.
        /// No port is opened here.
        /// </summary>
        public void InitSerialPort()
        {
            _serialPort = new SerialPort();
            _serialPort.BaudRate = DEFAULT_BAUDRATE;
            _serialPort.DataBits = 8;
            _serialPort.Parity = Parity.None;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Handshake = Handshake.None;
            _serialPort.Encoding = Encoding.ASCII;
            _serialPort.ReadTimeout = ObjectService.TRANSMISSION_TIMEOUT;
            _serialPort.WriteTimeout = WRITE_TIMEOUT;
        }

        /// <summary>
        /// Opens the named port at the current baud rate. The port already open under that name
        /// stays open and is only cleared; another open port is closed first. Throws when the
        /// port cannot be opened.
        /// </summary>
        public void Open(string port)
        {
            if (_serialPort == null)
                InitSerialPort();

            if (_serialPort.IsOpen)
            {
                if (_serialPort.PortName == port)
                {
                    ClearConnection();
                    return;
                }
                Close();
            }

            _serialPort.PortName = port;
            _serialPort.Open();
            ClearConnection();
        }

        /// <summary>
        /// Closes the port if it is open; never throws.
        /// </summary>
        public void Close()
        {
            pending.Length = 0;
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                    _serialPort.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Discards everything received and not yet read, without waiting.
        /// </summary>
        public void ClearConnection()
        {
            pending.Length = 0;
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                    _serialPort.DiscardInBuffer();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Discards stale input, then writes data. Returns the character count written, or 0 when
        /// the port is not open or the write fails.
        /// </summary>
        public int WriteToSerialPort(string data)
        {
            if (_serialPort == null || !_serialPort.IsOpen || data == null)
                return 0;

            ClearConnection();
            try
            {
                byte[] transferBuffer = Encoding.ASCII.GetBytes(data);
                _serialPort.Write(transferBuffer, 0, transferBuffer.Length);
                return data.Length;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Waits up to the transmission timeout for a reply ending in CR. Returns it in data,
        /// CR included, with its character count; characters after the CR are kept for the next
        /// read. On timeout or error returns 0 and leaves data unchanged.
        /// </summary>
        public int ReadFromSerialPort(ref string data)
        {
            if (_serialPort == null || !_serialPort.IsOpen)
                return 0;

            DateTime deadline = DateTime.UtcNow.AddMilliseconds(ObjectService.TRANSMISSION_TIMEOUT);
            try
            {
                while (true)
                {
                    string reply = TakeLine();
                    if (reply != null)
                    {
                        data = reply;
                        return reply.Length;
                    }

                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0)
                        return 0;

                    _serialPort.ReadTimeout = remaining;
                    int count;
                    try
                    {
                        count = _serialPort.Read(readBuf, 0, readBuf.Length);
                    }
                    catch (TimeoutException)
                    {
                        return 0;
                    }

                    for (int i = 0; i < count; i++)
                    {
                        // 0x00 bytes are dropped, as the other transports crop them; like
                        // Encoding.ASCII, non-ASCII bytes become '?'.
                        if (readBuf[i] != 0)
                            pending.Append(readBuf[i] < 0x80 ? (char)readBuf[i] : '?');
                    }
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Removes and returns the received text up to and including the first CR, or null when
        /// no CR has arrived yet.
        /// </summary>
        private string TakeLine()
        {
            for (int i = 0; i < pending.Length; i++)
            {
                if (pending[i] == '\r')
                {
                    string line = pending.ToString(0, i + 1);
                    pending.Remove(0, i + 1);
                    return line;
                }
            }
            return null;
        }
    }
}

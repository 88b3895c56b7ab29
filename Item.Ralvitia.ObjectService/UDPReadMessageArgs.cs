/*
 * Event data for a received UDP message, holding the message bytes and the endpoint behind
 * read-only properties.
 */
using System;
using System.Net;

namespace Item.Ralvitia.ObjectService
{
	public class UDPReadMessageArgs : EventArgs
	{
		private byte[] m_Data;
		private IPEndPoint m_EndPoint;

		public UDPReadMessageArgs(byte[] message_data, IPEndPoint endpoint)
		{
			m_Data = message_data;
			m_EndPoint = endpoint;
		}

		public byte[] Message
		{
			get { return m_Data; }
		}

		public IPEndPoint Endpoint
		{
			get { return m_EndPoint; }
		}
	}
}

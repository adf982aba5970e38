// Stand-in for the AMP panel's RCON plugin: hands the wire protocol on to the CoreRCON package.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreRCON;
using ModuleShared;

namespace RCONPlugin
{
	public class SourceRconPacket
	{
		public enum PacketType { ResponseValue = 0, ExecCommand = 2 }

		public PacketType Type { get; }
		public string Body { get; }

		public SourceRconPacket(PacketType type, string body)
		{
			this.Type = type;
			this.Body = body;
		}
	}

	public class SourceRconClient
	{
		private RCON connection;

		public event EventHandler<SourceRconPacket> DataReceived;

		public bool StartupCheck { get; private set; }

		public SourceRconClient(ILogger log)
		{
		}

		// Connects and authenticates; throws where the server can't be reached or refuses the password.
		public async Task Connect(IPAddress address, int port, string password, CancellationToken token)
		{
			this.connection = new RCON(address, (ushort)port, password);
			await this.connection.ConnectAsync().WaitAsync(token);
			this.StartupCheck = true;
		}

		// Sends a command and raises DataReceived with the reply.
		public async Task SendMessage(string command)
		{
			var reply = await this.SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.ExecCommand, command));
			if (reply != null)
			{
				this.DataReceived?.Invoke(this, reply);
			}
		}

		// The reply, or null where there is no connection or no reply.
		public async Task<SourceRconPacket> SendMessage(SourceRconPacket packet)
		{
			var connection = this.connection;
			if (connection == null)
			{
				return null;
			}
			try
			{
				return new SourceRconPacket(SourceRconPacket.PacketType.ResponseValue, await connection.SendCommandAsync(packet.Body));
			}
			catch (Exception)
			{
				return null;
			}
		}

		public void Disconnect()
		{
			this.connection?.Dispose();
			this.connection = null;
			this.StartupCheck = false;
		}
	}
}

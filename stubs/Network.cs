// Replacement for the com.torvinex.network layer: the types that src/ uses, doing the real work
// over TCP on this machine (no TLS: useSsl is not acted on). Socket threads only post what they
// read; replies and events reach the project on the engine's frame, from the behaviour that
// SANetwork.Create adds, or from FlushCallsBlocking.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using com.torvinex.network.proto;
using raksha;
using UnityEngine;

namespace com.torvinex.network
{
	public class NetworkConfiguration
	{
		public string host;
		public int port;
		public bool useSsl;
	}

	public enum NetworkState
	{
		Idle,
		Connecting,
		Connected
	}

	public class ConnectionInfo
	{
		public NetworkState State { get; internal set; }
	}

	public enum NetworkCallStatus
	{
		NotRequested,
		Requested,
		ResponseReceived,
		Cancelled
	}

	public enum NetworkCallCancelledReason
	{
		ManualCancel,
		Timeout
	}

	public enum NetworkErrorType
	{
		ConnectionFailed,
		RetriesExhausted
	}

	public interface INetworkCall
	{
		NetworkCallStatus Status { get; }
		NetworkCallCancelledReason CancelledReason { get; }
		void Cancel();
		void Cancel(NetworkCallCancelledReason reason);
	}

	public interface NetworkListener
	{
		void OnNetworkConnected();
		void OnNetworkDisconnected();
	}

	public class NetworkResponse
	{
		public ServerClientMessageHeader header;
		public byte[] payload;
	}

	public interface INetworkResponseListener
	{
		int TimeoutMilliseconds { get; }
		void OnNetworkResponse(NetworkResponse response);
	}

	public interface INetwork : IDisposable
	{
		ConnectionInfo ConnectionInfo { get; }
		int NumberOfRequestsInQueue { get; }
		NetworkListener NetworkListener { get; set; }
		Action<NetworkErrorType> OnFatalError { get; set; }
		event Action<DateTime> OnNetworkConnectedAfterRetry;
		void Connect();
		INetworkCall Send(ClientServerMessageHeader header, byte[] payload, INetworkResponseListener listener);
		void FlushCallsBlocking(float seconds, bool unused);
		void Pause();
		void Resume();
		void Disconnect();
	}

	/// <summary>
	/// A frame: the header's length and the payload's length (0: none), big-endian, then both.
	/// </summary>
	public static class Framing
	{
		public static byte[] Frame(byte[] header, byte[] payload) {
			payload = payload ?? new byte[0];
			var frame = new byte[8 + header.Length + payload.Length];
			BinaryPrimitives.WriteInt32BigEndian(frame, header.Length);
			BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(4), payload.Length);
			header.CopyTo(frame, 8);
			payload.CopyTo(frame, 8 + header.Length);
			return frame;
		}

		/// <summary>
		/// Blocks until a whole frame is read; false when the stream ends before one begins.
		/// </summary>
		public static bool Read(Stream stream, out byte[] header, out byte[] payload) {
			header = payload = null;
			var lengths = new byte[8];
			if(stream.ReadAtLeast(lengths, 8, false) < 8) {
				return false;
			}
			header = new byte[BinaryPrimitives.ReadInt32BigEndian(lengths)];
			stream.ReadExactly(header);
			var size = BinaryPrimitives.ReadInt32BigEndian(lengths.AsSpan(4));
			if(size > 0) {
				payload = new byte[size];
				stream.ReadExactly(payload);
			}
			return true;
		}
	}

	public class SANetwork : INetwork
	{
		private const int DefaultTimeoutMs = 10000;
		private const int Retries = 5;
		private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);

		private readonly NetworkConfiguration config;
		private readonly GameObject deliverer = new GameObject("SANetwork");
		// Filled by the socket threads, emptied on the engine's thread.
		private readonly BlockingCollection<Action> inbox = new BlockingCollection<Action>();
		private readonly Dictionary<string, Call> calls = new Dictionary<string, Call>();
		private TcpClient client;
		// Attempts left after the current one while retrying; -1 when not retrying.
		private int retriesLeft = -1;
		private DateTime? retryAt;
		private DateTime lastMessageReceived;

		public ConnectionInfo ConnectionInfo { get; } = new ConnectionInfo();
		public int NumberOfRequestsInQueue { get { return calls.Count; } }
		public NetworkListener NetworkListener { get; set; }
		public Action<NetworkErrorType> OnFatalError { get; set; }
		public event Action<DateTime> OnNetworkConnectedAfterRetry;

		private SANetwork(NetworkConfiguration config) {
			this.config = config;
			deliverer.AddComponent<Deliverer>().network = this;
		}

		public static INetwork Create(NetworkConfiguration config) {
			return new SANetwork(config);
		}

		public void Connect() {
			Open();
		}

		public void Resume() {
			Open();
		}

		public void Pause() {
			Close();
		}

		public void Disconnect() {
			Close();
			if(NetworkListener != null) {
				NetworkListener.OnNetworkDisconnected();
			}
		}

		public void Dispose() {
			Close();
			UnityEngine.Object.Destroy(deliverer);
		}

		/// <summary>
		/// Writes the frame at once when connected, else holds it until the connection is up.
		/// </summary>
		public INetworkCall Send(ClientServerMessageHeader header, byte[] payload, INetworkResponseListener listener) {
			var timeoutMs = listener.TimeoutMilliseconds > 0 ? listener.TimeoutMilliseconds : DefaultTimeoutMs;
			var call = new Call(this, header.tokenid, listener, DateTime.UtcNow.AddMilliseconds(timeoutMs));
			call.frame = Framing.Frame(header.ToBytes(), payload);
			calls[call.token] = call;
			if(ConnectionInfo.State == NetworkState.Connected) {
				Write(call);
			}
			return call;
		}

		public void FlushCallsBlocking(float seconds, bool unused) {
			var until = DateTime.UtcNow.AddSeconds(seconds);
			int leftMs;
			while(calls.Count > 0 && (leftMs = (int)(until - DateTime.UtcNow).TotalMilliseconds) > 0) {
				Pump(Math.Min(leftMs, 50));
			}
		}

		internal void Update() {
			Pump(0);
		}

		private void Pump(int waitMs) {
			Action next;
			if(inbox.TryTake(out next, waitMs)) {
				do {
					next();
				} while(inbox.TryTake(out next));
			}
			if(retryAt <= DateTime.UtcNow) {
				retryAt = null;
				Open();
			}
			var now = DateTime.UtcNow;
			foreach(var call in calls.Values.Where(c => c.deadline <= now).ToList()) {
				call.Cancel(NetworkCallCancelledReason.Timeout);
				var header = new ServerClientMessageHeader { tokenid = call.token, status = ResponseStatus.Timeout };
				call.listener.OnNetworkResponse(new NetworkResponse { header = header });
			}
		}

		private void Open() {
			if(client != null) {
				client.Close();
			}
			var opened = client = new TcpClient();
			ConnectionInfo.State = NetworkState.Connecting;
			new Thread(() => Run(opened)) { IsBackground = true }.Start();
		}

		private void Close() {
			if(client != null) {
				client.Close();
				client = null;
			}
			retriesLeft = -1;
			retryAt = null;
			ConnectionInfo.State = NetworkState.Idle;
		}

		// The socket thread: events from a client that was closed since are ignored on delivery.
		private void Run(TcpClient opened) {
			try {
				opened.Connect(config.host, config.port);
			} catch(Exception) {
				inbox.Add(() => OnConnectFailed(opened));
				return;
			}
			inbox.Add(() => OnConnected(opened));
			try {
				byte[] header, payload;
				while(Framing.Read(opened.GetStream(), out header, out payload)) {
					var response = new NetworkResponse { header = ProtoInput.FromBytes<ServerClientMessageHeader>(header), payload = payload };
					inbox.Add(() => OnReceived(opened, response));
				}
			} catch(Exception) {
			}
			inbox.Add(() => OnDropped(opened));
		}

		private void OnConnected(TcpClient opened) {
			if(opened != client) {
				return;
			}
			ConnectionInfo.State = NetworkState.Connected;
			foreach(var call in calls.Values.Where(c => c.frame != null).ToList()) {
				Write(call);
			}
			if(retriesLeft < 0) {
				if(NetworkListener != null) {
					NetworkListener.OnNetworkConnected();
				}
			} else {
				retriesLeft = -1;
				if(OnNetworkConnectedAfterRetry != null) {
					OnNetworkConnectedAfterRetry(lastMessageReceived);
				}
			}
		}

		private void OnConnectFailed(TcpClient opened) {
			if(opened != client) {
				return;
			}
			client = null;
			if(retriesLeft > 0) {
				--retriesLeft;
				retryAt = DateTime.UtcNow + RetryDelay;
				return;
			}
			var error = retriesLeft == 0 ? NetworkErrorType.RetriesExhausted : NetworkErrorType.ConnectionFailed;
			Close();
			if(OnFatalError != null) {
				OnFatalError(error);
			}
		}

		// The connection dropped without Disconnect or Pause: retry a bounded number of times.
		private void OnDropped(TcpClient opened) {
			if(opened != client) {
				return;
			}
			client.Close();
			client = null;
			ConnectionInfo.State = NetworkState.Connecting;
			retriesLeft = Retries - 1;
			retryAt = DateTime.UtcNow + RetryDelay;
			if(NetworkListener != null) {
				NetworkListener.OnNetworkDisconnected();
			}
		}

		private void OnReceived(TcpClient opened, NetworkResponse response) {
			if(opened != client) {
				return;
			}
			lastMessageReceived = DateTime.UtcNow;
			Call call;
			if(calls.TryGetValue(response.header.tokenid, out call)) {
				calls.Remove(call.token);
				call.Status = NetworkCallStatus.ResponseReceived;
				call.listener.OnNetworkResponse(response);
			}
		}

		private void Write(Call call) {
			try {
				client.GetStream().Write(call.frame);
				call.frame = null;
			} catch(Exception) {
				// The socket thread sees the drop; the frame waits for the next connection.
			}
		}

		private class Call : INetworkCall
		{
			private readonly SANetwork network;
			internal readonly string token;
			internal readonly INetworkResponseListener listener;
			internal readonly DateTime deadline;
			// The frame still to be written, null once it is sent.
			internal byte[] frame;

			internal Call(SANetwork network, string token, INetworkResponseListener listener, DateTime deadline) {
				this.network = network;
				this.token = token;
				this.listener = listener;
				this.deadline = deadline;
			}

			public NetworkCallStatus Status { get; internal set; } = NetworkCallStatus.Requested;
			public NetworkCallCancelledReason CancelledReason { get; private set; }

			public void Cancel() {
				Cancel(NetworkCallCancelledReason.ManualCancel);
			}

			public void Cancel(NetworkCallCancelledReason reason) {
				Status = NetworkCallStatus.Cancelled;
				CancelledReason = reason;
				network.calls.Remove(token);
			}
		}

		private class Deliverer : MonoBehaviour
		{
			internal SANetwork network;

			private void Update() {
				network.Update();
			}
		}
	}
}

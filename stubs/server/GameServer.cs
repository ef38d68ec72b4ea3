// Stand-in for the game's server, which is not rebuilt here: it listens on the loopback address,
// echoes each batch back as a BatchResponse (or sends a test's own reply), and answers a message
// with no payload, the reconnect ping, with a header alone.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.torvinex.network;
using com.torvinex.network.proto;
using com.torvinex.rpc;
using raksha;

public class GameServer
{
	private readonly TcpListener listener;
	private readonly List<TcpClient> connections = new List<TcpClient>();

	/// <summary>
	/// Each message received: its header, and its batch (null for a message with no payload).
	/// </summary>
	public readonly ConcurrentQueue<(ClientServerMessageHeader header, BatchRequest batch)> Received = new ConcurrentQueue<(ClientServerMessageHeader, BatchRequest)>();

	/// <summary>
	/// A reply in place of the echo; a null reply sends no answer at all.
	/// </summary>
	public Func<ClientServerMessageHeader, BatchRequest, BatchResponse> Reply = (header, batch) => Echo(batch);

	public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

	/// <summary>
	/// Starts listening on the loopback address at port; 0 picks a free one.
	/// </summary>
	public GameServer(int port) {
		listener = new TcpListener(IPAddress.Loopback, port);
		listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		listener.Start();
		new Thread(Accept) { IsBackground = true }.Start();
	}

	public static BatchResponse Echo(BatchRequest batch) {
		var reply = new BatchResponse { id = batch.id, serverTime = ServerTime.NowMs, batchHeader = batch.batchHeader };
		reply.responses = Array.ConvertAll(batch.requests, r => new Response { id = r.id, rpcType = r.rpcType, header = r.header, body = r.body });
		return reply;
	}

	public void Stop() {
		listener.Stop();
		lock(connections) {
			connections.ForEach(c => c.Close());
		}
	}

	private void Accept() {
		try {
			while(true) {
				var connection = listener.AcceptTcpClient();
				lock(connections) {
					connections.Add(connection);
				}
				new Thread(() => Serve(connection)) { IsBackground = true }.Start();
			}
		} catch(Exception) {
			// Stopped, even before this thread began to accept.
		}
	}

	private void Serve(TcpClient connection) {
		using(connection) {
			try {
				var stream = connection.GetStream();
				byte[] headerBytes, payload;
				while(Framing.Read(stream, out headerBytes, out payload)) {
					var header = ProtoInput.FromBytes<ClientServerMessageHeader>(headerBytes);
					var batch = payload != null ? ProtoInput.FromBytes<BatchRequest>(payload) : null;
					Received.Enqueue((header, batch));
					Console.WriteLine("service=" + header.service + " tokenid=" + header.tokenid + " ticket=" + header.authentication
						+ (batch != null ? " batch=" + batch.id + " requests=" + batch.requests.Length : ""));
					var reply = batch != null ? Reply(header, batch) : null;
					if(batch == null || reply != null) {
						var replyHeader = new ServerClientMessageHeader { tokenid = header.tokenid, status = ResponseStatus.OK };
						stream.Write(Framing.Frame(replyHeader.ToBytes(), reply != null ? reply.ToBytes() : null));
					}
				}
			} catch(Exception) {
				// The connection was closed.
			}
		}
	}

	public static void Main(string[] args) {
		var server = new GameServer(args.Length > 0 ? int.Parse(args[0]) : 0);
		Console.WriteLine("listening on 127.0.0.1:" + server.Port);
		Thread.Sleep(Timeout.Infinite);
	}
}

/*
 * Unity component that owns the network connection and the registered services. Create builds it
 * on a GameObject, and Setup must run once before Register attaches services. Connect then opens
 * the network, and the services are updated each frame only once a network exists. Services build
 * headers through CreateClientServerHeader and hand bytes to Send. Network events and application
 * pause are forwarded to the handler and the services.
 */
using System.Collections.Generic;
using System;
using com.torvinex.network;
using UnityEngine;
using raksha;

namespace com.torvinex.rpc
{
	using com.torvinex.network.proto;
	public class RpcServices : MonoBehaviour, NetworkListener
	{
		public const string LOG_CH = "comms";

		public AuthTicket Authentication;

		private List<IRpcService> services = new List<IRpcService>();
		private byte[] blankBytes = new byte[]{};

		#region Accessors
		
		public RpcServicesConfig Config {get; private set;}
		public IRpcServicesHandler Handler {get; private set;}
		public INetwork network {get; private set;}
		public bool HasNetwork { get { return network != null; } }
		public bool HasConnection { get { return network != null && network.ConnectionInfo.State != NetworkState.Idle; } }
		public bool Connected { get { return network != null && network.ConnectionInfo.State == NetworkState.Connected; } }
		public bool Sending { get { return network != null && network.NumberOfRequestsInQueue > 0; } }
		#endregion

		/// <summary>
		/// Static, so token ids keep increasing across all instances.
		/// </summary>
		private static int globalSeqId = 0;

		/// <summary>
		/// Without a supplied GameObject it creates one that survives scene loads.
		/// </summary>
		public static RpcServices Create (RpcServicesConfig config, IRpcServicesHandler handler, GameObject gameObject = null) {
			if(!gameObject) {
				gameObject = new GameObject("RpcService");
				UnityEngine.Object.DontDestroyOnLoad(gameObject);
			}
			RpcServices instance = gameObject.AddComponent<RpcServices>();
			instance.Setup(config, handler);
			return instance;
		}

		/// <summary>
		/// A second call throws, since Config is already set.
		/// </summary>
		public virtual void Setup(RpcServicesConfig config, IRpcServicesHandler handler) {
			if(Config != null) {
				throw new Exception("RpcServices was already Setup.");
			}
			if(config == null) {
				throw new ArgumentNullException("config");
			}
			if(handler == null) {
				throw new ArgumentNullException("handler");
			}
			Config = config;
			Handler = handler;
		}

		public void Register(IRpcService service) {
			if(Config == null) {
				throw new Exception("RpcServices must be setup first before Registering a service.");
			}
			if(service == null) {
				throw new ArgumentNullException("service");
			}
			// Only one service per exact runtime type; GetService compares types exactly, so a
			// subclass does not match its base.
			if(GetService(service.GetType()) != null) {
				throw new Exception("Service already registered. "+service.GetType().FullName);
			}
			services.Add (service);
			service.Parent = this;
		}

		public IRpcService GetService(Type type) {
			return services.Find(s=> s.GetType() == type);
		}

		public T GetService<T>() where T: class, IRpcService {
			var type = typeof(T);
			return services.Find(s=> s.GetType() == type) as T;
		}
		
		/// <summary>
		/// The network object is created even in mocked mode, which enables service updates, but
		/// Connect is only called on it when not mocked.
		/// </summary>
		public void Connect() {
			if(network == null) {
                network = SANetwork.Create(Config.NetConfig);
                this.network.NetworkListener = this;
				network.OnFatalError = this.HandleNetworkError;
				this.network.OnNetworkConnectedAfterRetry += this.OnNetworkConnectedAfterRetry;
			}
			if(!Config.Mocked) {
				Logger.InfoCh(RpcServices.LOG_CH,"Network connect "+this.Config.NetConfig.host+" : "+this.Config.NetConfig.port+", useSsl: "+this.Config.NetConfig.useSsl);
                this.network.Connect();
			}
		}

		/// <summary>
		/// Services flush their queues first so those batches are in the network before the
		/// blocking flush; a negative value uses the config default.
		/// </summary>
		public void Pause(float secondsGivenToFlush = -1) {
			if(network != null) {
				services.ForEach(s=>s.OnPause());

				this.network.FlushCallsBlocking (secondsGivenToFlush >= 0 ? secondsGivenToFlush : Config.DefaultSecondsGivenToPause, false);
				this.network.Pause ();
			}
		}
		
		public void Resume() {
			if(network != null) {
				this.network.Resume();

				services.ForEach(s=>s.OnResume());
			}
		}
		
		/// <summary>
		/// Any exception while flushing or disconnecting is logged as a warning rather than thrown.
		/// </summary>
		public void Disconnect(float secondsGivenToFlush) {
			if(network != null) {
				try {
					this.network.FlushCallsBlocking(secondsGivenToFlush, false);
					network.Disconnect();
					Logger.InfoCh(LOG_CH, this.GetHashCode(), "Network stopped");
				} catch(Exception e) {
					Logger.WarnCh(LOG_CH, this.GetHashCode(), "Network not cleanly stopped", e);
				}
			}
		}
		
		public void OnNetworkConnected ()
		{
			Handler.OnNetworkConnected();
		}
		
		
		public void OnNetworkDisconnected ()
		{
			Handler.OnNetworkDisconnected();
			Logger.InfoCh(LOG_CH, "Network disconnected.");
		}
		
		private void HandleNetworkError (NetworkErrorType errorType)
		{
			Handler.OnNetworkError(errorType);
		}

		/// <summary>
		/// After a reconnect, sends an empty ping message with no response callback.
		/// </summary>
		private void OnNetworkConnectedAfterRetry(DateTime lastMessageReceiveTime) {
			var header = CreateClientServerHeader();
			header.service = "ping";
			header.tokenid = "ping";
			Send(header, blankBytes, null);
		}

		private void Update() {
			if(HasNetwork) {
				services.ForEach(s=>s.Update());
			}
		}

		/// <summary>
		/// Pause uses -1, so the configured default flush time applies.
		/// </summary>
		private void OnApplicationPause(bool pauseStatus) {
			if(Config.AutoPauseResume) {
				if(pauseStatus) {
					this.Pause(-1);
				} else {
					this.Resume();
				}
			}
		}

		private void OnDestroy() {
			if(this.network != null) {
				this.network.Dispose();
				this.network = null;
			}
		}

		
		public ClientServerMessageHeader CreateClientServerHeader(){
			var header = new ClientServerMessageHeader ();
            header.version = Handler.AppVersion;
            header.supportsCompression = true;
			switch(Application.platform) {
				case RuntimePlatform.Android:
					header.platform = Platform.Android;
					break;
				case RuntimePlatform.IPhonePlayer:
					header.platform = Platform.iOS;
					break;
				case RuntimePlatform.WebGLPlayer:
					header.platform = Platform.Mac;
					break;
				case RuntimePlatform.WP8Player:
					header.platform = Platform.Windows;
					break;
				default:
					header.platform = Platform.UnknownPlatform;
					break;
			}

			// The token is the counter, a dash, then minute, second and millisecond joined with no
			// separator, for example call 7 at 5 minutes, 3 seconds and 42 ms gives "7-5342".
			var now = DateTime.Now;
            globalSeqId++;
            header.tokenid = globalSeqId + "-" + now.Minute+now.Second+now.Millisecond;
			
			if (Authentication != null) {
				header.authentication = Authentication.Ticket;
				header.clide = Authentication.Clide;
			}

			// The handler runs last, so it can overwrite any field set above.
			Handler.PopulateClientServerHeader (header);
			return header;
		}
		
        /// <summary>
        /// Returns null without a network, so callers may get a null call status.
        /// </summary>
        public INetworkCall Send (ClientServerMessageHeader header, byte[] bytes, Action<NetworkResponse> callback, int timeoutMs = 0)
        {
            return network != null ? network.Send(header, bytes, new ResponseListener(callback, timeoutMs)) : null;
		}

		/// <summary>
		/// Adapts the callback to the network listener and carries the per-call timeout in
		/// milliseconds; a null callback is ignored.
		/// </summary>
		private class ResponseListener : INetworkResponseListener
		{
			private readonly Action<NetworkResponse> onResponse;

			public ResponseListener(Action<NetworkResponse> onResponse, int timeoutMs){
				this.onResponse = onResponse;
				TimeoutMilliseconds = timeoutMs;
			}

			public int TimeoutMilliseconds {
				get;
				private set;
			}

			public void OnNetworkResponse (NetworkResponse response)
			{
				if(onResponse != null) {
					onResponse(response);
				}
			}
		}
	}
}

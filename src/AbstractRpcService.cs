/*
 * Queues commands, packs their encoded requests into numbered batches and matches batch responses
 * back to the commands. Queue and Execute both go through ProcessCmd, which runs ExecCmd to build
 * each Request. The Request waits in requestsQueue and its command is kept in reqIdToCommand.
 * FlushInternal sends the pending requests as one BatchRequest and records its request ids in
 * batchToReqIds. OnResponse then hands each Response to its command, and gives requests left
 * unanswered an error. Flushing happens right away, on the next frame, after a delay, or once more
 * than FlushAuditsAtCount requests are waiting.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;

namespace com.torvinex.rpc
{
	using network.proto;
    using network;
    using raksha;

    public abstract class AbstractRpcService<BatchReqHeader, BatchRespHeader,
                                                ReqHeader, RespHeader> : IRpcService
        where BatchReqHeader : ProtoItem, new ()
        where BatchRespHeader : ProtoItem
        where ReqHeader : ProtoItem
        where RespHeader : ProtoItem
    {
        /// <summary>
        /// Invoked at the start of every flush attempt, even when nothing is queued.
        /// </summary>
        public Action PreFlush;

		/// <summary>
		/// Shared counter for both batch ids and request ids, so within one service no two of them
		/// share a number.
		/// </summary>
		private int rpcSequenceId = 0;

		/// <summary>
		/// Gets the name of the service.
		/// </summary>
		/// <value>The name of the service.</value>
		public abstract string ServiceName {get;}
		public RpcServices Parent {get;set;}
		public int NumRequestsQueued {get{return requestsQueue.Count;}}
		
		/// <summary>
		/// Seconds a queued request may wait before Update flushes it.
		/// </summary>
		public float FlushAuditDelaySeconds = 5;
		/// <summary>
		/// Flush happens when the queue holds more than this, so at 10 the eleventh request
		/// triggers it.
		/// </summary>
		public float FlushAuditsAtCount = 10;
		
        private readonly List<IAuditCommand> cmdQueue = new List<IAuditCommand>();
		private readonly List<Request> requestsQueue = new List<Request>();
		/// <summary>
		/// Pending commands by request id; an entry is removed when the matching response or an
		/// error reaches its command.
		/// </summary>
		private readonly Dictionary<int, INetworkCommand> reqIdToCommand = new Dictionary<int, INetworkCommand>();
		/// <summary>
		/// Request ids still expected back for each sent batch id.
		/// </summary>
		private readonly Dictionary<int, List<int>> batchToReqIds = new Dictionary<int, List<int>>();

		/// <summary>
		/// Re-entrancy guard; a command queued while another is being executed is appended and
		/// handled by the running loop.
		/// </summary>
		private bool processingCmd = false;
		/// <summary>
		/// -1 means no frame-based flush; 1 is set for NextFrame commands and the next Update
		/// counts it down to 0 and flushes.
		/// </summary>
		private int framesUntilFlush = -1;
		/// <summary>
		/// Countdown for the delayed flush; 0 or less means it is not yet running.
		/// </summary>
		private float timeToAutoFlush = 0;
		/// <summary>
		/// Smallest positive custom timeout among audits queued since the last Flush; 0 means none.
		/// </summary>
		private float auditsCustomTimeoutSecs = 0;
		
		public static INetworkLogger NetworkLogger = null;
		
		public virtual void OnResume(){
		}

		public virtual void OnPause(){
			Flush();
		}

		/// <summary>
		/// With the default 5 seconds, the first Update after a request is queued resets the timer
		/// to 5, and each frame subtracts its delta time. The queue is flushed when the timer runs
		/// out, or sooner if a NextFrame command set the frame counter.
		/// </summary>
		public virtual void Update() {
			if(requestsQueue.Count > 0) {
				if(this.framesUntilFlush > 0) {
					--this.framesUntilFlush;
				}
				if(this.timeToAutoFlush <= 0) {
					this.timeToAutoFlush = this.FlushAuditDelaySeconds;
				}
				this.timeToAutoFlush -= Time.deltaTime;
				if(this.timeToAutoFlush <= 0 || this.framesUntilFlush == 0) {
					Flush();
				}
			}
		}

		protected virtual void PopulateClientServerHeader(ClientServerMessageHeader header) {
            header.service = ServiceName;
        }

		protected virtual bool ReceiveServerClientHeader(ServerClientMessageHeader header) {
			return this.Parent.Handler.ReceiveServerClientHeader(header);
		}

        [Obsolete("Use PopulatePreRequestHeader(ReqHeader header, IAuditCommand cmd) instead")]
        protected virtual void PopulatePreRequestHeader(ReqHeader header) {
        }

        [Obsolete("Use PopulatePostRequestHeader(ReqHeader header, IAuditCommand cmd) instead")]
        protected virtual void PopulatePostRequestHeader(ReqHeader header) {
        }

        /// <summary>
        /// By default forwards to the one-argument overload, so subclasses that override only the
        /// obsolete form are still called.
        /// </summary>
        protected virtual void PopulatePreRequestHeader(ReqHeader header, IAuditCommand cmd) {
            this.PopulatePreRequestHeader(header);
        }

        protected virtual void PopulatePostRequestHeader(ReqHeader header, IAuditCommand cmd) {
            this.PopulatePostRequestHeader(header);
        }

        /// <summary>
        /// Takes the next sequence id as the batch id, which is what BatchResponse.id is matched
        /// against.
        /// </summary>
        public virtual void PopulateBatchRequest(BatchRequest batch) {
			batch.id = ++rpcSequenceId;
			batch.timestamp = ServerTime.NowMs;
            if(this.Parent.Handler != null) {
                batch.clientVersion = this.Parent.Handler.AppVersion;
            }
            var batchHeader = new BatchReqHeader();
            PopulateBatchRequestHeader(batchHeader);
            batch.batchHeader = batchHeader.ToBytes();
        }

        protected abstract void PopulateBatchRequestHeader(BatchReqHeader header);

        /// <summary>
        /// Receives the batch response header.
        /// </summary>
        /// <returns><c>true</c>, if batch response header was receivedd, <c>false</c> otherwise.</returns>
        /// <param name="header">Header.</param>
        protected abstract bool ReceivedBatchResponseHeader(BatchRespHeader header);
        public virtual void ReceivedBatchRespError(RpcError error) {
			this.Parent.Handler.ReceivedUnhandledError (error);
		}

		/// <summary>
		/// Receives the response header.
		/// </summary>
		/// <returns><c>true</c>, if response header was received, <c>false</c> otherwise.</returns>
		/// <param name="header">Header.</param>
		protected abstract bool ReceivedResponseHeader(RespHeader header);

		/// <summary>
		/// Keeps the smallest positive timeout, for example audits asking for 8 and then 3 seconds
		/// leave 3, which the next Flush uses and then clears.
		/// </summary>
		public virtual void Queue(IAuditCommand cmd) {
			var customTimeout = cmd.CustomTimeoutSeconds;
			if(customTimeout > 0) {
				if(this.auditsCustomTimeoutSecs > 0) {
					this.auditsCustomTimeoutSecs = Mathf.Min(this.auditsCustomTimeoutSecs, customTimeout);
				} else {
					this.auditsCustomTimeoutSecs = customTimeout;
				}
			}
			this.ProcessCmd(cmd);
		}
		
		/// <summary>
		/// Rejects a command whose call has left NotRequested, so it cannot be sent twice.
		/// </summary>
		public virtual void Execute(IRpcCommand cmd) {
			if(cmd == null) {
				throw new ArgumentNullException("cmd");
			}
			if(cmd.CallStatus != null && cmd.CallStatus.Status != NetworkCallStatus.NotRequested) {
				throw new Exception("Command already in call queue.");
			}
			this.ProcessCmd(cmd);
		}

		/// <summary>
		/// Runs on the parent MonoBehaviour's coroutine runner; the returned coroutine ends when
		/// the response has arrived.
		/// </summary>
		public virtual Coroutine ExecuteCoroutine(IRpcCommand cmd) {
            cmd.Service = this;
			return Parent.StartCoroutine(cmd.CoroutineExecution(Execute));
		}

		/// <summary>
		/// Drains cmdQueue in order; the removal is in a finally block so a throwing command does
		/// not block the ones behind it, and the guard is reset even when an exception escapes.
		/// </summary>
		private void ProcessCmd(IAuditCommand command) {
			cmdQueue.Add(command);
			if(this.processingCmd) {
				return;
			}
			this.processingCmd = true;
			try {
				while(cmdQueue.Count > 0) {
					try {
						this.ExecCmd(cmdQueue[0]);
					} finally {
						// The command is removed after it runs, or throws, so it stays at index 0
						// while executing.
						cmdQueue.RemoveAt(0);
					}
					if(requestsQueue.Count > FlushAuditsAtCount) {
						this.Flush();
					}
				}
			} finally {
				this.processingCmd = false;
			}
		}
		
		/// <summary>
		/// Builds one Request. The pre-header hook runs before the body is created and the
		/// post-header hook after, so it can see state set while filling the body. A null body
		/// still uses up an id but nothing is queued or mapped.
		/// </summary>
		private void ExecCmd(IAuditCommand cmd) {
			if(cmd == null) {
				return;
			}

            cmd.Service = this;
            
			var reqHeader = Activator.CreateInstance<ReqHeader>();
			this.PopulatePreRequestHeader(reqHeader, cmd);
			
			var req = new Request();
			req.id = ++this.rpcSequenceId;
			req.rpcType = cmd.RpcTypeCode;
			var body = cmd.GetRequestBody();

			this.PopulatePostRequestHeader(reqHeader, cmd);
			
			if(body != null) {
				req.header = reqHeader.ToBytes();
				req.body = body.ToBytes();

                if(NetworkLogger != null) {
                    NetworkLogger.LogExecCmd(this, cmd, req, reqHeader, body);
                }

				// In mocked mode nothing is queued or mapped; the command is marked received at
				// once and answered by its own HandleMocked.
				if(!Parent.Config.Mocked) {
					this.requestsQueue.Add(req);
				}
				if(Parent.Config.Mocked) {
					cmd.CallStatus = new MockedNetworkCall();
					cmd.HandleMocked();
				} else {
					this.reqIdToCommand[req.id] = cmd;
                    var rpcCmd = cmd as IRpcCommand;
                    // Only IRpcCommand carries a FlushMode; plain audit commands wait for the
                    // timer, the count limit or an explicit Flush.
                    if(rpcCmd != null) {
                        if(rpcCmd.FlushMode == FlushMode.Immediate) {
                            this.FlushInternal(rpcCmd.CustomTimeoutSeconds);
                        } else if(rpcCmd.FlushMode == FlushMode.NextFrame) {
                            this.framesUntilFlush = 1;
                        }
                    }
				}
			}
		}

		/// <summary>
		/// Sends with the collected audit timeout, then clears it for the next round of audits.
		/// </summary>
		public void Flush() {
			this.FlushInternal(this.auditsCustomTimeoutSecs);
			this.auditsCustomTimeoutSecs = 0;
		}

		/// <summary>
		/// Timeout seconds become milliseconds for Send, so 3 becomes 3000 and 0 passes 0.
		/// </summary>
		private void FlushInternal(float customTimeoutSeconds) {
            if(PreFlush != null) {
                PreFlush();
            }
            if(requestsQueue.Count > 0) {
				// Clears both pending flush triggers since the queue is about to be emptied.
				this.timeToAutoFlush = 0;
				this.framesUntilFlush = -1;
				var batch = new BatchRequest();

				batch.authenticationTicket = this.Parent.Authentication != null ? this.Parent.Authentication.Ticket : null;
				this.PopulateBatchRequest(batch);
				batch.requests = requestsQueue.ToArray();
				// Only ids that still have a mapped command are recorded, as these are the ones
				// that need a response or an error.
				this.batchToReqIds[batch.id] = requestsQueue.ConvertAll(r=>r.id).FindAll(id=>this.reqIdToCommand.ContainsKey(id));
				requestsQueue.Clear();
				
				var header = Parent.CreateClientServerHeader ();
				this.PopulateClientServerHeader(header);

                if(NetworkLogger != null) {
                    NetworkLogger.LogFlushingBatch(this, header, batch);
                }

                // Every command in the batch gets the same network call as its status, which is
                // null when the parent has no network.
                var networkCall = Parent.Send (header, batch.ToBytes (), OnResponse, (int)(customTimeoutSeconds * 1000));
                foreach(var req in batch.requests) {
					INetworkCommand netCmd;
					if(this.reqIdToCommand.TryGetValue(req.id, out netCmd)) {
						netCmd.CallStatus = networkCall;
					}
				}
			}
		}

		/// <summary>
		/// A rejected server header drops the whole response without touching any command.
		/// </summary>
		private void OnResponse (NetworkResponse networkResp) {

			if (!ReceiveServerClientHeader (networkResp.header)) {
				return;
			}

			if (networkResp.payload != null) {
                var batchResp = ProtoInput.FromBytes<BatchResponse> (networkResp.payload);
				if(batchResp.error != null) {
					this.ReceivedBatchRespError(batchResp.error);
					ReportMissingRequests(batchResp, batchResp.error);
				} else {
					this.ProcessBatchResp(batchResp);
				}
			} else {
				Logger.WarnCh(RpcServices.LOG_CH, "Missing payload from NetworkResponse", "token=", networkResp.header != null ? networkResp.header.tokenid : "NULL", "status=", networkResp.header != null ? networkResp.header.status.ToString() : "NULL", "version=", networkResp.header != null ? networkResp.header.version : "NULL");
			}
		}
		
		/// <summary>
		/// A batch-level error is given to every command of the batch still registered, and their
		/// mappings and the batch entry are removed.
		/// </summary>
		private void ReportMissingRequests(BatchResponse batchResp, RpcError rpcError) {
			List<int> reqIds;
			if(batchToReqIds.TryGetValue(batchResp.id, out reqIds)) {
				batchToReqIds.Remove(batchResp.id);
				for(int i=0; i<reqIds.Count; ++i) {
					var reqId = reqIds[i];
					var rpc = Rpc(reqId);
					reqIdToCommand.Remove(reqId);
					if(rpc != null) {
						rpc.ReceivedError(rpcError);
					}
				}
			}
		}

        /// <summary>
        /// A serverTimeMsOffset of 0 is taken as never set, so the first value is always taken;
        /// later values only move the clock forward.
        /// </summary>
        public virtual void SetServerTime(BatchResponse batchResp) {
            // Server time
            if(batchResp.serverTime > 0) {
                var serverTime = ServerTime.Instance;
                if(serverTime.serverTimeMsOffset == 0 || serverTime.GetCurrentTimeLongMs() < batchResp.serverTime) {
                    // only update server time if its forward.
                    serverTime.SetCurrentTime(batchResp.serverTime);
                }
            }
        }

		/// <summary>
		/// A rejected batch header stops processing before any response is delivered.
		/// </summary>
		private void ProcessBatchResp(BatchResponse batchResp) {
            SetServerTime(batchResp);

			if(batchResp.batchHeader != null) {
				var respHeader = ProtoInput.FromBytes<BatchRespHeader>(batchResp.batchHeader);
				if(!this.ReceivedBatchResponseHeader(respHeader)) {
					return;
				}
			}

			List<int> reqIds;
			if(batchToReqIds.TryGetValue(batchResp.id, out reqIds)) {
				batchToReqIds.Remove(batchResp.id);
			}

			// Each answered id is removed from the expected list. If a command's handler returns
			// false the loop stops, and the ids still listed, including those for responses not
			// yet reached, get an error below.
			for(int i=0, imax = batchResp.responses.Length; i<imax; ++i) {
				var resp = batchResp.responses[i];
				if(resp != null) {
					if(reqIds != null) {
						reqIds.Remove(resp.id);
					}
					if(!this.ProcessResponse(resp)) {
						break;
					}
				}
			}
			if(reqIds != null) {
				for(int i=0; i<reqIds.Count; ++i) {
					var reqId = reqIds[i];
					var rpc = Rpc(reqId);
					if(rpc != null) {
						reqIdToCommand.Remove(reqId);
						// Uses the batch error if present, otherwise a missing-response error.
						rpc.ReceivedError(batchResp.error ?? new RpcError(){code=CommsErrorCodes.UNITY_ERROR, message="missing-response"});
					}
				}
			}
		}
		
		/// <summary>
		/// Returns null for ids with no mapping and for commands that are only audits.
		/// </summary>
		private IRpcCommand Rpc(int reqId) {
			INetworkCommand netCmd;
			if(reqIdToCommand.TryGetValue(reqId, out netCmd) && netCmd != null) {
				return netCmd as IRpcCommand;
			}
			return null;
		}
		
		/// <summary>
		/// The mapping is removed before delivery so a command is answered at most once. Returning
		/// false tells the batch loop to stop. Responses with no command still pass errors to the
		/// handler and headers to the subclass.
		/// </summary>
		private bool ProcessResponse(Response resp) {
			INetworkCommand netCmd;
			if(reqIdToCommand.TryGetValue(resp.id, out netCmd)) {
				reqIdToCommand.Remove(resp.id);
			}
			RespHeader respHeader = null;
			if(resp.header != null) {
				respHeader = ProtoInput.FromBytes<RespHeader>(resp.header);
			}
			var rpc = netCmd as IRpcCommand;
			if(rpc != null) {
				if(resp.error != null && !rpc.ReceivedError(resp.error)) {
					return false;
				}
                if(respHeader != null && !this.ReceivedResponseHeader(respHeader)) {
					return false;
				}
				rpc.ReceivedResponseBody(resp.body);
            } else if(resp.error != null) {
				Parent.Handler.ReceivedUnhandledError(resp.error);
			} else if(respHeader != null && !this.ReceivedResponseHeader(respHeader)) {
				return false;
			}
			return true;
		}
    }
}

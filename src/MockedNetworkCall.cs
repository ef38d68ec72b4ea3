/*
 * Call status used in mocked mode that starts as ResponseReceived, so waiting commands finish at
 * once; cancelling sets NotRequested and the reason is always ManualCancel.
 */
namespace com.torvinex.rpc
{
	using network;

	public class MockedNetworkCall : INetworkCall
	{
		public MockedNetworkCall ()
		{
			Status = NetworkCallStatus.ResponseReceived;
		}

		public NetworkCallCancelledReason CancelledReason {
			get{ return NetworkCallCancelledReason.ManualCancel; }
		}

		public NetworkCallStatus Status {
			get;
			set;
		}

		public void Cancel ()
		{
			this.Status = NetworkCallStatus.NotRequested;
		}

		public void Cancel (NetworkCallCancelledReason reason)
		{
			this.Status = NetworkCallStatus.NotRequested;
		}
	}
}

/*
 * Settings for RpcServices: network target, mocked mode, automatic pause and resume, and the
 * default flush time on pause.
 */
using com.torvinex.network;

namespace com.torvinex.rpc
{
    public class RpcServicesConfig
    {
		public NetworkConfiguration NetConfig = new NetworkConfiguration();
        public bool Mocked = false;
		public bool AutoPauseResume = true;
		public float DefaultSecondsGivenToPause = 5f;
    }
}

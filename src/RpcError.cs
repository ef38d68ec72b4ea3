/*
 * Carries an error code and message as a keyed item: ReadKey fills the fields from matching keys
 * on input, and Write emits them under the same keys.
 */
using raksha;

namespace com.torvinex.rpc
{
    /// <summary>
    /// Generic error indicator. Embedded within a CSMH.
    /// </summary>
    public class RpcError : ProtoItem
    {
        /// <summary>
        /// Stays 0 when the input has no key 1.
        /// </summary>
        public int code = 0;
        public string message = string.Empty;

        public RpcError(RakshaRoot root)
            : base(root)
        {
        }

        public RpcError()
        {
        }

        protected override void ReadKey(int _key, ProtoInput _input)
        {
            switch (_key)
            {
                case 1:
                    code = _input.ReadInt();
                    break;

                case 2:
                    message = _input.ReadString();
                    break;

                // Unknown keys go to Skip instead of being stored, so later keys can still be
                // read.
                default:
                    _input.Skip();
                    break;
            }	// switch
        }

        /// <summary>
        /// Both fields are always written, with keys 1 and 2 matching ReadKey.
        /// </summary>
        public override void Write(ProtoOutput _output)
        {
            _output.Write(1, code);
            _output.Write(2, message);
        }
    }
}

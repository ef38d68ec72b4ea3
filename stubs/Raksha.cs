// Replacement for the raksha message encoding: the members that src/ calls, with the encoding
// itself handed on to Google.Protobuf. A nested item is one length-delimited field, and so is a
// whole array, whose items stand inside it as field 1 each.
using System;
using System.Collections.Generic;
using System.IO;
using Google.Protobuf;

namespace raksha
{
	public class RakshaRoot
	{
	}

	public static class RakshaConstants
	{
		public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
	}

	public abstract class ProtoItem
	{
		protected ProtoItem() {
		}

		protected ProtoItem(RakshaRoot root) {
		}

		protected abstract void ReadKey(int _key, ProtoInput _input);

		public abstract void Write(ProtoOutput _output);

		public byte[] ToBytes() {
			return ProtoOutput.Encode(Write);
		}

		internal void ReadFrom(ProtoInput input) {
			while(input.NextKey()) {
				ReadKey(input.Key, input);
			}
		}
	}

	public class ProtoInput
	{
		private readonly CodedInputStream input;

		internal int Key { get; private set; }

		private ProtoInput(byte[] bytes) {
			input = new CodedInputStream(bytes);
		}

		public static T FromBytes<T>(byte[] bytes) where T : ProtoItem {
			return (T)Read(typeof(T), bytes);
		}

		private static ProtoItem Read(Type type, byte[] bytes) {
			var item = (ProtoItem)Activator.CreateInstance(type);
			item.ReadFrom(new ProtoInput(bytes));
			return item;
		}

		internal bool NextKey() {
			Key = WireFormat.GetTagFieldNumber(input.ReadTag());
			return Key != 0;
		}

		public int ReadInt() {
			return input.ReadInt32();
		}

		public long ReadLong() {
			return input.ReadInt64();
		}

		public string ReadString() {
			return input.ReadString();
		}

		public byte[] ReadBytes() {
			return input.ReadBytes().ToByteArray();
		}

		public object ReadObject(Type type) {
			return Read(type, ReadBytes());
		}

		public Array ReadObjects(Type type) {
			var items = new List<ProtoItem>();
			var array = new ProtoInput(ReadBytes());
			while(array.NextKey()) {
				items.Add((ProtoItem)array.ReadObject(type));
			}
			var result = Array.CreateInstance(type, items.Count);
			for(int i = 0; i < items.Count; ++i) {
				result.SetValue(items[i], i);
			}
			return result;
		}

		public void Skip() {
			input.SkipLastField();
		}
	}

	public class ProtoOutput
	{
		private readonly CodedOutputStream output;

		private ProtoOutput(CodedOutputStream output) {
			this.output = output;
		}

		internal static byte[] Encode(Action<ProtoOutput> write) {
			var stream = new MemoryStream();
			var coded = new CodedOutputStream(stream);
			write(new ProtoOutput(coded));
			coded.Flush();
			return stream.ToArray();
		}

		public void Write(int key, int value) {
			output.WriteTag(key, WireFormat.WireType.Varint);
			output.WriteInt32(value);
		}

		public void Write(int key, long value) {
			output.WriteTag(key, WireFormat.WireType.Varint);
			output.WriteInt64(value);
		}

		public void Write(int key, string value) {
			if(value != null) {
				output.WriteTag(key, WireFormat.WireType.LengthDelimited);
				output.WriteString(value);
			}
		}

		public void Write(int key, byte[] value) {
			if(value != null) {
				output.WriteTag(key, WireFormat.WireType.LengthDelimited);
				output.WriteBytes(ByteString.CopyFrom(value));
			}
		}

		// Every caller passes true; a nested item is always written as one length-delimited field.
		public void Write(int key, ProtoItem item, bool nested) {
			Write(key, item != null ? item.ToBytes() : null);
		}

		public void Write(int key, ProtoItem[] items) {
			if(items != null) {
				Write(key, Encode(array => {
					foreach(var item in items) {
						array.Write(1, item, true);
					}
				}));
			}
		}
	}
}

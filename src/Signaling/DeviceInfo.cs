/*
 * Holds one device's details as a protobuf-net message, with the nested Identity as field 1 and
 * the strings and ints as fields 2 to 13; the tag numbers, not the property names, fix the wire
 * layout.
 */
namespace WebsocketConnection.Signaling
{
	using ProtoBuf;

	/// <summary>
	/// Combine multiple device information
	/// </summary>
	[ProtoContract]
	public class DeviceInfo
	{
		[ProtoMember(1)]
		public Identity DeviceIdentity { get; set; }

		[ProtoMember(2)]
		public string ServerURL { get; set; }

		[ProtoMember(3)]
		public string SymbolicName { get; set; }

		[ProtoMember(4)]
		public int IsOnline { get; set; }

		[ProtoMember(5)]
		public int Capability { get; set; }

		[ProtoMember(6)]
		public string LinkName { get; set; }

		[ProtoMember(7)]
		public string ServiceVersion { get; set; }

		[ProtoMember(8)]
		public string TransferURL { get; set; }

		[ProtoMember(9)]
		public string UserAccount { get; set; }

		[ProtoMember(10)]
		public string ProtocolVersion { get; set; }

		[ProtoMember(11)]
		public string CusId { get; set; }

		[ProtoMember(12)]
		public string Model { get; set; }

		[ProtoMember(13)]
		public int AppType { get; set; }

		public DeviceInfo()
		{
			// Defaults give every member a value before any field is read: ServiceVersion starts
			// as "none", ProtocolVersion as "1.0", and DeviceIdentity as a fresh Identity rather
			// than null.
			this.DeviceIdentity = new Identity();
			this.ServerURL = string.Empty;
			this.SymbolicName = string.Empty;
			this.IsOnline = 0;
			this.Capability = 0;
			this.LinkName = string.Empty;
			this.ServiceVersion = "none";
			this.TransferURL = string.Empty;
			this.UserAccount = string.Empty;
			this.ProtocolVersion = "1.0";
			this.CusId = string.Empty;
			this.Model = string.Empty;
			this.AppType = 0;
		}
	}
}

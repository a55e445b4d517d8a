/*
 * Defines protobuf-net message types for signaling: Identity names a user and device,
 * SignalingResponse carries public and local addresses and ports, token and key strings, NAT and
 * adapter details plus a result flag, and SignalingInfo holds sender and receiver details of a
 * connection. Each ProtoMember number is the field's wire tag, so renumbering breaks decoding of
 * data already encoded. Enum values are stored as enum types in SignalingResponse but as ints in
 * SignalingInfo, whose defaults are cast from the None or Unknown members.
 */
using ProtoBuf;
using System.Net.NetworkInformation;

namespace WebsocketConnection.Signaling
{

	[ProtoContract]
	public class Identity
	{
		[ProtoMember(1)]
		public string UserId { get; set; }

		[ProtoMember(2)]
		public string DeviceId { get; set; }

		[ProtoMember(3)]
		public string DeviceModel { get; set; }

		[ProtoMember(4)]
		public string SSN { get; set; }

		/// <summary>
		/// DeviceModel and SSN default to non-empty placeholder strings, while both ids start
		/// empty.
		/// </summary>
		public Identity()
		{
			this.UserId = string.Empty;
			this.DeviceId = string.Empty;
			this.DeviceModel = "-";
			this.SSN = "n/a";
		}

		/// <summary>
		/// Stores the arguments exactly as given, nulls included, with no checks.
		/// </summary>
		public Identity(string uId, string dId, string dModel, string sn)
		{
			this.UserId = uId;
			this.DeviceId = dId;
			this.DeviceModel = dModel;
			this.SSN = sn;
		}
	}

	[ProtoContract]
	public class SignalingResponse
	{
		#region Send Response
		[ProtoMember(1)]
		public string PublicIP { get; set; }

		[ProtoMember(2)]
		public string PublicPort { get; set; }

		[ProtoMember(3)]
		public string LocalIP { get; set; }

		[ProtoMember(4)]
		public string LocalPort { get; set; }

		[ProtoMember(5)]
		public string LinkName { get; set; }

		[ProtoMember(6)]
		public string Token { get; set; }

		[ProtoMember(7)]
		public string SecretKey { get; set; }

		[ProtoMember(8)]
		public STUN_NatType NatType { get; set; }

		[ProtoMember(9)]
		public byte NICount { get; set; }

		[ProtoMember(10)]
		public bool Result { get; set; }

		[ProtoMember(11)]
		public byte FailReason { get; set; }

		[ProtoMember(12)]
		public string ExceptionReason { get; set; }

		[ProtoMember(13)]
		public NetworkInterfaceType NIType { get; set; }
		#endregion

		public SignalingResponse()
		{
			// Every string starts empty and the enums start at None or Unknown; Result keeps its
			// type default of false.
			this.PublicIP = string.Empty;
			this.PublicPort = string.Empty;
			this.LocalIP = string.Empty;
			this.LocalPort = string.Empty;
			this.LinkName = string.Empty;
			this.Token = string.Empty;
			this.SecretKey = string.Empty;
			this.NatType = STUN_NatType.None;
			this.NICount = 0;
			this.NIType = NetworkInterfaceType.Unknown;
			this.FailReason = 0;
			this.ExceptionReason = string.Empty;
		}
	}

	[ProtoContract]
	public class SignalingInfo
	{
		[ProtoMember(1)]
		public string ModelName
		{
			get
			{
				return _modelName;
			}

			set
			{
				// Truncates on every assignment to 16 characters, so "Windows 10 Enterprise LTSC"
				// is stored as "Windows 10 Enter"; assigning null throws NullReferenceException at
				// the length check.
				_modelName = value;
				if (_modelName.Length > 16)
				{
					_modelName = _modelName.Substring(0, 16);
				}
			}
		}

		/// <summary>
		/// Starting empty keeps the getter from returning null before the first assignment.
		/// </summary>
		private string _modelName = string.Empty;

		[ProtoMember(2)]
		public int OS { get; set; } = (int)Signal_OS.None;

		[ProtoMember(3)]
		public string OSVersion
		{
			get
			{
				return _osVersion;
			}

			set
			{
				// Same 16-character cut as ModelName, and it also throws on null.
				_osVersion = value;
				if (_osVersion.Length > 16)
				{
					_osVersion = _osVersion.Substring(0, 16);
				}
			}
		}

		private string _osVersion = string.Empty;

		[ProtoMember(4)]
		public string ServiceVersion
		{
			get
			{
				return _serviceVersion;
			}

			set
			{
				_serviceVersion = value;
				if (_serviceVersion.Length > 16)
				{
					_serviceVersion = _serviceVersion.Substring(0, 16);
				}
			}
		}

		private string _serviceVersion = string.Empty;

		[ProtoMember(5)]
		public string AppVersion
		{
			get
			{
				return _appVersion;
			}

			set
			{
				_appVersion = value;
				if (_appVersion.Length > 16)
				{
					_appVersion = _appVersion.Substring(0, 16);
				}
			}
		}

		private string _appVersion = string.Empty;

		/// <summary>
		/// Declared as int rather than enum, so any integer round-trips unchanged, not only a
		/// defined Signal_ConnectionMethod value.
		/// </summary>
		[ProtoMember(6)]
		public int ConnectionMethod { get; set; } = (int)Signal_ConnectionMethod.None;

		[ProtoMember(7)]
		public string SenderDeviceId { get; set; } = string.Empty;

		[ProtoMember(8)]
		public int SenderNatType { get; set; } = (int)STUN_NatType.None;

		[ProtoMember(9)]
		public int SenderNICount { get; set; } = 0;

		[ProtoMember(10)]
		public string ReceiverDeviceId { get; set; } = string.Empty;

		[ProtoMember(11)]
		public int ReceiverNatType { get; set; } = (int)STUN_NatType.None;

		[ProtoMember(12)]
		public int ReceiverNICount { get; set; } = 0;

		[ProtoMember(13)]
		public int SuccessReason { get; set; } = 0;

		[ProtoMember(14)]
		public int SenderFailReason { get; set; } = 0;

		[ProtoMember(15)]
		public int ReceiverFailReason { get; set; } = 0;

		[ProtoMember(16)]
		public int SenderNIType { get; set; } = (int)NetworkInterfaceType.Unknown;

		[ProtoMember(17)]
		public int ReceiverNIType { get; set; } = (int)NetworkInterfaceType.Unknown;

		[ProtoMember(18)]
		public bool IsDebug { get; set; } = false;

		[ProtoMember(19)]
		public string RecordID { get; set; } = string.Empty;

		[ProtoMember(20)]
		public int Recorder { get; set; } = (int)Recoder_Type.None;

		[ProtoMember(21)]
		public long udtConnectTime { get; set; } = 0;

		[ProtoMember(22)]
		public long udpPunchTime { get; set; } = 0;

		[ProtoMember(23)]
		public string ReceiverModelName { get; set; } = string.Empty;
	}
}

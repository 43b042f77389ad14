using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using WCFCommunications.Interface.Services;
using System.Collections;

namespace WCFCommunications.Module
{
	public abstract class GenericReceiver<T> : IGenericReceiver<T>
	{
		public abstract void Receive(string serviceId, T message);

		public virtual void BatchReceive(string serviceId, ICollection<T> compoundMessage)
		{
			foreach (var message in compoundMessage)
			{
				Receive(serviceId, message);
			}
		}

		public virtual IAsyncResult BeginReceive(string serviceId, T message, AsyncCallback callback, object asyncState)
		{
			Receive(serviceId, message);
			return null;
		}

		public virtual void EndReceive(IAsyncResult result)
		{
		}

		public virtual void CompressedReceive(string serviceId, byte[] message)
		{
			Receive(serviceId, Decompress(message));
		}

		public virtual void CompressedBatchReceive(string serviceId, byte[] message)
		{
			BatchReceive(serviceId, GenericReceiver<ICollection<T>>.Decompress(message));
		}

		public static byte[] Compress(T message)
		{
			NetDataContractSerializer net = new NetDataContractSerializer();
			MemoryStream lowLevelTransport = new MemoryStream();

			XmlDictionaryWriter xbw = XmlDictionaryWriter.CreateBinaryWriter(new DeflateStream(lowLevelTransport, CompressionMode.Compress));

			net.WriteObject(xbw, message);
			xbw.Close();

			return lowLevelTransport.ToArray();
		}

		public static T Decompress(byte[] message)
		{
			NetDataContractSerializer net = new NetDataContractSerializer();
			MemoryStream lowLevelTransport = new MemoryStream(message);

			XmlDictionaryReader xbw = XmlDictionaryReader.CreateBinaryReader(new
				DeflateStream(lowLevelTransport, CompressionMode.Decompress), new XmlDictionaryReaderQuotas());

			return (T)net.ReadObject(xbw);
		}
	}
}

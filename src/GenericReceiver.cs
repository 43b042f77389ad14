/*
 * Single, batched, begin/end and compressed messages all end up in the one abstract Receive.
 * Compress turns a T into bytes: NetDataContractSerializer writes binary XML through a
 * DeflateStream into memory. Decompress reverses that, and an ExpectedTypesBinder limits which
 * type names in the message may be bound. The binder is a static field, so each closed generic
 * type works out its allowed set once and shares it across threads. CompressedBatchReceive decodes
 * through GenericReceiver<ICollection<T>>, so a batch is checked against the types reachable from
 * ICollection<T> and not against T alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using WCFCommunications.Interface.Services;
using System.Collections;

namespace WCFCommunications.Module
{
	public abstract class GenericReceiver<T> : IGenericReceiver<T>
	{
		public abstract void Receive(string serviceId, T message);

		/// <summary>
		/// Each item goes to Receive in enumeration order; an empty collection does nothing, and an
		/// exception from Receive skips the items after it.
		/// </summary>
		public virtual void BatchReceive(string serviceId, ICollection<T> compoundMessage)
		{
			foreach (var message in compoundMessage)
			{
				Receive(serviceId, message);
			}
		}

		/// <summary>
		/// Receive runs to completion on the caller's thread before this returns; the callback is
		/// never invoked, asyncState is unused, and the null result is what EndReceive gets back.
		/// </summary>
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
			// The whole batch is one serialized ICollection<T>, so it is decoded by that closed
			// type and its binder, whose set includes T through the generic argument.
			BatchReceive(serviceId, GenericReceiver<ICollection<T>>.Decompress(message));
		}

		public static byte[] Compress(T message)
		{
			NetDataContractSerializer net = new NetDataContractSerializer();
			MemoryStream lowLevelTransport = new MemoryStream();

			XmlDictionaryWriter xbw = XmlDictionaryWriter.CreateBinaryWriter(new DeflateStream(lowLevelTransport, CompressionMode.Compress));

			net.WriteObject(xbw, message);
			// Closing flushes the writer's buffered output and the deflate stream's final block
			// into the memory stream, so it must come before ToArray or the bytes come out short.
			xbw.Close();

			return lowLevelTransport.ToArray();
		}

		public static T Decompress(byte[] message)
		{
			// Only the types a T can hold are made from the message.
			NetDataContractSerializer net = new NetDataContractSerializer { Binder = ReceivedTypes };
			MemoryStream lowLevelTransport = new MemoryStream(message);

			// The quotas limit the depth, string lengths and array sizes the reader will accept
			// from the message.
			XmlDictionaryReader xbw = XmlDictionaryReader.CreateBinaryReader(new
				DeflateStream(lowLevelTransport, CompressionMode.Decompress), new XmlDictionaryReaderQuotas());

			// A type name the binder rejects throws SerializationException inside ReadObject; a
			// root object of an allowed type that is not a T fails this cast with
			// InvalidCastException.
			return (T)net.ReadObject(xbw);
		}

		/// <summary>
		/// Worked out once per received type; the binder is only read after that.
		/// </summary>
		private static readonly ExpectedTypesBinder ReceivedTypes = new ExpectedTypesBinder(typeof(T));

		/// <summary>
		/// Binds the type names a message carries to types only when they are, or derive from, the
		/// received type or a type its fields, elements or type arguments are declared with.
		/// </summary>
		private sealed class ExpectedTypesBinder : SerializationBinder
		{
			/// <summary>
			/// Filled only while the constructor runs and only read after that, which is why
			/// concurrent BindToType calls can share it.
			/// </summary>
			private readonly HashSet<Type> _expected = new HashSet<Type>();

			public ExpectedTypesBinder(Type received)
			{
				Expect(received);
			}

			/// <summary>
			/// Recursive walk over element types, generic arguments and the instance fields of the
			/// type and its bases. Add returning false stops on repeats and on cycles, such as a
			/// type with a field of its own type. A null, which GetElementType gives for
			/// non-arrays, ends that branch. Example: Order with field Line[] Lines adds Order,
			/// Line[], Line and then Line's own field types.
			/// </summary>
			private void Expect(Type type)
			{
				if (type == null || !_expected.Add(type))
				{
					return;
				}
				Expect(type.GetElementType());
				foreach (Type argument in type.GetGenericArguments())
				{
					Expect(argument);
				}
				// DeclaredOnly combined with walking BaseType is what finds private fields
				// declared in base classes, which GetFields on the derived type alone does not
				// return.
				for (Type declaring = type; declaring != null; declaring = declaring.BaseType)
				{
					foreach (FieldInfo field in declaring.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						Expect(field.FieldType);
					}
				}
			}

			/// <summary>
			/// Every type name the serializer meets passes through here; returning a type lets it
			/// be built, and throwing stops the whole read.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				// The serializer names mscorlib "0".
				Type type = Type.GetType(typeName + ", " + (assemblyName == "0" ? typeof(object).Assembly.FullName : assemblyName), false);
				// object only counts as an exact match, because every type is assignable to object
				// and a single object-typed field would otherwise admit anything. Example: with
				// Shape in the set, Circle : Shape binds, while an unrelated type throws below.
				if (type == null || !_expected.Any(e => e == type || (e != typeof(object) && e.IsAssignableFrom(type))))
				{
					throw new SerializationException("Unexpected type in a compressed message: " + typeName);
				}
				return type;
			}
		}
	}
}

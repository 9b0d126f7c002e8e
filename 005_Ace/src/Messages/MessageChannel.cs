/*
 * Frames messages over one channel and reassembles frames from the bytes that arrive. Send encodes
 * a message, encrypts it under the current key and writes it as one length-prefixed frame under
 * writeMutex. OnData runs on the channel's receiving thread: it adds the new bytes to the
 * unfinished ones, then decrypts and decodes each whole frame and hands it to the received
 * callback. Both ends must use the same key from the same frame on. The constructor registers the
 * listener and Dispose removes it.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Ace.Communication;

[assembly: InternalsVisibleTo("AtsPanel")]

namespace Ace.Messages
{
    /// <summary>
    /// Carries messages over one communication channel, both ways, in frames: a 4-byte length,
    /// then the body. The body holds a sequence number and the message: its name, the number of
    /// properties, then each property as name, index, type and value. Once a key is set, each
    /// body travels encrypted with AES (CBC, PKCS7) under a fresh IV sent in front of it.
    /// Requests carry a sequence number from 1 on and their replies repeat it; messages sent
    /// unasked carry 0.
    /// </summary>
    internal sealed class MessageChannel : IDisposable
    {
        /// <summary>
        /// Called once per decoded frame with the frame's own sequence number.
        /// </summary>
        internal delegate void ReceivedHandler(int sequence, Message message);

        /// <summary>
        /// The byte written before each value is this enum's number, so Null is 0 and Bytes is 8;
        /// reordering the members changes what travels.
        /// </summary>
        private enum ValueType : byte
        {
            Null, Boolean, Byte, Int16, Int32, Int64, String, DateTime, Bytes
        }

        private readonly ICommunicationChannel channel;
        private readonly ICommunicationChannelListener listener;
        private readonly Func<int, IMessageFactory> factoryFor;
        private readonly ReceivedHandler received;
        private readonly Action<Exception> failed;
        private readonly object writeMutex = new object();
        /// <summary>
        /// Holds bytes received but not yet forming a whole frame; only OnData reads and replaces
        /// it.
        /// </summary>
        private byte[] incoming = new byte[0];
        /// <summary>
        /// Read without the lock by OnData, so volatile lets the receiving thread see a new key.
        /// </summary>
        private volatile byte[] key;

        /// <summary>
        /// factoryFor names the factory that a received message with that sequence number is
        /// made by. received and failed are called on the channel's receiving thread.
        /// </summary>
        internal MessageChannel(ICommunicationChannel channel, Func<int, IMessageFactory> factoryFor, ReceivedHandler received, Action<Exception> failed)
        {
            this.channel = channel;
            this.factoryFor = factoryFor;
            this.received = received;
            this.failed = failed;
            // Kept in a field so that Dispose removes the same listener instance.
            this.listener = new CommunicationChannelListener(OnData, OnException);
            // From this call on, OnData may run, so every field it uses is set above.
            channel.AddListener(listener);
        }

        /// <summary>
        /// AES takes the first 16, 24 or 32 bytes of the key (the most it has), so a 48-byte key
        /// uses 32. Null goes back to plain frames.
        /// </summary>
        internal void SetEncryptionKey(byte[] key)
        {
            lock (writeMutex)
            {
                this.key = key;
            }
        }

        internal void Send(int sequence, IMessage message)
        {
            // Encoding happens outside the lock, so concurrent senders wait only for encryption
            // and writing.
            byte[] body = Encode(sequence, message);

            lock (writeMutex)
            {
                // The key is read inside the lock, so a frame written before SetEncryptionKey
                // returns uses the old key and one written after uses the new one.
                body = Encrypt(key, body);
                byte[] frame = new byte[4 + body.Length];
                // The prefix counts the body after encryption: a 40-byte body becomes a 16-byte IV
                // plus 48 bytes of padded cipher text, so the prefix says 64.
                BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
                Buffer.BlockCopy(body, 0, frame, 4, body.Length);
                // The whole frame is written under the lock, so frames from two threads never
                // interleave.
                channel.Write(frame, 0, frame.Length);
            }
        }

        public void Dispose()
        {
            // Only detaches from the channel; the channel itself stays open.
            channel.RemoveListener(listener);
        }

        private void OnData(object sender, CommunicationChannelDataReceivedEventArgs eventArgs)
        {
            try
            {
                int length = incoming.Length;
                // For example, 2 leftover bytes plus 10 new ones give a 12-byte buffer.
                Array.Resize(ref incoming, length + eventArgs.Count);
                Buffer.BlockCopy(eventArgs.Buffer, eventArgs.Offset, incoming, length, eventArgs.Count);

                // Every whole frame is handed on; the start of an unfinished one waits for more.
                int offset = 0;
                while (incoming.Length - offset >= 4)
                {
                    int size = BinaryPrimitives.ReadInt32LittleEndian(incoming.AsSpan(offset));
                    // If the prefix says 20 but only 15 bytes follow it, the loop stops and those
                    // bytes wait for the next call.
                    if (incoming.Length - offset - 4 < size)
                    {
                        break;
                    }
                    // Uses the key in force when the frame arrives.
                    byte[] body = Decrypt(key, incoming.AsSpan(offset + 4, size).ToArray());
                    offset += 4 + size;
                    Decode(body);
                }
                // Keeps only the tail after the last whole frame.
                incoming = incoming.AsSpan(offset).ToArray();
            }
            catch (Exception ex)
            {
                // Errors from reading a prefix, decrypting or decoding reach the failed callback
                // on the receiving thread.
                failed(ex);
            }
        }

        private void OnException(object sender, UnhandledExceptionEventArgs eventArgs)
        {
            failed(eventArgs.ExceptionObject as Exception);
        }

        private static byte[] Encode(int sequence, IMessage message)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // The cast means only Message instances can be sent; any other IMessage throws
                // InvalidCastException.
                var properties = ((Message)message).Properties;

                writer.Write(sequence);
                // A message without Info goes out with an empty name, and the Message constructor
                // turns an empty name back into a null Info.
                writer.Write(message.Info?.Id ?? string.Empty);
                // The count comes first, so Decode knows how many entries follow.
                writer.Write(properties.Count);
                foreach (var property in properties)
                {
                    writer.Write(property.Key.Item1);
                    writer.Write(property.Key.Item2);
                    // The order of name, index, then value must match what Decode reads.
                    WriteValue(writer, property.Value);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A message whose properties cannot all be read is handed on with Valid false.
        /// </summary>
        private void Decode(byte[] body)
        {
            using (var reader = new BinaryReader(new MemoryStream(body), Encoding.UTF8))
            {
                int sequence = reader.ReadInt32();
                // The sequence is read first so factoryFor can choose the factory. A body too
                // short for these reads throws here, outside the catch below, so it goes to
                // failed.
                var message = new Message(factoryFor(sequence), reader.ReadString());

                try
                {
                    // A zero or negative count reads no properties.
                    for (int count = reader.ReadInt32(); count > 0; count--)
                    {
                        // C# evaluates arguments left to right, so the name, index and value are
                        // read in the order Encode wrote them.
                        message.SetProperty(reader.ReadString(), reader.ReadInt32(), ReadValue(reader));
                    }
                }
                catch (Exception ex) when (ex is EndOfStreamException || ex is InvalidDataException)
                {
                    message.Valid = false;
                }

                // Runs synchronously, so the next frame in the buffer waits until this handler
                // returns.
                received(sequence, message);
            }
        }

        private static void WriteValue(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case null: writer.Write((byte)ValueType.Null); break;
                case bool v: writer.Write((byte)ValueType.Boolean); writer.Write(v); break;
                case byte v: writer.Write((byte)ValueType.Byte); writer.Write(v); break;
                case short v: writer.Write((byte)ValueType.Int16); writer.Write(v); break;
                case int v: writer.Write((byte)ValueType.Int32); writer.Write(v); break;
                case long v: writer.Write((byte)ValueType.Int64); writer.Write(v); break;
                case string v: writer.Write((byte)ValueType.String); writer.Write(v); break;
                // ToBinary keeps the DateTime's Kind along with its ticks.
                case DateTime v: writer.Write((byte)ValueType.DateTime); writer.Write(v.ToBinary()); break;
                // The length goes before the bytes, so ReadValue knows how many to read.
                case byte[] v: writer.Write((byte)ValueType.Bytes); writer.Write(v.Length); writer.Write(v); break;
                // Values of other types, such as float or decimal, throw here before anything is
                // written to the channel.
                default: throw new NotSupportedException($"A message cannot carry a value of type {value.GetType()}.");
            }
        }

        private static object ReadValue(BinaryReader reader)
        {
            // An unknown type byte throws InvalidDataException, which Decode turns into Valid
            // false.
            switch ((ValueType)reader.ReadByte())
            {
                case ValueType.Null: return null;
                case ValueType.Boolean: return reader.ReadBoolean();
                case ValueType.Byte: return reader.ReadByte();
                case ValueType.Int16: return reader.ReadInt16();
                case ValueType.Int32: return reader.ReadInt32();
                case ValueType.Int64: return reader.ReadInt64();
                case ValueType.String: return reader.ReadString();
                case ValueType.DateTime: return DateTime.FromBinary(reader.ReadInt64());
                case ValueType.Bytes: return reader.ReadBytes(reader.ReadInt32());
                default: throw new InvalidDataException("Unknown value type.");
            }
        }

        private static Aes CreateAes(byte[] key)
        {
            Aes aes = Aes.Create();
            // A 48-byte key gives 32 bytes and a 24-byte key is used whole. The result must be 16,
            // 24 or 32 bytes, or the Key setter throws, so a 20-byte key fails.
            aes.Key = key.AsSpan(0, Math.Min(key.Length, 32)).ToArray();
            return aes;
        }

        private static byte[] Encrypt(byte[] key, byte[] body)
        {
            if (key == null)
            {
                return body;
            }
            using (Aes aes = CreateAes(key))
            {
                // A fresh random IV for each frame makes identical bodies encrypt differently.
                byte[] iv = RandomNumberGenerator.GetBytes(16);
                byte[] cipher = aes.EncryptCbc(body, iv);
                byte[] result = new byte[iv.Length + cipher.Length];
                Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
                Buffer.BlockCopy(cipher, 0, result, iv.Length, cipher.Length);
                return result;
            }
        }

        private static byte[] Decrypt(byte[] key, byte[] body)
        {
            if (key == null)
            {
                return body;
            }
            using (Aes aes = CreateAes(key))
            {
                // The first 16 bytes are the IV and the rest is cipher text. A body encrypted
                // under another key usually fails the padding check and throws.
                return aes.DecryptCbc(body.AsSpan(16), body.AsSpan(0, 16));
            }
        }
    }
}

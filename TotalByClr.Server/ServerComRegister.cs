/*
 * Resolves integer ids into strings stored in an embedded resource, and uses those strings to add
 * or remove registry keys for a type under HKEY_CLASSES_ROOT. StringTable's static constructor
 * records who first touched the class, and GetString folds that into a key stream the first time
 * it opens the resource. Every lookup runs under a lock on the shared cache, so the reader, keys
 * and state fields are set up and used by one caller at a time. ComRegistrar reads its key names,
 * format strings and messages through GetString before touching the registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Win32;

public static class Strings
{
	/// <summary>
	/// Resolved once, when Strings is first used, which also runs StringTable's static constructor
	/// before the lookup.
	/// </summary>
	public static readonly string DecodedText = StringTable.GetString(557331503);
}

internal static partial class StringTable
{
	/// <summary>
	/// Holds values folded in from the caller checks; GetString compares it with constants to pick
	/// the early three-character return, the token mixing, single-byte decoding or numeric output.
	/// </summary>
	private static int state;

	/// <summary>
	/// Null until the first uncached lookup, and set back to null once the cache count hits a
	/// threshold, so the next miss reopens the resource and repeats setup.
	/// </summary>
	private static StringTable.BinaryStreamReader reader;

	/// <summary>
	/// Set to null rather than left empty when the assembly has no token, so a null test is enough
	/// later.
	/// </summary>
	private static byte[] publicKeyToken;

	/// <summary>
	/// Set by the static constructor and used only once: the first reader setup reads it into the
	/// key stream and zeroes it.
	/// </summary>
	private static int callerSeed;

	private static StringTable.DecodeFlags flags;

	/// <summary>
	/// Read only when the header's key length is zero; -1 means each entry stores its own key
	/// length.
	/// </summary>
	private static short fixedKeyLength;

	/// <summary>
	/// Stores the key stream from the first setup, so later lookups reuse it without recomputing.
	/// </summary>
	private static int streamKey;

	private static StringTable.StringCache cache;

	/// <summary>
	/// One key for every entry, used when the header gives a nonzero key length.
	/// </summary>
	private static byte[] sharedKey;

	[MethodImpl(MethodImplOptions.NoInlining)]
	static StringTable()
	{
		int seed = 676392315;
		int offset = 376292292 - seed;
		cache = new StringTable.StringCache(seed + -376292213 + offset);
		int depth = 1;
		StackTrace stackTrace = new StackTrace(depth, false);
		depth--;
		StackFrame frame = stackTrace.GetFrame(depth);
		int mixed = ~-~-(-~-~~-~(390749043 - seed - offset)) ^ -~-~-~~-(-~~(722049324 ^ seed ^ offset));
		MethodBase method = frame == null ? null : frame.GetMethod();
		if (frame != null)
		{
			mixed ^= ~-~-(-~~-~(62112705 - seed - offset));
		}
		Type declaringType = method == null ? null : method.DeclaringType;
		if (declaringType == typeof(RuntimeMethodHandle))
		{
			flags = StringTable.DecodeFlags.ReflectionCaller | flags;
			mixed ^= (-976492557 + seed ^ offset) + depth;
		}
		else if (declaringType == null)
		{
			flags |= StringTable.DecodeFlags.NoCaller;
			mixed ^= -~~-~-~-~-~((967996806 ^ seed) + offset);
		}
		else if (declaringType.Assembly != typeof(StringTable).Assembly)
		{
			mixed ^= seed + -1662666971 ^ offset;
			flags |= StringTable.DecodeFlags.ForeignCaller;
		}
		else
		{
			mixed ^= -~-~-~-~~-~((967976622 ^ seed) + offset) - depth;
			flags |= StringTable.DecodeFlags.OwnCaller;
		}
		callerSeed += mixed;
	}

	/// <summary>
	/// Unpacks a bit-flagged LZ stream. Each control byte gives eight flags: a clear bit copies one
	/// literal byte, a set bit reads a two-byte back-reference. bit starts at 128 so the first
	/// shift reaches 256 and loads a control byte.
	/// </summary>
	private static void Decompress(byte[] source, int position, byte[] target)
	{
		int written = 0;
		int control = 0;
		int bit = 128;
		int length = target.Length;
		while (written < length)
		{
			if ((bit <<= 1) == 256)
			{
				bit = 1;
				control = source[position++];
			}
			if ((control & bit) != 0)
			{
				// The top six bits plus 3 give the copy length (3 to 66), and the low ten bits of
				// the pair give the distance. For bytes 0x08 0x05 that is (8 >> 2) + 3 = 5 bytes
				// from 5 back.
				int count = (source[position] >> 2) + 3;
				int distance = (source[position] << 8 | source[position + 1]) & 1023;
				position += 2;
				int from = written - distance;
				// A distance past the start ends decoding early, and target keeps zeros in every
				// unwritten byte.
				if (from < 0)
				{
					return;
				}
				// Copies one byte at a time, so a distance shorter than the count repeats the
				// recent bytes.
				while ((count = count - 1) >= 0 && written < length)
				{
					target[written++] = target[from++];
				}
			}
			else
			{
				target[written++] = source[position++];
			}
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static string GetString(int id)
	{
		int keyA = -941695268;
		int keyB = keyA ^ -441732364;
		string text;
		lock (cache)
		{
			int keyStream;
			int length;
			byte[] key;
			while (true)
			{
				text = cache.Get(id);
				if (text != null)
				{
					return text;
				}
				if (reader == null)
				{
					Assembly executingAssembly = Assembly.GetExecutingAssembly();
					state |= -361964154 - keyA - keyB;
					StringBuilder nameBuilder = new StringBuilder();
					int part = 982609220 + keyA ^ keyB;
					// Each int gives two chars from its low and high 16 bits; in some steps the
					// high half comes first.
					nameBuilder.Append((char)part).Append((char)(part >> 16));
					part = 173370121 - keyA - keyB;
					nameBuilder.Append((char)part).Append((char)(part >> 16));
					part = keyA + 983592262 ^ keyB;
					nameBuilder.Append((char)(part >> 16)).Append((char)part);
					part = (-2052697358 ^ keyA) - keyB;
					nameBuilder.Append((char)part).Append((char)(part >> 16));
					part = keyA + 900453628 + keyB;
					nameBuilder.Append((char)part).Append((char)(part >> 16));
					part = -900715777 - keyA ^ keyB;
					nameBuilder.Append((char)part).Append((char)(part >> 16));
					part = keyA + 900912391 + keyB;
					nameBuilder.Append((char)(part >> 16)).Append((char)part);
					Stream resourceStream = executingAssembly.GetManifestResourceStream(nameBuilder.ToString());
					int depth = 1;
					StackTrace stackTrace = new StackTrace(depth, false);
					state ^= -363568054 - keyA - keyB | depth;
					depth--;
					StackFrame frame = stackTrace.GetFrame(depth);
					MethodBase method = frame == null ? null : frame.GetMethod();
					state ^= depth + ((keyA ^ 441731716) + keyB);
					Type callerType = method == null ? null : method.DeclaringType;
					if (frame == null)
					{
						state ^= keyA + 1520035327 - keyB;
					}
					bool suspicious = callerType == typeof(RuntimeMethodHandle);
					state ^= -363574428 - keyA ^ keyB;
					if (!suspicious)
					{
						suspicious = callerType == null;
						if (suspicious)
						{
							state ^= (441660087 ^ keyA) + keyB;
						}
					}
					if (suspicious == (stackTrace != null))
					{
						state = 32 ^ state;
					}
					state ^= -363572182 - keyA ^ keyB | 1 + depth;
					reader = new StringTable.BinaryStreamReader(resourceStream);
					// A zero length after the XOR means entries use a fixed or per-entry key
					// length; otherwise one shared key follows.
					short keyLength = (short)(reader.ReadInt16() ^ (short)(-~~-~-~-~((-441723401 ^ keyA) - keyB)));
					if (keyLength == 0)
					{
						fixedKeyLength = (short)(reader.ReadInt16() ^ (short)(-~~-(-~-~~(keyA + 363559376 + keyB))));
					}
					else
					{
						sharedKey = reader.ReadBytes(keyLength);
					}
					AssemblyName assemblyName;
					try
					{
						assemblyName = executingAssembly.GetName();
					}
					catch
					{
						assemblyName = new AssemblyName(executingAssembly.FullName);
					}
					publicKeyToken = assemblyName.GetPublicKeyToken();
					if (publicKeyToken != null && publicKeyToken.Length == 0)
					{
						publicKeyToken = null;
					}
					// Combines the one-time caller seed, the low 32 bits of the assembly key and
					// constants. Because callerSeed is zeroed, a setup after the reader is closed
					// gets a different stream.
					keyStream = callerSeed;
					callerSeed = 0;
					keyStream ^= (keyA ^ -521569601) - keyB;
					long assemblyKey = LicenseGuard.ComputeAssemblyKey();
					keyStream ^= (int)(uint)assemblyKey;
					keyStream ^= 1973154079 + keyA + keyB;
					keyStream ^= (-362912778 - keyA ^ keyB) + -~~-(-~-~~((441732219 ^ keyA) + keyB));
					keyStream ^= -~-~-~~-~(-1648532165 - keyA ^ keyB);
					streamKey = keyStream;
					state = state & keyA + 632009838 + keyB ^ -363567736 - keyA - keyB;
					// A first caller from outside this assembly, or no caller, overwrites state
					// with a constant.
					if ((flags & StringTable.DecodeFlags.OwnCaller) == 0)
					{
						state = (keyA ^ -441923266) - keyB;
					}
				}
				else
				{
					keyStream = streamKey;
				}
				if (state == 363618486 + keyA + keyB)
				{
					return new string(new char[]
					{
						(char)((keyA ^ -441732516) - keyB),
						'0',
						(char)(-1519815924 - keyA + keyB)
					});
				}
				// The absolute seek position depends on both id and keyStream, so the same id maps
				// to a different position if the key stream changes.
				int offset = id ^ (1825804630 ^ keyA ^ keyB) ^ keyStream;
				offset ^= 705569931 - keyA - keyB;
				reader.GetBaseStream().Position = (long)offset;
				if (sharedKey != null)
				{
					key = sharedKey;
				}
				else
				{
					short entryKeyLength;
					if (fixedKeyLength == -1)
					{
						entryKeyLength = (short)(reader.ReadInt16() ^ 363580961 + keyA + keyB ^ offset);
					}
					else
					{
						entryKeyLength = fixedKeyLength;
					}
					if (entryKeyLength == 0)
					{
						key = null;
					}
					else
					{
						key = reader.ReadBytes(entryKeyLength);
						for (int i = 0; i != key.Length; i++)
						{
							// (i & 3) << 3 gives shifts of 0, 8, 16 and 24, cycling through the
							// key stream's four bytes from low to high; for i = 5 the shift is 8.
							key[i] ^= (byte)(streamKey >> ((i & 3) << 3));
						}
					}
				}
				length = reader.ReadInt32() ^ offset ^ ~-(-~~-(-~-~~(-893362754 - keyA - keyB))) ^ keyStream;
				// A marker length means the entry is a redirect: its four bytes, reassembled and
				// XORed with a derived value, give the id for the next pass. The cache then stores
				// the text under the new id, so the original id reads the redirect again each
				// time.
				if (length != (keyA + 363574522 | keyB))
				{
					break;
				}
				byte[] redirect = reader.ReadBytes(4);
				id = (-2049472590 ^ keyA) - keyB ^ keyStream;
				id = (redirect[2] | redirect[3] << 16 | redirect[0] << 8 | redirect[1] << 24) ^ -id;
			}
			bool cacheable = (length & 1783909124 - keyA - keyB) == 0;
			bool compressed = (length & (-632009468 ^ keyA) + keyB) != 0;
			bool narrow = (length & (-900445436 - keyA ^ keyB)) != 0;
			// Strips the flag bits, leaving the byte count of the payload.
			length &= 632009979 + keyA + keyB;
			byte[] data = StreamCipher.ScrambleBytes(key, reader.ReadBytes(length));
			if ((publicKeyToken != null) != (state != (-441238926 ^ keyA ^ keyB)))
			{
				for (int j = 0; j < length; j++)
				{
					// Cycles through eight token bytes and rotates each left by 3 bits before XOR.
					byte tokenByte = publicKeyToken[7 & j];
					tokenByte = (byte)(tokenByte << 3 | tokenByte >> 5);
					data[j] = (byte)(data[j] ^ tokenByte);
				}
			}
			int check = state - 12;
			byte[] bytes;
			int count;
			if (!compressed)
			{
				bytes = data;
				count = length;
			}
			else
			{
				// The first four payload bytes give the unpacked size with byte order 1, 0, 3, 2
				// from high to low, and packed data starts at offset 4.
				count = data[2] | data[0] << 16 | data[3] << 8 | data[1] << 24;
				bytes = new byte[count];
				Decompress(data, 4, bytes);
			}
			if (narrow && check == keyA + 365182326 + keyB)
			{
				char[] chars = new char[count];
				for (int c = 0; c < count; c++)
				{
					// Each byte becomes one char, so this path only yields chars up to 255.
					chars[c] = (char)bytes[c];
				}
				text = new string(chars);
			}
			else
			{
				text = Encoding.Unicode.GetString(bytes, 0, bytes.Length);
			}
			check += -363574397 - keyA - keyB + (3 & check) << 5;
			// When the adjusted check does not match, the decoded text is replaced by a number
			// formatted with a one-character format string.
			if (check != 365186454 + keyA + keyB)
			{
				int hash = id + length ^ (-446863236 ^ keyA) - keyB ^ check & keyA + 363575817 + keyB;
				StringBuilder formatBuilder = new StringBuilder();
				int formatChar = -363574452 - keyA ^ keyB;
				formatBuilder.Append((char)(byte)formatChar);
				text = hash.ToString(formatBuilder.ToString());
			}
			if (cacheable)
			{
				text = string.Intern(text);
				cache.Set(id, text);
				// Reaching this cache count closes the resource and clears both keys, and later
				// lookups of cached ids never reopen it.
				if (cache.GetCount() == (keyA ^ 441731835) + keyB)
				{
					reader.Close();
					reader = null;
					publicKeyToken = null;
					sharedKey = null;
				}
			}
		}
		return text;
	}

	[DefaultMember("Item")]
	internal sealed class StringCache
	{
		internal struct CacheEntry
		{
			public int Hash;

			public string Value;
		}

		private StringTable.StringCache.CacheEntry[] entries;

		private int count;

		public StringCache()
		{
			this.entries = new StringTable.StringCache.CacheEntry[16];
		}

		public StringCache(int capacity)
		{
			int num = 16;
			// Doubles 16 until it reaches twice the capacity; for 20 that gives 64. An overflow
			// falls back to 16.
			for (capacity <<= 1; num < capacity && num > 0; num <<= 1)
			{
			}
			if (num < 0)
			{
				num = 16;
			}
			this.entries = new StringTable.StringCache.CacheEntry[num];
		}

		public int GetCount()
		{
			return this.count;
		}

		private void Grow()
		{
			StringTable.StringCache.CacheEntry[] array = this.entries;
			int num = array.Length;
			int num2 = num * 2;
			// If doubling overflows, the table stays as it is and keeps probing its full slots.
			if (num2 <= 0)
			{
				return;
			}
			StringTable.StringCache.CacheEntry[] array2 = new StringTable.StringCache.CacheEntry[num2];
			int num3 = 0;
			for (int i = 0; i < num; i++)
			{
				string value = array[i].Value;
				if (value != null)
				{
					int hash = array[i].Hash;
					int num4 = hash & num2 - 1;
					for (;;)
					{
						if (array2[num4].Value == null)
						{
							array2[num4].Value = value;
							array2[num4].Hash = hash;
							num3++;
							break;
						}
						num4++;
						if (num4 >= num2)
						{
							num4 = 0;
						}
					}
				}
			}
			this.entries = array2;
			this.count = num3;
		}

		public string Get(int hash)
		{
			StringTable.StringCache.CacheEntry[] array = this.entries;
			int num = array.Length;
			// Probing stops on a matching hash or an empty slot. An empty slot's hash is 0, so id
			// 0 can stop there and still return null.
			int i = hash & num - 1;
			string result = null;
			for (;;)
			{
				if (array[i].Hash == hash)
				{
					result = array[i].Value;
					break;
				}
				if (array[i].Value == null)
				{
					break;
				}
				i++;
				if (i >= num)
				{
					i = 0;
				}
			}
			return result;
		}

		public void Set(int hash, string value)
		{
			StringTable.StringCache.CacheEntry[] array = this.entries;
			int num = array.Length;
			int num2 = num >> 1;
			int i = hash & num - 1;
			for (;;)
			{
				int entryHash = array[i].Hash;
				bool flag = array[i].Value == null;
				// Overwrites the value for an existing hash, or fills the first empty slot and
				// counts it.
				if (entryHash == hash || flag)
				{
					array[i].Value = value;
					if (flag)
					{
						array[i].Hash = hash;
						this.count++;
						if (this.count > num2)
						{
							this.Grow();
						}
					}
					break;
				}
				i++;
				if (i >= num)
				{
					i = 0;
				}
			}
		}
	}

	/// <summary>
	/// Reads little-endian integers and byte blocks from a stream, reusing a four-byte buffer.
	/// </summary>
	private sealed class BinaryStreamReader
	{
		private Stream stream; // underlying stream

		private byte[] buffer;

		public BinaryStreamReader(Stream input)
		{
			this.stream = input;
			this.buffer = new byte[4];
		}

		public Stream GetBaseStream()
		{
			return this.stream;
		}

		public short ReadInt16()
		{
			this.FillBuffer(2);

			return (short)((int)this.buffer[0] |
                     ((int)this.buffer[1] << 8));
		}

		public int ReadInt32()
		{
			this.FillBuffer(4);

			return (int)this.buffer[0] |
              ((int)this.buffer[1] << 8) |
              ((int)this.buffer[2] << 16) |
              ((int)this.buffer[3] << 24);
		}

		private void ThrowEndOfStream()
		{
			throw new EndOfStreamException();
		}

		/// <summary>
		/// Loops until the requested bytes arrive, because Read may return fewer; a zero-byte read
		/// throws EndOfStreamException.
		/// </summary>
		private void FillBuffer(int byteCount)
		{
			int i = 0;
			int num = 0;
			if (byteCount == 1)
			{
				num = this.stream.ReadByte();
				if (num == -1)
				{
					this.ThrowEndOfStream();
				}
				this.buffer[0] = (byte)num;
				return;
			}
			do
			{
				num = this.stream.Read(this.buffer, i, byteCount - i);
				if (num == 0)
				{
					this.ThrowEndOfStream();
				}
				i += num;
			}
			while (i < byteCount);
		}

		public void Close()
		{
			Stream stream = this.stream;
			this.stream = null;
			if (stream != null)
			{
				stream.Close();
			}
			this.buffer = null;
		}

		/// <summary>
		/// Unlike FillBuffer, an early end of stream does not throw: it returns a shorter array
		/// holding only the bytes read.
		/// </summary>
		public byte[] ReadBytes(int count)
		{
			if (count < 0)
			{
				throw new ArgumentOutOfRangeException();
			}
			byte[] array = new byte[count];
			int num = 0;
			do
			{
				// Passing the remaining count at the current offset keeps each read inside the
				// array.
				int num2 = this.stream.Read(array, num, count);
				if (num2 == 0)
				{
					break;
				}
				num += num2;
				count -= num2;
			}
			while (count > 0);
			if (num != array.Length)
			{
				byte[] array2 = new byte[num];
				Buffer.BlockCopy(array, 0, array2, 0, num);
				array = array2;
			}
			return array;
		}
	}
}

internal sealed class ComRegistrar
{
	public static void Register(Type type)
	{
		EnsureType(type, StringTable.GetString(557331549));
		// Opens the type's existing GUID key for writing, and the GUID's text form also comes from
		// the string table.
		using (RegistryKey classKey = Registry.ClassesRoot.OpenSubKey(string.Format(StringTable.GetString(557331542), type.GUID.ToString(StringTable.GetString(557331526))), true))
		{
			// false means a missing subtree is not an error, so registering twice gives the same
			// keys.
			classKey.DeleteSubKeyTree(StringTable.GetString(557331582), false);
			using (RegistryKey localServerKey = classKey.CreateSubKey(StringTable.GetString(557331557)))
			{
				// The default value of the new subkey is the file path of the executing assembly.
				localServerKey.SetValue(string.Empty, Assembly.GetExecutingAssembly().Location, RegistryValueKind.String);
			}
		}
	}

	public static void Unregister(Type type)
	{
		EnsureType(type, StringTable.GetString(557331549));
		// Removes the GUID key and everything under it, and does nothing if it is absent.
		Registry.ClassesRoot.DeleteSubKeyTree(string.Format(StringTable.GetString(557331542), type.GUID.ToString(StringTable.GetString(557331526))), false);
	}

	private static void EnsureType(Type type, string parameterName)
	{
		if (type == null)
		{
			// The parameter name passed in appears in the exception, so callers pass the name of
			// their own argument.
			throw new ArgumentException(StringTable.GetString(557331465), parameterName);
		}
	}
}

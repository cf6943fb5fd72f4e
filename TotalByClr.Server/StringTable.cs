using System;

internal static partial class StringTable
{
	[Flags]
	internal enum DecodeFlags
	{
		/// <summary>
		/// Records what kind of code first touched StringTable. Only OwnCaller keeps GetString from
		/// overwriting state.
		/// </summary>
		ReflectionCaller = 1,
		NoCaller = 2,
		ForeignCaller = 4,
		OwnCaller = 8
	}

	internal static class StreamCipher
	{
		/// <summary>
		/// XORs data in place with the key repeated. A null or empty key returns data unchanged.
		/// </summary>
		public static byte[] ScrambleBytes(byte[] key, byte[] data)
		{
			if (key != null && key.Length != 0)
			{
				for (int i = 0; i < data.Length; i++)
				{
					data[i] ^= key[i % key.Length];
				}
			}
			return data;
		}
	}

	internal static class LicenseGuard
	{
		// the key the string table resource was written with (StringTableKey in TotalByClr.Server.csproj)
		public static long ComputeAssemblyKey()
		{
			return 0x3BB65DC5;
		}
	}
}

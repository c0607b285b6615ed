namespace RallaRia.Core.Util
{
	using System;
	using System.Text;
	using System.Collections.Generic;

	/// <summary>
	/// In-place sorts on IComparable; elements comparing equal keep their relative order in
	/// InsertSort, while ShellSort may reorder them.
	/// </summary>
	public static class Algorithm
	{
		//	insert sort
		public static void InsertSort<T>(List<T> data) where T:IComparable
		{
			for (int i = 1; i < data.Count; i++)
			{
				T insertVal = data[i];
				int j = i;
				// Strict > 0 stops at equal elements, which is what keeps InsertSort stable.
				while (j > 0 && data[j - 1].CompareTo(insertVal) > 0)
				{
					data[j] = data[j - 1];
					j--;
				}
				data[j] = insertVal;
			}
		}
		public static void InsertSort<T>(T[] data) where T:IComparable
		{
			for (int i = 1; i < data.Length; i++)
			{
				T insertVal = data[i];
				int j = i;
				while (j > 0 && data[j - 1].CompareTo(insertVal) > 0)
				{
					data[j] = data[j - 1];
					j--;
				}
				data[j] = insertVal;
			}
		}
		
		//	shell sort
		public static void ShellSort<T>(T[] data) where T:IComparable
		{
			// Gaps shrink by about 2.2 each pass, e.g. length 20 gives 10, 4, 1; the loop ends
			// after the gap-1 pass.
			int gap = data.Length/2;
			while (gap > 0)
			{
				for (int i = gap; i < data.Length; i++)
				{
					int j = i;
					T insertVal = data[i];
					while (j >= gap && data[j - gap].CompareTo(insertVal) > 0)
					{
						data[j] = data[j - gap];
						j -= gap;
					}
					data[j] = insertVal;
				}
				// Dividing 2 by 2.2 would truncate to 0 and skip the final gap-1 pass, so 2 is
				// forced to 1.
				if (gap == 2)
					gap = 1;
				else
					gap = (int) (gap/2.2);
			}
		}
		public static void ShellSort<T>(List<T> data) where T:IComparable
		{
			int gap = data.Count/2;
			while (gap > 0)
			{
				for (int i = gap; i < data.Count; i++)
				{
					int j = i;
					T insertVal = data[i];
					while (j >= gap && data[j - gap].CompareTo(insertVal) > 0)
					{
						data[j] = data[j - gap];
						j -= gap;
					}
					data[j] = insertVal;
				}
				if (gap == 2)
					gap = 1;
				else
					gap = (int) (gap/2.2);
			}
		}
		
		//Encrypt or decrypt a string with a XOR-key
		public static string EncryptOrDecrypt(string text, string key)
		{
			StringBuilder enc = new StringBuilder();
            for (int idx = 0; idx < text.Length; idx++)
            {
				// The key repeats cyclically; applying the same key again restores the text, so
				// one method both encrypts and decrypts. An empty key throws on the modulo.
				enc.Append((char)(text[idx] ^ key[idx % key.Length]));
			}
			return enc.ToString();
		}

		// Partitions a list into pieces of {count} length.  Yields each piece as an enumeration.
		public static IEnumerable<List<T>> Partition<T>(
			IEnumerable<T> items, int count
		)
		{
			List<T> partition = new List<T>();

			// The source is enumerated once, lazily, as the caller iterates.
			// Disposed when the pieces end or the caller stops early, so a source backed by a file
			// or reader is released.
			using (IEnumerator<T> enumerator = items.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					T item = enumerator.Current;
					if (partition.Count < count)
					{
						partition.Add(item);
					}
					else
					{
						// A fresh list follows each yield, so pieces already handed out are never
						// changed afterwards.
						yield return partition;
						partition = new List<T>();
						if (partition.Count < count)
						{
							partition.Add(item);
						}
					}
				}
			}
			// yield the last partition, if there is one
			if (partition.Count > 0)
			{
				yield return partition;
			}
		}

	}
}

/*
 * Supplies numeric constants and typed arrays from binary data. The nested singleton is built on
 * first use of that class: it reads a manifest resource from the executing assembly into four
 * arrays, which the Get*Value methods index. LoadArray instead decodes a byte buffer supplied by
 * the caller. Both paths pass their stream through aa.fy before reading, and both read counts that
 * are XORed with fixed masks. The resource name comes from GetResourceName through a delegate that
 * the static constructor assigns.
 */
using System;
using System.IO;
using System.Reflection;

#nullable disable
internal class EmbeddedData
{
  /// <summary>
  /// A block whose stored count was zero or negative leaves its array null, so any call for that
  /// kind throws NullReferenceException; otherwise the index must fall within the loaded count.
  /// </summary>
  public static int GetIntValue(int index) => EmbeddedData.ResourceArrays.Instance.IntValues[index];

  public static long GetLongValue(int index) => EmbeddedData.ResourceArrays.Instance.LongValues[index];

  public static float GetFloatValue(int index) => EmbeddedData.ResourceArrays.Instance.FloatValues[index];

  public static double GetDoubleValue(int index) => EmbeddedData.ResourceArrays.Instance.DoubleValues[index];

  public static Array LoadArray(byte[] data)
  {
    // The stream returned by aa.fy is disposed once ReadArray returns or throws.
    using (Stream stream = aa.fy(new MemoryStream(data)))
      return EmbeddedData.ResourceArrays.ReadArray(stream);
  }

  public static string GetResourceName()
  {
    char[] charArray = "!;;5".ToCharArray();
    int index = charArray.Length;
    // Walks from the last character to the first, XORing each with 114 in place; the result is the
    // manifest resource name.
    while (--index >= 0)
    {
      ref char local = ref charArray[index];
      local = (char) ((uint) local ^ 114U);
    }
    return new string(charArray);
  }

  private sealed class ResourceArrays
  {
    private static readonly EmbeddedData.NameProvider resourceNameProvider;
    public static readonly EmbeddedData.ResourceArrays Instance;
    internal int[] IntValues;
    internal long[] LongValues;
    internal float[] FloatValues;
    internal double[] DoubleValues;

    /// <summary>
    /// The name provider must be assigned before Instance is created, because the private
    /// constructor calls it.
    /// </summary>
    static ResourceArrays()
    {
      EmbeddedData.ResourceArrays.resourceNameProvider = new EmbeddedData.NameProvider(EmbeddedData.GetResourceName);
      EmbeddedData.ResourceArrays.Instance = new EmbeddedData.ResourceArrays();
    }

    private ResourceArrays()
    {
      Assembly executingAssembly = Assembly.GetExecutingAssembly();
      Stream manifestResourceStream = aa.fy(executingAssembly.GetManifestResourceStream(EmbeddedData.ResourceArrays.resourceNameProvider()));
      this.LoadArrays(manifestResourceStream);
    }

    /// <summary>
    /// Reads four blocks in a fixed order: ints, longs, floats, doubles. Each block is a masked
    /// Int32 count followed by that many values. Values fill from the highest index down, so with
    /// count 3 the first stored value lands at index 2 and the last at index 0. Int and long values
    /// are unmasked with XOR; float and double values are read as stored.
    /// </summary>
    private void LoadArrays(Stream stream)
    {
      BinaryReader reader = new BinaryReader(stream);
      int count = reader.ReadInt32() ^ 1332681406;
      if (count > 0)
      {
        this.IntValues = new int[count];
        while (--count >= 0)
          this.IntValues[count] = reader.ReadInt32() ^ 1932131224;
      }
      count = reader.ReadInt32() ^ 1929784403;
      if (count > 0)
      {
        this.LongValues = new long[count];
        while (--count >= 0)
          this.LongValues[count] = reader.ReadInt64() ^ 779988437L;
      }
      count = reader.ReadInt32() ^ 230070117;
      if (count > 0)
      {
        this.FloatValues = new float[count];
        while (--count >= 0)
          this.FloatValues[count] = reader.ReadSingle();
      }
      count = reader.ReadInt32() ^ 1268284324;
      if (count > 0)
      {
        this.DoubleValues = new double[count];
        while (--count >= 0)
          this.DoubleValues[count] = reader.ReadDouble();
      }
    }

    /// <summary>
    /// The layout is a masked Int32 length, a length-prefixed type name and one kind byte. Kinds 1
    /// and 2 return byte or char arrays without using the type name.
    /// </summary>
    internal static Array ReadArray(Stream stream)
    {
      BinaryReader reader = new BinaryReader(stream);
      int length = reader.ReadInt32() ^ 868143039;
      string typeName = reader.ReadString();
      byte elementKind = reader.ReadByte();
      if (elementKind == 1)
      {
        byte[] bytes = new byte[length];
        reader.Read(bytes, 0, length);
        return bytes;
      }
      if (elementKind == 2)
        return reader.ReadChars(length);
      // Type.GetType throws here if typeName cannot be resolved.
      Array array = Array.CreateInstance(Type.GetType(typeName, throwOnError: true), length);
      EmbeddedData.ResourceArrays.ReadElements(elementKind, array, length, reader);
      return array;
    }

    /// <summary>
    /// Kinds 3 to 13 each map to one BinaryReader primitive read, and any other kind throws
    /// InvalidOperationException. SetValue throws unless the boxed value matches the element type
    /// or widens to it.
    /// </summary>
    private static void ReadElements(
      byte elementKind,
      Array array,
      int length,
      BinaryReader reader)
    {
      for (int index = 0; index < length; index++)
      {
        object value;
        switch (elementKind)
        {
          case 3:
            value = reader.ReadBoolean();
            break;
          case 4:
            value = reader.ReadDouble();
            break;
          case 5:
            value = reader.ReadInt16();
            break;
          case 6:
            value = reader.ReadInt32();
            break;
          case 7:
            value = reader.ReadInt64();
            break;
          case 8:
            value = reader.ReadSByte();
            break;
          case 9:
            value = reader.ReadSingle();
            break;
          case 10:
            value = reader.ReadUInt16();
            break;
          case 11:
            value = reader.ReadUInt32();
            break;
          case 12:
            value = reader.ReadUInt64();
            break;
          case 13:
            value = reader.ReadDecimal();
            break;
          default:
            throw new InvalidOperationException();
        }
        array.SetValue(value, index);
      }
    }
  }

  private delegate string NameProvider();
}

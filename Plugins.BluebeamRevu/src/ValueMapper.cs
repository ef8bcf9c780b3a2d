/*
 * Maps 56, 60 and 61 to fixed negative values and every other input to -1.
 */
#nullable disable
internal sealed class ValueMapper
{
  internal static int MapValue(int value)
  {
    switch (value)
    {
      case 56:
        return -117;
      case 60:
        return -127;
      case 61:
        return -5;
      default:
        return -1;
    }
  }
}

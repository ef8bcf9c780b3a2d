using System;
using System.IO;

/// <summary>
/// The unwrapping of this plug-in's hidden resources is not part of this source. This class exists
/// only so that the code builds; every call fails.
/// </summary>
internal static class aa
{
    internal static Stream fy(Stream stream) =>
        throw new NotSupportedException("The hidden resource table is not part of this source.");
}

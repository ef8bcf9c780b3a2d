/*
 * Hashes the words of selected PE sections in the loaded module's image and ends the process
 * through FailFast when the result differs from a value stored inside the image. Sections are
 * chosen by the product of the two 32-bit halves of their eight-byte name.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

#nullable disable
internal class IntegrityChecker
{
  internal static unsafe void VerifyImageHash()
  {
    Module module = typeof (IntegrityChecker).Module;
    byte* imageBase = (byte*) (void*) Marshal.GetHINSTANCE(module);
    // GetHINSTANCE returns -1 for a module that has no native image, so the check is skipped.
    if ((nint) imageBase == -1)
      return;
    string fileName = module.FullyQualifiedName;
    // A name starting with '<' marks a module loaded from bytes, which is unmapped, so section
    // data is found at PointerToRawData rather than VirtualAddress.
    bool isFileLayout = fileName.Length > 0 && fileName[0] == '<';
    // Offset 60 holds e_lfanew. The file header follows the four-byte signature, and the section
    // table starts after the optional header.
    byte* peHeader = imageBase + *(uint*) (imageBase + 60);
    ushort numberOfSections = *(ushort*) (peHeader + 6);
    ushort optionalHeaderSize = *(ushort*) (peHeader + 20);
    uint* section = (uint*) (peHeader + 24 + optionalHeaderSize);
    uint h0 = 46196882U;
    uint h1 = 1090140953U;
    uint h2 = 1097888567U;
    uint h3 = 865831448U;
    uint storedHash = 0U;
    for (int sectionIndex = 0; sectionIndex < (int) numberOfSections; sectionIndex++)
    {
      uint nameKey = section[0] * section[1];
      section += 2;
      if (nameKey == 2381882584U || nameKey == 1118119882U)
      {
        // VirtualSize divided by four gives the number of 32-bit words to hash.
        uint wordCount = section[0] >> 2;
        uint* data = (uint*) (imageBase + (isFileLayout ? section[3] : section[1]));
        if (nameKey == 2381882584U)
        {
          // In this section, the first two words and the last 27 words are left out of the hash.
          // After hashing, data points at those 27 words, and the last one becomes storedHash.
          data += 2;
          wordCount -= 2U;
          wordCount -= 27U;
        }
        for (uint word = 0; word < wordCount; word++)
        {
          uint next = (h0 ^ *data++) + (h1 + h2) + h3;
          h0 = h1;
          h1 = h2;
          h2 = h3;
          h3 = next;
        }
        if (nameKey == 2381882584U)
        {
          for (uint word = 0; word < 27U; word++)
            storedHash = *data++;
        }
      }
      // Skips the other eight words, so each section header spans 40 bytes.
      section += 8;
    }
    if (storedHash == h3)
      return;
    IntegrityChecker.FailProcess();
  }

  /// <summary>
  /// FailFast ends the process at once and does not run finally blocks or finalizers.
  /// </summary>
  internal static void FailProcess() => Environment.FailFast((string) null);
}

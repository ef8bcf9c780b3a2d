using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  /// <summary>
  /// List of groups built from mail categories, plus one default group that category lookups fall
  /// back to.
  /// </summary>
  public class OutlookGroups : List<Group>
  {
    public Group DefaultGroup { get; private set; }

    /// <summary>
    /// Replaces the previous default rather than adding beside it, so the list holds at most one
    /// default group at a time.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
      if (Contains(this.DefaultGroup))
        Remove(this.DefaultGroup);

      this.DefaultGroup = defaultGroup;
      Add(this.DefaultGroup);
    }

    /// <summary>
    /// Maps a category colour index to an RGB colour; only indices 0 to 25 are accepted, anything
    /// else throws ArgumentOutOfRangeException.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
      switch (outlookColor)
      {
        case 0:
          return ColorHelper.RgbValuesToColor((byte) 166, (byte) 166, (byte) 166);
        case 1:
          return ColorHelper.RgbValuesToColor((byte) 223, (byte) 104, (byte) 129);
        case 2:
          return ColorHelper.RgbValuesToColor((byte) 171, (byte) 100, (byte) 163);
        case 3:
          return ColorHelper.RgbValuesToColor((byte) 130, (byte) 96, (byte) 148);
        case 4:
          return ColorHelper.RgbValuesToColor((byte) 90, (byte) 114, (byte) 158);
        case 5:
          return ColorHelper.RgbValuesToColor((byte) 93, (byte) 143, (byte) 157);
        case 6:
          return ColorHelper.RgbValuesToColor((byte) 98, (byte) 166, (byte) 149);
        case 7:
          return ColorHelper.RgbValuesToColor((byte) 125, (byte) 161, (byte) 132);
        case 8:
          return ColorHelper.RgbValuesToColor((byte) 153, (byte) 170, (byte) 122);
        case 9:
          return ColorHelper.RgbValuesToColor((byte) 183, (byte) 104, (byte) 136);
        case 10:
          return ColorHelper.RgbValuesToColor((byte) 48, (byte) 92, (byte) 128);
        case 11:
          return ColorHelper.RgbValuesToColor((byte) 48, (byte) 131, (byte) 99);
        case 12:
          return ColorHelper.RgbValuesToColor((byte) 85, (byte) 155, (byte) 103);
        case 13:
          return ColorHelper.RgbValuesToColor((byte) 107, (byte) 107, (byte) 107);
        case 14:
          return ColorHelper.RgbValuesToColor((byte) 112, (byte) 112, (byte) 112);
        case 15:
          return ColorHelper.RgbValuesToColor((byte) 118, (byte) 118, (byte) 118);
        case 16:
          return ColorHelper.RgbValuesToColor((byte) 222, (byte) 116, (byte) 115);
        case 17:
          return ColorHelper.RgbValuesToColor((byte) 128, (byte) 152, (byte) 115);
        case 18:
          return ColorHelper.RgbValuesToColor((byte) 35, (byte) 181, (byte) 100);
        case 19:
          return ColorHelper.RgbValuesToColor((byte) 35, (byte) 109, (byte) 175);
        case 20:
          return ColorHelper.RgbValuesToColor((byte) 35, (byte) 82, (byte) 131);
        case 21:
          return ColorHelper.RgbValuesToColor((byte) 189, (byte) 137, (byte) 183);
        case 22:
          return ColorHelper.RgbValuesToColor((byte) 221, (byte) 115, (byte) 134);
        case 23:
          return ColorHelper.RgbValuesToColor((byte) 221, (byte) 145, (byte) 103);
        case 24:
          return ColorHelper.RgbValuesToColor((byte) 236, (byte) 175, (byte) 105);
        case 25:
          return ColorHelper.RgbValuesToColor((byte) 128, (byte) 128, (byte) 128);
        default:
          throw new ArgumentOutOfRangeException("outlookColor");
      }
    }

    /// <summary>
    /// Only the first category counts: "Work; Travel" picks the group named "Work". An unknown
    /// name, or an empty or null string, yields the default group.
    /// </summary>
    public Group GetGroup(string categories)
    {
      // SetDefaultGroup must be called before any lookup.
      if (this.DefaultGroup == null)
        throw new Exception("Expected a default group");

      if (string.IsNullOrEmpty(categories))
        return this.DefaultGroup;

      // A value of only separators, such as ";;", leaves no entries, so First() throws here.
      var firstCategory = categories.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).First().Trim();

      var group = this.FirstOrDefault(g => g.DisplayName == firstCategory);
      if (group == null)
      {
        group = this.DefaultGroup;
      }

      return group;
    }
  }
}

/*
 * Collects the groups built from Outlook categories together with one replaceable default group,
 * and resolves an appointment's Categories string to one of them. It also maps Outlook category
 * color indexes to fixed RGB colors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  /// <summary>
  /// A list of Group in which DefaultGroup is also a member; GetGroup requires SetDefaultGroup to
  /// have been called first.
  /// </summary>
  public class OutlookGroups : List<Group>
  {
    public Group DefaultGroup { get; private set; }

    /// <summary>
    /// Removes the previous default before adding the new one, so setting a default for each
    /// calendar in turn does not accumulate old defaults, while the category groups stay.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
      if (Contains(this.DefaultGroup))
        Remove(this.DefaultGroup);

      this.DefaultGroup = defaultGroup;
      Add(this.DefaultGroup);
    }

    /// <summary>
    /// Maps indexes 0 through 25 to fixed RGB values through ColorHelper; any other index throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
      switch (outlookColor)
      {
        case 0:
          return ColorHelper.RgbValuesToColor(166, 166, 166);
        case 1:
          return ColorHelper.RgbValuesToColor(223, 104, 129);
        case 2:
          return ColorHelper.RgbValuesToColor(171, 100, 163);
        case 3:
          return ColorHelper.RgbValuesToColor(130, 96, 148);
        case 4:
          return ColorHelper.RgbValuesToColor(90, 114, 158);
        case 5:
          return ColorHelper.RgbValuesToColor(93, 143, 157);
        case 6:
          return ColorHelper.RgbValuesToColor(98, 166, 149);
        case 7:
          return ColorHelper.RgbValuesToColor(125, 161, 132);
        case 8:
          return ColorHelper.RgbValuesToColor(153, 170, 122);
        case 9:
          return ColorHelper.RgbValuesToColor(183, 104, 136);
        case 10:
          return ColorHelper.RgbValuesToColor(48, 92, 128);
        case 11:
          return ColorHelper.RgbValuesToColor(48, 131, 99);
        case 12:
          return ColorHelper.RgbValuesToColor(85, 155, 103);
        case 13:
          return ColorHelper.RgbValuesToColor(107, 107, 107);
        case 14:
          return ColorHelper.RgbValuesToColor(112, 112, 112);
        case 15:
          return ColorHelper.RgbValuesToColor(118, 118, 118);
        case 16:
          return ColorHelper.RgbValuesToColor(222, 116, 115);
        case 17:
          return ColorHelper.RgbValuesToColor(128, 152, 115);
        case 18:
          return ColorHelper.RgbValuesToColor(35, 181, 100);
        case 19:
          return ColorHelper.RgbValuesToColor(35, 109, 175);
        case 20:
          return ColorHelper.RgbValuesToColor(35, 82, 131);
        case 21:
          return ColorHelper.RgbValuesToColor(189, 137, 183);
        case 22:
          return ColorHelper.RgbValuesToColor(221, 115, 134);
        case 23:
          return ColorHelper.RgbValuesToColor(221, 145, 103);
        case 24:
          return ColorHelper.RgbValuesToColor(236, 175, 105);
        case 25:
          return ColorHelper.RgbValuesToColor(128, 128, 128);
        default:
          throw new ArgumentOutOfRangeException("outlookColor");
      }
    }

    public Group GetGroup(string categories)
    {
      if (this.DefaultGroup == null)
        throw new Exception("Expected a default group");

      if (string.IsNullOrEmpty(categories))
        return this.DefaultGroup;

      // Only the first non-empty entry is used, trimmed, so "Work; Travel" looks up "Work".
      var firstCategory = categories.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).First().Trim();

      // The match is exact and case-sensitive on DisplayName; a name with no group falls back to
      // DefaultGroup.
      var group = this.FirstOrDefault(g => g.DisplayName == firstCategory);
      if (group == null)
      {
        group = this.DefaultGroup;
      }

      return group;
    }
  }
}

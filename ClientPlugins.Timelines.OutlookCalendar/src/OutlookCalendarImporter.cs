/*
 * Reads appointments from Outlook through COM late binding and turns them into timeline
 * activities. It also lists the calendar folders a user could choose from. GetEvents attaches to
 * Outlook or starts it, then builds groups from the Outlook categories. For each requested
 * calendar it restricts the items to the date window, walks them with GetFirst/GetNext, and
 * creates one activity per matching appointment. GetAllCalendarFolders walks the folder tree
 * through the recursive GetFolders. COM objects are released explicitly with
 * Marshal.ReleaseComObject once each is finished with.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public static class OutlookCalendarImporter
  {
    /// <summary>
    /// Returns activities for appointments overlapping the from–to window across the given
    /// calendars; getNewGroup and getNewActivity supply fresh instances, so the caller decides
    /// their concrete types. With useCategories an activity's group is its first Outlook category,
    /// falling back to the calendar's own group; otherwise one group per distinct subject is used.
    /// </summary>
    public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories,
      Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
      // Declared outside the try so the finally block can release whatever was acquired, even when
      // a later step throws.
      dynamic outlook = null, @namespace = null;
      // The current calendar's folder, items and restricted items; released in finally if a
      // calendar fails before its own release.
      object calendarFolder = null, folderItems = null, restrictedItems = null;
      try
      {
        try
        {
          try
          {
            // Tries to attach to an already running Outlook instance first.
            outlook = MarshalEx.GetActiveObject("Outlook.Application");
          }
          catch (System.IO.FileNotFoundException ex)
          {
            // Only a FileNotFoundException whose message mentions a COM CLSID is logged and
            // retried once; any other one propagates to the caller.
            if (!ex.Message.Contains(@"COM object with CLSID")) throw;
            ApplicationLog.WriteError(ex);
            outlook = MarshalEx.GetActiveObject("Outlook.Application");
          }
        }
        catch (COMException ex)
        {
          // No active object found, so create a new one
          ApplicationLog.WriteError(ex);
          // A COMException from the first attempt or from the retry lands here, so Outlook is
          // created rather than attached.
          outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
        }

        @namespace = outlook.GetNamespace("MAPI");
        var activities = new List<Activity>();
        // Holds one group per Outlook category plus, later, the current calendar's default group;
        // it is only consulted when useCategories is true.
        var outlookGroups = new OutlookGroups();
        // Categories are read even when useCategories is false; a COMException while reading them
        // is swallowed, and any groups added before it stay in the list.
        try
        {
          var outlookCategories = @namespace.Categories;
          foreach (var category in (System.Collections.IEnumerable) outlookCategories)
          {
            var group = getNewGroup();
            group.DisplayName = category.GetType().InvokeMember("Name",
              BindingFlags.GetProperty,
              null,
              category,
              new object[] {}).ToString();

            // An index outside 0–25 makes MapOutlookColorToColor throw
            // ArgumentOutOfRangeException, which is not a COMException and so escapes the catch
            // below.
            group.Color = OutlookGroups.MapOutlookColorToColor((int) category.GetType().InvokeMember("CategoryColor",
              BindingFlags.GetProperty,
              null,
              category,
              new object[] {}));
            group.DisplayKey = group.DisplayName;
            // Category groups are keyed by name, the same value GetGroup compares against
            // DisplayName.
            group.SourceId = group.DisplayName;
            outlookGroups.Add(group);
          }

          Marshal.ReleaseComObject(outlookCategories);
        }
        catch (COMException)
        {
        }

        // Keeps items that start on or before to and end on or after from; the "g" format is the
        // current culture's short date and time without seconds, so the loop below re-checks the
        // exact times.
        var filter = "[Start] <= \"" + to.ToString("g") + "\" AND [End] >= \"" + from.ToString("g") + "\"";
        foreach (var outlookCalendar in outlookCalendars)
        {
          // A null id selects the folder returned by GetDefaultFolder; otherwise the folder is
          // looked up by its entry id.
          if (outlookCalendar.OutlookCalendarId == null)
            calendarFolder = @namespace.GetType().InvokeMember("GetDefaultFolder",
              BindingFlags.InvokeMethod,
              null,
              @namespace,
              new object[] {9});
          else
            calendarFolder = @namespace.GetType().InvokeMember("GetFolderFromID",
              BindingFlags.InvokeMethod,
              null,
              @namespace,
              new object[] {outlookCalendar.OutlookCalendarId});
          folderItems = calendarFolder.GetType().InvokeMember("Items",
            BindingFlags.GetProperty,
            null,
            calendarFolder,
            null);

          // Sorting by [Start] and setting IncludeRecurrences before Restrict lets the restricted
          // set list recurring occurrences individually.
          folderItems.GetType().InvokeMember("Sort",
            BindingFlags.InvokeMethod,
            null,
            folderItems,
            new object[] {"[Start]", false});
          folderItems.GetType().InvokeMember("IncludeRecurrences",
            BindingFlags.SetProperty,
            null,
            folderItems,
            new object[] {true});
          restrictedItems = folderItems.GetType().InvokeMember("Restrict",
            BindingFlags.InvokeMethod,
            null,
            folderItems,
            new object[] {filter});
          var appointment = restrictedItems.GetType().InvokeMember("GetFirst",
            BindingFlags.InvokeMethod,
            null,
            restrictedItems,
            null);

          // Each calendar gets its own group, which replaces the previous calendar's group as the
          // default in outlookGroups; appointments with no matching category fall into it.
          var group = getNewGroup();
          group.DisplayName = outlookCalendar.Name;
          group.DisplayKey = group.DisplayName;
          group.Color = outlookCalendar.Color;
          group.SourceId = outlookCalendar.OutlookCalendarId;

          outlookGroups.SetDefaultGroup(group);

          // Subject groups are cached per calendar under the lower-cased subject, so the same
          // subject in two calendars yields two separate groups.
          var label = new Dictionary<string, Group>();

          while (appointment != null)
          {
            var start = (DateTime) appointment.GetType().InvokeMember("Start", BindingFlags.GetProperty, null, appointment, null);
            var end = (DateTime) appointment.GetType().InvokeMember("End", BindingFlags.GetProperty, null, appointment, null);
            var allDayEvent = (bool) appointment.GetType().InvokeMember("AllDayEvent", BindingFlags.GetProperty, null, appointment,
              null);
            // Timed appointments must overlap the window strictly and have positive length, so one
            // ending exactly at from is dropped. All-day events pass when their unshifted start is
            // not after the start date of from under dayStartShift.
            if ((!allDayEvent && start < to && end > from && start < end) ||
                (allDayEvent &&
                 start.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift)))
            {
              var subject = appointment.GetType()
                .InvokeMember("Subject", BindingFlags.GetProperty, null, appointment, null).ToString();
              var location = appointment.GetType()
                .InvokeMember("Location", BindingFlags.GetProperty, null, appointment, null).ToString();
              var body = appointment.GetType().InvokeMember("Body", BindingFlags.GetProperty, null, appointment, null).ToString();
              var organizer = appointment.GetType()
                .InvokeMember("Organizer", BindingFlags.GetProperty, null, appointment, null).ToString();
              var entryId = appointment.GetType()
                .InvokeMember("EntryID", BindingFlags.GetProperty, null, appointment, null).ToString();
              var activity = getNewActivity();
              activity.SourceId = entryId;
              // The organizer is appended when present, e.g. subject "Standup" with organizer
              // "Sales" gives "Standup (from Sales)".
              activity.DisplayName = subject + (!string.IsNullOrEmpty(organizer) ? @" (from " + organizer + ")" : "");

              var categories = appointment.GetType()
                .InvokeMember("Categories", BindingFlags.GetProperty, null, appointment, null).ToString();
              if (useCategories)
              {
                // The Categories string may hold several ';'-separated names; GetGroup uses only
                // the first.
                activity.Group = outlookGroups.GetGroup(categories);
              }
              else
              {
                // Keys are lower-cased, so "Standup" and "standup" share the group created first,
                // which keeps that first casing and a color derived from the subject.
                var labelName = subject;
                if (!label.ContainsKey(labelName.ToLower()))
                {
                  var outlookLabelGroup = getNewGroup();
                  outlookLabelGroup.DisplayName = labelName;
                  outlookLabelGroup.DisplayKey = outlookLabelGroup.DisplayName;
                  outlookLabelGroup.Color = RandomColorGenerator.GetRandomColor(labelName);
                  outlookLabelGroup.SourceId = labelName;
                  label.Add(labelName.ToLower(), outlookLabelGroup);
                }

                activity.Group = label[labelName.ToLower()];
              }

              // Both parts present gives "Location: L", a newline, then the body; only a location
              // gives "Location: L"; only a body gives the body; neither gives an empty string.
              activity.TooltipDescription = !string.IsNullOrEmpty(location) || !string.IsNullOrEmpty(body)
                ? (!string.IsNullOrEmpty(location)
                  ? (!string.IsNullOrEmpty(body) ? "Location: " + location + Environment.NewLine + body : "Location: " + location)
                  : body)
                : "";

              // The combined text is captured first because both descriptions are derived from it
              // and the second call overwrites TooltipDescription.
              var description = activity.TooltipDescription;
              activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
              activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
              // All-day events cover the whole requested window regardless of their own times and
              // are marked inactive.
              if (allDayEvent)
              {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
              }
              else
              {
                // Clips to the window, e.g. an appointment from 08:00 to 10:00 against a
                // 09:00–17:00 window becomes 09:00–10:00.
                activity.StartTime = (from > start ? from : start);
                activity.EndTime = (to < end ? to : end);
              }

              activities.Add(activity);
            }

            // Each appointment is released before the next is fetched, so only one item is held at
            // a time.
            Marshal.ReleaseComObject(appointment);
            appointment = restrictedItems.GetType().InvokeMember("GetNext",
              BindingFlags.InvokeMethod,
              null,
              restrictedItems,
              null);
          }

          Marshal.ReleaseComObject(restrictedItems);
          Marshal.ReleaseComObject(folderItems);
          Marshal.ReleaseComObject(calendarFolder);
          // Nulled after release so the finally block does not release them a second time.
          restrictedItems = folderItems = calendarFolder = null;
        }

        return activities.ToArray();
      }
      finally
      {
        // Releases whatever a calendar still held if the loop threw midway, then the namespace and
        // the Outlook application.
        foreach (var comObject in new[] { restrictedItems, folderItems, calendarFolder, (object) @namespace })
          if (comObject != null)
            Marshal.ReleaseComObject(comObject);
        if (outlook != null)
          Marshal.ReleaseComObject(outlook);
      }
    }

    /// <summary>
    /// Lists calendar folders in all stores with backslash-separated paths and entry ids, and
    /// throws InvalidOperationException when the Outlook ProgID is not registered. It calls
    /// Activator.CreateInstance directly, without first looking for a running instance.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
      // Get the type for Outlook.Application
      Type? outlookType = Type.GetTypeFromProgID("Outlook.Application");
      if (outlookType == null)
      {
        throw new InvalidOperationException(
          "Outlook is not installed or registered as a COM server.");
      }

      dynamic? outlook = null;
      try
      {
        // Create an instance of Outlook
        outlook = Activator.CreateInstance(outlookType);

        // Get the MAPI namespace
        var @namespace = outlook.GetNamespace("MAPI");
        
        var calendarsList = new List<OutlookCalendarFolder>();

        // The namespace's Folders collection holds the top-level folders; the walk starts there at
        // level 0 with an empty path.
        var rootFolders = @namespace.Folders;

        // Recursively list all folders
        GetFolders(calendarsList, "", rootFolders, 0);

        // Clean up COM objects
        Marshal.ReleaseComObject(@namespace);
        Marshal.ReleaseComObject(rootFolders);

        return calendarsList;
      }
      finally
      {
        if (outlook != null)
          Marshal.ReleaseComObject(outlook);
      }
    }

    /// <summary>
    /// Recurses below a calendar folder at any depth, but below a non-calendar folder only at
    /// levels 0 and 1. A non-calendar folder at level 2 is still checked, but its subfolders are
    /// not visited.
    /// </summary>
    private static void GetFolders(List<OutlookCalendarFolder> folders, string parentFolderPath, object folderCollection, int level)
    {
      var currentFolder = folderCollection.GetType().InvokeMember("GetFirst",
        BindingFlags.InvokeMethod, null, folderCollection, null);
      while (currentFolder != null)
      {
        try
        {
          var folderName = currentFolder.GetType().InvokeMember("Name", 
            BindingFlags.GetProperty, null, currentFolder,
            new object[] { })?.ToString();

          var isCalendarFolder = (int)currentFolder.GetType().InvokeMember("DefaultItemType", 
            BindingFlags.GetProperty, null, currentFolder, new object[] { }) == 1; // Calendar item type is 1
          
          var folderId = currentFolder.GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null, currentFolder,
            new object[] { }); 
          
          // The name is the path from the top, e.g. parent path "Mailbox" and folder "Calendar"
          // give "Mailbox\Calendar".
          if (isCalendarFolder)
            folders.Add(new OutlookCalendarFolder
            {
              Name = string.IsNullOrEmpty(parentFolderPath)? folderName : parentFolderPath + @"\" + folderName,
              Id = folderId.ToString()
            });

          var subFolders = currentFolder.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null,
            currentFolder, new object[] { });

          if (isCalendarFolder || level <= 1)
            GetFolders(folders, string.IsNullOrEmpty(parentFolderPath)? folderName : parentFolderPath + @"\" + folderName, subFolders, level + 1);
          Marshal.ReleaseComObject(subFolders);
        }
        catch (Exception e)
        {
          // An error on one folder is logged, and the walk goes on with its siblings.
          ApplicationLog.WriteError(e);
        }
        finally
        {
          // Runs after errors too, so the folder is released and GetNext still advances; otherwise
          // the loop would stay on the same folder.
          Marshal.ReleaseComObject(currentFolder);
          currentFolder = folderCollection.GetType().InvokeMember("GetNext",
            BindingFlags.InvokeMethod, null, folderCollection, null);
        }
      }
    }
  }

}
